/*
 * Loads a plugin's assembly into a load context of its own and wraps the created plugin object in
 * a PluginContext. The directory step reads the package metadata to find the plugin file, then
 * hands over to the file step. The file step loads the assembly, picks a concrete Plugin subclass,
 * creates it and runs its internal load with the native API. Missing metadata, no plugin class, a
 * failed initialisation or an exception caught in the file step gives false, with the cause in
 * loadException. The nested context lets the default context supply any assembly it already holds,
 * and resolves the rest from the plugin's own dependency files.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Loader;

    /// <summary>
    /// Loads a native plugin's assembly and creates its plugin object. Each plugin gets a load context
    /// of its own that resolves the plugin's own dependencies from its directory, while the assemblies
    /// the service already has (the plugin API above all) come from the service, so that the plugin's
    /// classes derive from the service's Plugin. An unloadable plugin's context is collectible.
    /// </summary>
    internal static class PluginAssemblyLoader
    {
        /// <summary>
        /// Overload for callers that need only the outcome and the context; the failure cause is
        /// discarded.
        /// </summary>
        public static Boolean TryLoadPluginFromDirectory(String pluginDirectoryPath, Boolean isUnloadable, INativeApi nativeApi, out PluginContext pluginContext)
            => TryLoadPluginFromDirectory(pluginDirectoryPath, isUnloadable, nativeApi, out pluginContext, out _);

        public static Boolean TryLoadPluginFromDirectory(String pluginDirectoryPath, Boolean isUnloadable, INativeApi nativeApi, out PluginContext pluginContext, out Exception loadException)
        {
            pluginContext = null;
            loadException = null;
            if (!LibraryPackageMetadata.TryReadFromDirectory<PluginLibraryPackageMetadata>(pluginDirectoryPath, out var metadata))
            {
                loadException = new InvalidOperationException($"No plugin package metadata in '{pluginDirectoryPath}'");
                return false;
            }

            // Both outputs are already null here, so the file step only sets whichever one
            // applies.
            return TryLoadPluginFromFile(metadata.GetPluginFilePath(pluginDirectoryPath), isUnloadable, metadata, nativeApi, ref pluginContext, ref loadException);
        }

        public static Boolean TryLoadPluginFromFile(String pluginFilePath, Boolean isUnloadable, PluginLibraryPackageMetadata metadata, INativeApi nativeApi, ref PluginContext pluginContext, ref Exception loadException)
        {
            try
            {
                // A new context is made on every call, so each load, including a reload of the
                // same file, gets its own context, collectible when the plugin is unloadable.
                var loadContext = new PluginLoadContext(pluginFilePath, isUnloadable);
                var assembly = loadContext.LoadFromAssemblyPath(Path.GetFullPath(pluginFilePath));
                // Only the first matching type in GetTypes order is used. GetTypes throws
                // ReflectionTypeLoadException when a type cannot be loaded; the catch below
                // unwraps it.
                var pluginType = assembly.GetTypes().FirstOrDefault(type => typeof(Plugin).IsAssignableFrom(type) && !type.IsAbstract);
                if (pluginType == null)
                {
                    loadException = new InvalidOperationException($"'{pluginFilePath}' holds no plugin class");
                    return false;
                }

                // Needs a public parameterless constructor; otherwise Activator throws and the
                // catch reports it.
                var plugin = (Plugin)Activator.CreateInstance(pluginType);
                if (!plugin.InvokeInternalLoad(null, nativeApi))
                {
                    loadException = new InvalidOperationException($"Plugin '{pluginType.FullName}' did not initialize");
                    return false;
                }

                pluginContext = new PluginContext(plugin, loadContext, isUnloadable, metadata);
                return true;
            }
            catch (Exception ex)
            {
                // The first loader exception is reported instead of the wrapper, so the cause of
                // the failed type load is what callers see.
                loadException = ex is ReflectionTypeLoadException typeLoadException && typeLoadException.LoaderExceptions.Length > 0 ? typeLoadException.LoaderExceptions[0] : ex;
                Tracer.Warning(loadException, $"PluginAssemblyLoader: cannot load '{pluginFilePath}'");
                return false;
            }
        }

        private sealed class PluginLoadContext : AssemblyLoadContext
        {
            private readonly AssemblyDependencyResolver _resolver;

            public PluginLoadContext(String pluginFilePath, Boolean isCollectible)
                : base(Path.GetFileNameWithoutExtension(pluginFilePath), isCollectible)
            {
                // The resolver reads the dependency manifest beside the plugin file to map
                // assembly and native library names to paths in the plugin's folder.
                this._resolver = new AssemblyDependencyResolver(Path.GetFullPath(pluginFilePath));
            }

            protected override Assembly Load(AssemblyName assemblyName)
            {
                // The service's own assemblies are shared, so that the plugin API types are the same.
                if (AssemblyLoadContext.Default.Assemblies.Any(assembly => String.Equals(assembly.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Matching is by simple name only, ignoring case and version, so the service's
                    // copy wins over any copy the plugin ships. Returning null makes the runtime
                    // take it from the default context.
                    return null;
                }

                var assemblyPath = this._resolver.ResolveAssemblyToPath(assemblyName);
                // Names the resolver cannot place also return null and fall back to the default
                // context.
                return assemblyPath == null ? null : this.LoadFromAssemblyPath(assemblyPath);
            }

            protected override IntPtr LoadUnmanagedDll(String unmanagedDllName)
            {
                var libraryPath = this._resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
                // IntPtr.Zero leaves the runtime's default native library probing in charge.
                return libraryPath == null ? IntPtr.Zero : this.LoadUnmanagedDllFromPath(libraryPath);
            }
        }
    }
}
