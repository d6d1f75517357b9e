namespace EvteFen
{
    using System;
    using Zalbevan;

    public static partial class ServiceStrings
    {
        public static Boolean IsGenericPlugin(Plugin plugin) => plugin != null && IsGenericPluginName(plugin.Name);

        public static Boolean IsDefaultPlugin(Plugin plugin) => plugin != null && IsDefaultPluginName(plugin.Name);

        /// <summary>The service's own plugins: system plugins, the generic plugin and the default plugins.</summary>
        public static Boolean IsSystemPlugin(Plugin plugin) => plugin is SystemPlugin || (plugin != null && IsSystemPluginName(plugin.Name));
    }
}
