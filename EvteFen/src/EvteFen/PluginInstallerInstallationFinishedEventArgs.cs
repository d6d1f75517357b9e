/*
 * Reports the end of an installer operation. Success carries a version; failure carries an error
 * code and message.
 */
namespace EvteFen;

using System;

public class PluginInstallerInstallationFinishedEventArgs : PluginInstallerEventArgs
{
    public String PluginVersion { get; }
    public Int32 ErrorCode { get; }
    public String ErrorMessage { get; }

    /// <summary>
    /// Chains to the failure constructor with code 0 and a null message, then sets PluginVersion.
    /// The other constructor leaves PluginVersion null.
    /// </summary>
    public PluginInstallerInstallationFinishedEventArgs(String clientId, String packageName, String pluginName, PluginInstallationOperation operation, String pluginVersion)
        : this(clientId, packageName, pluginName, operation, 0, errorMessage: null)
        => this.PluginVersion = pluginVersion;

    public PluginInstallerInstallationFinishedEventArgs(String clientId, String packageName, String pluginName, PluginInstallationOperation operation, Int32 errorCode, String errorMessage)
        : base(clientId, packageName, pluginName, operation)
    {
        this.ErrorCode = errorCode;
        this.ErrorMessage = errorMessage;
    }
}
