/*
 * Event data for an unloaded plugin, identified only by plugin name and application name.
 */
namespace EvteFen
{
    public class PluginUnloadedEventArgs : PluginEventArgs
    {
        public PluginUnloadedEventArgs(string pluginName, string applicationName)
            : base(pluginName, applicationName)
        {
        }
    }
}
