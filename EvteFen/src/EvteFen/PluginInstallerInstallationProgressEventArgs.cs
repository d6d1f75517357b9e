/*
 * Reports installation progress as a percentage. The value is stored as passed, with no range
 * check.
 */
namespace EvteFen;

using System;

public class PluginInstallerInstallationProgressEventArgs : PluginInstallerEventArgs
{
    public Int32 ProgressPercentage { get; }

    public PluginInstallerInstallationProgressEventArgs(String clientId, String packageName, String pluginName, PluginInstallationOperation operation, Int32 progressPercentage)
        : base(clientId, packageName, pluginName, operation)
        => this.ProgressPercentage = progressPercentage;
}
