/*
 * Reports the end of an install operation, carrying either a plugin version or an error code and
 * message.
 */
using System;

namespace EvteFen
{
    public class PluginInstallerInstallationFinishedEventArgs
        : PluginInstallerEventArgs
    {
        private readonly String _pluginVersion;
        private readonly Int32 _errorCode;
        private readonly String _errorMessage;

        public String PluginVersion => this._pluginVersion;

        public Int32 ErrorCode => this._errorCode;

        public String ErrorMessage => this._errorMessage;

        /// <summary>
        /// Success path: chains with error code 0 and a null message, then sets the version, so a
        /// successful result reads ErrorCode 0, ErrorMessage null and a version.
        /// </summary>
        public PluginInstallerInstallationFinishedEventArgs(String clientId, String packageName, String pluginName, PluginInstallationOperation operation, String pluginVersion)
            : this(clientId, packageName, pluginName, operation, 0, null)
        {
            this._pluginVersion = pluginVersion;
        }

        /// <summary>
        /// Leaves PluginVersion null; this constructor is called directly for error results.
        /// </summary>
        public PluginInstallerInstallationFinishedEventArgs(String clientId, String packageName, String pluginName, PluginInstallationOperation operation, Int32 errorCode, String errorMessage)
            : base(clientId, packageName, pluginName, operation)
        {
            this._errorCode = errorCode;
            this._errorMessage = errorMessage;
        }
    }
}
