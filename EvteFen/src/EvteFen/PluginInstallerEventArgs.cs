/*
 * Base data for the installer events: the client, the operation, and the package and plugin names.
 * Subclasses add progress, a result, or nothing, and may pass a null plugin name.
 */
namespace EvteFen;

using System;

public abstract class PluginInstallerEventArgs : EventArgs
{
    public String ClientId { get; }
    public PluginInstallationOperation Operation { get; }
    public String PackageName { get; }
    public String PluginName { get; }

    public PluginInstallerEventArgs(String clientId, String packageName, String pluginName, PluginInstallationOperation operation)
    {
        this.ClientId = clientId;
        this.Operation = operation;
        this.PackageName = packageName;
        this.PluginName = pluginName;
    }
}
