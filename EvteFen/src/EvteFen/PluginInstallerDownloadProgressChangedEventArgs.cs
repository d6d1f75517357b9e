/*
 * Reports download progress for a package. The plugin name is always null and the operation is
 * always Download.
 */
namespace EvteFen;

using System;

public class PluginInstallerDownloadProgressChangedEventArgs : PluginInstallerEventArgs
{
    public Int32 Progress { get; }

    public PluginInstallerDownloadProgressChangedEventArgs(String clientId, String packageName, Int32 progress)
        : base(clientId, packageName, pluginName: null, PluginInstallationOperation.Download) => this.Progress = progress;
}
