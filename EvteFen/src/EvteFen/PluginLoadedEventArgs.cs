/*
 * Event data for a loaded plugin, handing the plugin object to the base.
 */
namespace EvteFen
{
    public class PluginLoadedEventArgs : PluginEventArgs
    {
        public PluginLoadedEventArgs(Plugin plugin)
            : base(plugin)
        {
        }
    }
}
