/*
 * Declares a color record for a named plugin and an extension method that decides whether a plugin
 * can be used.
 */
namespace EvteFen
{
    using System;

    public class PluginColors
    {
        public String PluginName { get; set; }

        public UInt32 PluginForegroundColor { get; set; }
        public UInt32 PluginTextColor { get; set; }
        public UInt32 PluginBackgroundColor { get; set; }

        public UInt32 UserForegroundColor { get; set; }
        public UInt32 UserTextColor { get; set; }
        public UInt32 UserBackgroundColor { get; set; }
    }

    public static class PluginExtensions
    {
        public static Boolean IsUnavailable(this Plugin plugin)
        {
            // Null and DisabledPlugin are matched first, so PluginStatus is only read on a
            // non-null, enabled instance.
            return plugin switch
            {
                null or DisabledPlugin => true,
                _ => (plugin.PluginStatus.Status == global::Zalbevan.PluginStatus.NotInstalled)
            };
        }
    }
}
