/*
 * Reports download progress for a package. The base receives a null plugin name and the Download
 * operation, so PluginName is always null on this event.
 */
using System;

namespace EvteFen
{
    public class PluginInstallerDownloadProgressChangedEventArgs
        : PluginInstallerEventArgs
    {
        private readonly Int32 _progress;

        public Int32 Progress => this._progress;

        public PluginInstallerDownloadProgressChangedEventArgs(String clientId, String packageName, Int32 progress)
            : base(clientId, packageName, null, PluginInstallationOperation.Download)
        {
            this._progress = progress;
        }
    }
}
