namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The plugin manager's members that its callers (the service's composition root, the installer, URL and websocket
    /// handlers, the other slices) use and that this copy of the manager lacks: the remote plugin
    /// endpoint, unloading by name, virtual plugin contexts and the disabled-plugin operations,
    /// written over this copy's collections (disabled plugins are kept among the plugins).
    /// </summary>
    public partial class PluginManager
    {
        private RemotePluginMessageHandler remotePluginMessageHandler;

        /// <summary>The handler of the /remote endpoint that remote plugins connect to.</summary>
        public RemotePluginMessageHandler RemotePluginMessageHandler
            => this.remotePluginMessageHandler ??= new RemotePluginMessageHandler(this.nativeApi, this.evteFen);

        /// <summary>Unloads a plugin of any kind: its wrapper, the plugin itself and its context.</summary>
        public Boolean UnloadPlugin(String pluginName)
        {
            if (!this.PluginExists(pluginName))
            {
                Tracer.Error($"Cannot unload plugin '{pluginName}', because it doesn't exist in the plugin manager collection");
                return false;
            }

            Tracer.Trace($"UnloadPlugin {pluginName} begin...");
            if (this.TryGetPluginWrapper(pluginName, out var pluginWrapper))
            {
                try
                {
                    pluginWrapper.Unload();
                }
                catch (Exception ex)
                {
                    Tracer.Trace("Ignoring an exception thrown during PluginWrapper.Unload().", ex);
                }

                this.pluginWrappers.Remove(pluginName);
            }

            String applicationName = null;
            if (this.TryGetPlugin(pluginName, out var plugin))
            {
                applicationName = plugin.HasNoApplication ? null : ServiceStrings.MakeApplicationName(pluginName);
                this.DetachPluginEvents(plugin);
                try
                {
                    plugin.TryUnload();
                }
                catch (Exception ex)
                {
                    Tracer.Trace("Ignoring an exception thrown during Plugin.TryUnload().", ex);
                }

                this.remotePluginMessageHandler?.RemovePlugin(pluginName);
                this.pluginsByName.Remove(pluginName);
            }

            if (this.pluginContexts.TryGetValue(pluginName, out var pluginContext))
            {
                pluginContext.PluginChanged -= this.OnPluginChanged;
                pluginContext.Unload();
                this.pluginContexts.Remove(pluginName);
            }

            this.UpdatePluginsContext();
            var handler = this.pluginUnloadedHandler;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new PluginUnloadedEventArgs(pluginName, applicationName));
            }

            Tracer.Trace($"UnloadPlugin {pluginName} end.");
            return true;
        }

        /// <summary>Unlike ReloadSecondaryPlugin, this also loads a plugin that was not loaded.</summary>
        public Boolean LoadOrReloadSecondaryPlugin(String pluginName)
        {
            Tracer.Trace($"Loading/reloading the {pluginName} plugin...");
            if (this.PluginExists(pluginName))
            {
                this.UnloadSecondaryPlugin(pluginName);
            }

            return this.LoadSecondaryPlugin(pluginName, out _);
        }

        private Boolean CreateVirtualPluginContext(String pluginPackageDirectoryPath, PluginLibraryPackageMetadata pluginPackageMetaData, out PluginContext pluginContext)
        {
            pluginContext = null;
            var virtualPlugin = new VirtualPlugin(pluginPackageDirectoryPath, pluginPackageMetaData);
            if (!virtualPlugin.InvokeInternalLoad(new VirtualPluginApplication(), this.nativeApi))
            {
                return false;
            }

            // Virtual plugins have no assembly load context of their own and are always unloadable.
            pluginContext = new PluginContext(virtualPlugin, assemblyLoadContext: null, isUnloadable: true, pluginPackageMetaData);
            return true;
        }

        /// <summary>
        /// A remote plugin runs in a process of its own that connects back to the /remote endpoint; it
        /// is registered with the endpoint once its load succeeded, and UnloadPlugin removes it again.
        /// </summary>
        private Boolean CreateRemotePluginContext(String pluginPackageDirectoryPath, PluginLibraryPackageMetadata pluginPackageMetaData, out PluginContext pluginContext)
        {
            pluginContext = null;
            var remotePlugin = new RemotePlugin(pluginPackageDirectoryPath, pluginPackageMetaData, this.RemotePluginMessageHandler);
            if (!remotePlugin.InvokeInternalLoad(new RemotePluginApplication(pluginPackageMetaData), this.nativeApi))
            {
                return false;
            }

            pluginContext = new PluginContext(remotePlugin, assemblyLoadContext: null, isUnloadable: true, pluginPackageMetaData);
            this.RemotePluginMessageHandler.AddPlugin(remotePlugin);
            return true;
        }

        public List<DisabledPlugin> GetDisabledPlugins(DeviceType deviceTypes)
            => this.pluginsByName.Values.OfType<DisabledPlugin>().Where(disabledPlugin => disabledPlugin.IsSupportedByAnyDevice(deviceTypes)).ToList();

        public Boolean RemoveDisabledPlugin(String pluginName)
        {
            if (!this.TryGetPlugin(pluginName, out var plugin) || plugin is not DisabledPlugin)
            {
                return false;
            }

            return this.UnloadPlugin(pluginName);
        }

        /// <summary>
        /// Replaces a disabled plugin by the plugin itself, loaded anew from its directory; its crash reports are deleted
        /// first (as the other copy of the manager does), so that a plugin disabled for a crash on load loads again.
        /// </summary>
        public Boolean EnablePlugin(String pluginName)
        {
            if (this.TryGetPlugin(pluginName, out var plugin) && plugin is DisabledPlugin disabledPlugin && this.TryGetPluginLibraryPackageMetadata(pluginName, out var metadata))
            {
                PluginCrashChecker.DeleteCrashReports(metadata.GetPluginFilePath(disabledPlugin.FilePath));
            }

            if (!this.RemoveDisabledPlugin(pluginName))
            {
                return false;
            }

            return this.LoadSecondaryPlugin(pluginName, out _);
        }

        /// <summary>
        /// A plugin whose actions every profile of the device type may use besides those of its
        /// application's plugin: a visible plugin that serves no application, other than the generic
        /// and the default plugin, that supports the device type.
        /// </summary>
        private Boolean IsAdditionalPlugin(Plugin plugin, DeviceType deviceType)
            => !plugin.IsHiddenPlugin && plugin.HasNoApplication && !ServiceStrings.IsGenericPlugin(plugin) && !ServiceStrings.IsDefaultPlugin(plugin) && this.IsPluginSupportedByDevice(plugin, deviceType);

        /// <summary>
        /// A disabled plugin is listed (so that its state can be shown and changed) when the load asks
        /// for it; otherwise the load simply fails.
        /// </summary>
        private Boolean CreateDisabledPluginContext(DisabledPlugin disabledPlugin, PluginLibraryPackageMetadata metadata, Boolean loadPluginWithDisabledPluginContext, out PluginContext pluginContext)
        {
            pluginContext = loadPluginWithDisabledPluginContext ? new PluginContext(disabledPlugin, null, true, metadata) : null;
            return pluginContext != null;
        }
    }
}
