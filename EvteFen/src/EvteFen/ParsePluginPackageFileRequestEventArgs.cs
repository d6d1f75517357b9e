/*
 * Carries the path of a package file a client wants parsed.
 */
namespace EvteFen;

using System;

public class ParsePluginPackageFileRequestEventArgs : EventArgs
{
    public String FilePath { get; }

    public ParsePluginPackageFileRequestEventArgs(String filePath)
        => this.FilePath = filePath;
}
