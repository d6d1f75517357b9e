/*
 * Event data naming the plugin runtime type an install event concerns; the value is set at
 * construction and is read-only afterwards.
 */
namespace EvteFen
{
    using System;

    public class RemotePluginHostInstalledEventArgs : EventArgs
    {
        private readonly PluginRuntimeType _pluginRuntimeType;

        public PluginRuntimeType PluginRuntimeType => this._pluginRuntimeType;

        public RemotePluginHostInstalledEventArgs(PluginRuntimeType pluginRuntimeType) => this._pluginRuntimeType = pluginRuntimeType;
    }
}
