namespace EvteFen
{
    using System;
    using System.IO;
    using System.Runtime.Loader;

    /// <summary>
    /// A plugin as the plugin manager holds it: the plugin object, the metadata of its package, the
    /// assembly load context it was loaded into (none for virtual and disabled plugins), its log, its
    /// condition and its default action icon. An unloadable plugin's assembly folder is watched: a change
    /// of its assemblies raises <see cref="PluginChanged"/>, on which the manager reloads it.
    /// </summary>
    public sealed class PluginContext
    {
        private readonly AssemblyLoadContext _assemblyLoadContext;
        private FileSystemWatcher _watcher;
        private ActionIcon _defaultActionIcon;

        public PluginContext(Plugin plugin, AssemblyLoadContext assemblyLoadContext, Boolean isUnloadable, PluginLibraryPackageMetadata metadata)
        {
            this.Plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
            this._assemblyLoadContext = assemblyLoadContext;
            this.IsUnloadable = isUnloadable;
            this.LibraryPackageMetadata = metadata;
            this.Log = new PluginLogFile(metadata?.Name ?? plugin.Name);
            this.WatchPackage();
        }

        public event EventHandler<PluginChangedEventArgs> PluginChanged;

        public Plugin Plugin { get; }

        public String Name => this.Plugin.Name;

        public PluginLibraryPackageMetadata LibraryPackageMetadata { get; }

        public Boolean IsUnloadable { get; }

        public PluginLogFile Log { get; }

        public PluginConditionInfo PluginCondition { get; private set; }

        public void SetPluginCondition(PluginConditionInfo pluginCondition) => this.PluginCondition = pluginCondition;

        /// <summary>The default action icon template of the plugin's package; null when the package has none.</summary>
        public ActionIcon GetDefaultActionIcon() => this._defaultActionIcon;

        /// <summary>
        /// Runs the plugin's own installation step (InstallAdmin); false when it fails or throws.
        /// </summary>
        public Boolean InvokeInstall() => this.InvokeInstall(out _);

        public Boolean InvokeInstall(out Exception exception) => this.Invoke(this.Plugin.InstallAdmin, out exception);

        public Boolean InvokeUninstall() => this.Invoke(this.Plugin.UninstallAdmin, out _);

        private Boolean Invoke(Func<Boolean> step, out Exception exception)
        {
            exception = null;
            try
            {
                return step();
            }
            catch (Exception ex)
            {
                exception = ex;
                this.Log.Error(ex, $"Plugin {this.Name}: {step.Method.Name} failed");
                return false;
            }
        }

        public void LoadDefaultActionIcon()
        {
            var directoryPath = this.Plugin.PluginPackage?.ActionIconTemplatesDirectoryPath;
            if (String.IsNullOrEmpty(directoryPath))
            {
                return;
            }

            ActionIcon icon = null;
            if (ActionIcon.TryReadFromFile(Path.Combine(directoryPath, "Default.ict"), ref icon))
            {
                this._defaultActionIcon = icon;
            }
        }

        /// <summary>Stops watching the package and unloads the plugin's assemblies when they can be unloaded.</summary>
        public void Unload()
        {
            this._watcher?.Dispose();
            this._watcher = null;
            if (this.IsUnloadable && this._assemblyLoadContext?.IsCollectible == true)
            {
                this._assemblyLoadContext.Unload();
            }
        }

        private void WatchPackage()
        {
            // The package folder is set on the plugin only after its context is made: the folder of its assembly is watched.
            var directoryPath = Path.GetDirectoryName(this.Plugin.AssemblyFilePath);
            if (!this.IsUnloadable || this._assemblyLoadContext == null || String.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
            {
                return;
            }

            this._watcher = new FileSystemWatcher(directoryPath, "*.dll") { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName };
            this._watcher.Changed += (sender, e) => this.PluginChanged?.Invoke(this, new PluginChangedEventArgs(this.Name));
            this._watcher.EnableRaisingEvents = true;
        }
    }
}
