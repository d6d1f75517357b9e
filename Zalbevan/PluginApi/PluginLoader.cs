namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Loader;

    /// <summary>
    /// Loads a plugin from its assembly file: in a load context of its own (collectible when the
    /// plugin can be unloaded), sharing the plugin API and the native layer with the service;
    /// creates the assembly's one Plugin class with the native API available to its
    /// constructor, and gives it its client application.
    /// </summary>
    public static class PluginLoader
    {
        /// <summary>
        /// The loaded plugin (not yet TryLoad-ed); throws when the file holds no plugin or it
        /// cannot be created.
        /// </summary>
        public static Plugin LoadFromFile(String pluginFilePath, Boolean isUnloadable, INativeApi nativeApi, out AssemblyLoadContext loadContext)
        {
            var fullPath = Path.GetFullPath(pluginFilePath);
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("Plugin assembly not found", fullPath);
            }

            var context = new PluginAssemblyLoadContext(fullPath, isUnloadable);
            try
            {
                var assembly = context.LoadFromAssemblyPath(fullPath);
                var plugin = PluginLoader.CreatePlugin(assembly, nativeApi);
                loadContext = context;
                return plugin;
            }
            catch
            {
                if (isUnloadable)
                {
                    context.Unload();
                }

                throw;
            }
        }

        public static Boolean TryLoadFromFile(String pluginFilePath, Boolean isUnloadable, INativeApi nativeApi, out Plugin plugin, out AssemblyLoadContext loadContext, out Exception loadException)
        {
            plugin = null;
            loadContext = null;
            loadException = null;
            try
            {
                plugin = PluginLoader.LoadFromFile(pluginFilePath, isUnloadable, nativeApi, out loadContext);
                return true;
            }
            catch (Exception ex)
            {
                loadException = ex;
                Tracer.Error(ex, $"Plugin assembly '{pluginFilePath}' did not load");
                return false;
            }
        }

        /// <summary>
        /// Creates the assembly's plugin and client application and gives them the native API.
        /// </summary>
        public static Plugin CreatePlugin(Assembly assembly, INativeApi nativeApi)
        {
            var pluginTypes = PluginLoader.GetTypes(assembly).Where(t => typeof(Plugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract).ToArray();
            if (pluginTypes.Length != 1)
            {
                throw new InvalidOperationException($"Assembly '{assembly.GetName().Name}' holds {pluginTypes.Length} plugin classes, expected one");
            }

            var plugin = Plugin.CreateWithNativeApi(() => (Plugin)Activator.CreateInstance(pluginTypes[0], true), nativeApi);
            var clientApplicationType = PluginLoader.GetTypes(assembly).FirstOrDefault(t => typeof(ClientApplication).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
            var clientApplication = clientApplicationType == null ? null : (ClientApplication)Activator.CreateInstance(clientApplicationType, true);
            plugin.InternalLoad(clientApplication, nativeApi);
            return plugin;
        }

        private static Type[] GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }

        /// <summary>
        /// Loads the plugin's own dependencies from its folder; assemblies the service already has
        /// (the plugin API, the native layer, frameworks) are shared.
        /// </summary>
        private sealed class PluginAssemblyLoadContext : AssemblyLoadContext
        {
            private readonly AssemblyDependencyResolver _resolver;

            public PluginAssemblyLoadContext(String pluginFilePath, Boolean isCollectible)
                : base(Path.GetFileNameWithoutExtension(pluginFilePath), isCollectible)
            {
                this._resolver = new AssemblyDependencyResolver(pluginFilePath);
            }

            protected override Assembly Load(AssemblyName assemblyName)
            {
                // What the service itself can load (its own and framework assemblies) is shared,
                // so the plugin and the service agree on the plugin API's types.
                try
                {
                    return AssemblyLoadContext.Default.LoadFromAssemblyName(assemblyName);
                }
                catch (FileNotFoundException)
                {
                }

                var path = this._resolver.ResolveAssemblyToPath(assemblyName);
                return path == null ? null : this.LoadFromAssemblyPath(path);
            }

            protected override IntPtr LoadUnmanagedDll(String unmanagedDllName)
            {
                var path = this._resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
                return path == null ? IntPtr.Zero : this.LoadUnmanagedDllFromPath(path);
            }
        }
    }
}
