namespace Zalbevan
{
    using System;

    public static class PluginExtensions
    {
        /// <summary>
        /// Gives a plugin made by the service its application and the native API (plugins from
        /// an assembly get them from PluginAssemblyLoader).
        /// </summary>
        public static Boolean InvokeInternalLoad(this Plugin plugin, ClientApplication clientApplication, INativeApi nativeApi) => plugin.InternalLoad(clientApplication, nativeApi);

        public static Boolean HasOnlyOneMode(this Plugin plugin) => plugin.GetFlatModes().Length <= 1;

        public static PluginMode[] GetFlatModes(Plugin plugin) => plugin.GetFlatModes();

        public static Boolean IsGenericPlugin(this Plugin plugin) => plugin != null && global::EvteFen.ServiceStrings.IsGenericPluginName(plugin.Name);
    }
}
