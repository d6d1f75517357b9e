/*
 * Carries the path of a plugin package file that a handler is asked to parse; the path is stored
 * unchecked.
 */
using System;

namespace EvteFen
{
    public class ParsePluginPackageFileRequestEventArgs
        : EventArgs
    {
        private readonly String _filePath;

        public String FilePath => this._filePath;

        public ParsePluginPackageFileRequestEventArgs(String filePath)
        {
            this._filePath = filePath;
        }
    }
}
