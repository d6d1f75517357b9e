/*
 * Marks the start of an installer operation. It adds nothing beyond the base fields.
 */
namespace EvteFen;

using System;

public class PluginInstallerInstallationStartedEventArgs : PluginInstallerEventArgs
{
    public PluginInstallerInstallationStartedEventArgs(String clientId, String packageName, String pluginName, PluginInstallationOperation operation)
        : base(clientId, packageName, pluginName, operation)
    { }
}
