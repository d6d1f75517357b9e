/*
 * Abstract base for the installer events, holding the client id, package name, plugin name and
 * operation that each derived event shares. Values are stored as given with no checks, so
 * subclasses may pass null, as the download progress event does for the plugin name.
 */
using System;

namespace EvteFen
{
    public abstract class PluginInstallerEventArgs
        : EventArgs
    {
        private readonly String _clientId;
        private readonly PluginInstallationOperation _operation;
        private readonly String _packageName;
        private readonly String _pluginName;

        public String ClientId => this._clientId;

        public PluginInstallationOperation Operation => this._operation;

        public String PackageName => this._packageName;

        public String PluginName => this._pluginName;

        public PluginInstallerEventArgs(String clientId, String packageName, String pluginName, PluginInstallationOperation operation)
        {
            this._clientId = clientId;
            this._operation = operation;
            this._pluginName = pluginName;
            this._packageName = packageName;
        }
    }
}
