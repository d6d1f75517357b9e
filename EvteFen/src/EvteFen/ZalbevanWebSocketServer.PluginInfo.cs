namespace EvteFen
{
    using System;
    using System.Linq;

    using Zalbevan;

    public partial class ZalbevanWebSocketServer
    {
        public partial class PluginInfoModel
        {
            /// <summary>
            /// A loaded plugin as the plugin list shows it: its package texts and icons, whether it
            /// runs, its status, preferences and modes, and whether it can be uninstalled.
            /// </summary>
            public PluginInfoModel(Plugin plugin, EvteFen evteFen) : this(plugin.Info, evteFen)
            {
                // A disabled plugin reports as disabled even if its flag says enabled.
                this.IsEnabled = plugin.IsEnabled && plugin is not DisabledPlugin;
                this.WillBeEnabledAtNextStartup = this.IsEnabled;
                this.PluginStatus = plugin.PluginStatus;
                this.PluginPreferences = plugin.PluginPreferences;
                this.Modes = plugin.GetFlatModes();
                this.IsApplicationPlugin = !plugin.HasNoApplication;
                this.IsAdditionalPlugin = plugin.CanBeUsedAsAdditionalPlugin;
                this.SupportedDevices = plugin.SupportedDevices;
                this.CanBeUninstalled = plugin.IsUnloadable;
            }
        }
    }
}
