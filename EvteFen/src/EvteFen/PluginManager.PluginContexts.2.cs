/*
 * Loads plugin packages from directories into the plugin manager and unloads them again.
 * TryLoadPlugin reads the package metadata, checks operating system support and name uniqueness,
 * and then builds a PluginContext for a native, virtual or remote plugin. It initializes and
 * registers that context and raises the loaded event. UnloadPlugin tears a plugin down in a fixed
 * order: wrapper, plugin, context, profile application, then a context refresh and the unloaded
 * event. The secondary-plugin methods wrap these two paths and add or remove the plugin's
 * application in the profile manager, and Stop unloads every loaded plugin after offering its
 * strings for localization.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.Loader;

    public partial class PluginManager
    {
        public bool TryLoadPlugin(string pluginPackageDirectoryPath, bool isUnloadable, out Plugin plugin)
        {
            // The out value stays null on every failure path and is assigned only after
            // InitializePlugin succeeds.
            plugin = null;
            Tracer.Trace($"Loading plugin package directory {pluginPackageDirectoryPath}...");
            // A log without a plugin name is used until the metadata supplies one; the finally
            // block also reports failures through it.
            var pluginLog = new PluginLogFile();
            if (!Directory.Exists(pluginPackageDirectoryPath))
            {
                pluginLog.Error($"The plugin package directory '{pluginPackageDirectoryPath}' does not exists.");
                return false;
            }

            // pluginLoaded becomes true only just before the successful return, so early returns
            // and caught exceptions both reach the failure report in the finally block.
            var pluginLoaded = false;
            var timeElapsed = new TimeElapsed();
            // moduleName is set once the metadata name is known; while it is non-null, a failed
            // load also adds a monitoring breadcrumb in the finally block.
            string moduleName = null;
            try
            {
                if (!LibraryPackageMetadata.TryReadFromDirectory<PluginLibraryPackageMetadata>(pluginPackageDirectoryPath, out var pluginPackageMetaData))
                {
                    pluginLog.Error($"Failed to load plugin package metadata from '{pluginPackageDirectoryPath}'.");
                    return false;
                }

                var packageLog = new PluginLogFile(pluginPackageMetaData.Name);
                packageLog.Info($"Loading plugin '{pluginPackageMetaData.Name}' of type '{pluginPackageMetaData.PluginType}'.");

                if (!pluginPackageMetaData.IsOperatingSystemSupported())
                {
                    packageLog.Error($"Plugin '{pluginPackageMetaData.Name}' does not support the {Helpers.GetOperatingSystem()} operating system.");
                    return false;
                }

                moduleName = pluginPackageMetaData.Name;
                // This first name check uses the metadata name, so a duplicate is rejected before
                // any plugin code is loaded or started.
                if (this.PluginExists(moduleName))
                {
                    packageLog.Error($"The plugin package directory '{pluginPackageDirectoryPath}' contains a plugin with name '{moduleName}' " +
                                     $"which is already loaded into the plugin manager.");
                    return false;
                }

                PluginContext pluginContext = null;

                if (pluginPackageMetaData.IsNativePlugin)
                {
                    if (!this.CreateNativePluginContext(pluginPackageDirectoryPath, pluginPackageMetaData, packageLog, isUnloadable, out pluginContext))
                    {
                        return false;
                    }
                }
                else if (pluginPackageMetaData.IsVirtualPlugin)
                {
                    if (!this.CreateVirtualPluginContext(pluginPackageDirectoryPath, pluginPackageMetaData, out pluginContext))
                    {
                        return false;
                    }
                }
                else if (pluginPackageMetaData.IsRemotePlugin)
                {
                    // Remote plugins need a known runtime; an unrecognised runtime string maps to
                    // Unknown and fails the load.
                    var runtimeType = pluginPackageMetaData.GetPluginRuntime();
                    if (runtimeType == PluginRuntimeType.Unknown)
                    {
                        packageLog.Error($"Failed to load plugin. Unknown plugin runtime type: {pluginPackageMetaData.PluginRuntime}.");
                        return false;
                    }

                    // A runtime that is not installed only logs a warning. moduleName is cleared
                    // so the finally block logs the failure but adds no crash breadcrumb.
                    if (!this.remoteHostManager.IsInstalled(runtimeType))
                    {
                        packageLog.Warning($"The {runtimeType} runtime has not been downloaded. Skipping {runtimeType} plugin.");
                        moduleName = null;
                        return false;
                    }

                    if (!this.CreateRemotePluginContext(pluginPackageDirectoryPath, pluginPackageMetaData, out pluginContext))
                    {
                        return false;
                    }
                }
                else
                {
                    packageLog.Error($"Unknown plugin type '{pluginPackageMetaData.PluginType}'.");
                    return false;
                }

                // The name is checked again against the name reported by the created context, in
                // addition to the metadata name checked earlier.
                if (this.PluginExists(pluginContext.Name))
                {
                    pluginContext.Log.Error($"The plugin package directory '{pluginPackageDirectoryPath}' contains a plugin with name '{pluginContext.Name}' " +
                                            $"which is already loaded into the plugin manager.");
                    return false;
                }

                if (!this.InitializePlugin(pluginPackageDirectoryPath, pluginPackageMetaData, pluginContext))
                {
                    return false;
                }

                plugin = pluginContext.Plugin;

                this.AddPlugin(pluginContext);

                // Any PluginChanged raised by this context leads OnPluginChanged to reload the
                // plugin by name.
                pluginContext.PluginChanged += this.OnPluginChanged;

                pluginContext.Log.Info($"[Timer] Plugin '{plugin.Name}' v{plugin.Info.Version} " +
                                       $"loaded from {plugin.PluginPackage.PluginPackageDirectoryPath} in {timeElapsed.TotalMilliseconds} ms.");

                // The refresh runs after AddPlugin, so the updated state includes the new plugin.
                this.UpdatePluginsContext();

                // Copying the delegate to a local keeps it from being cleared between the null
                // check and the call.
                var handler = this.pluginLoadedHandler;
                if (handler != null)
                {
                    Helpers.BeginInvoke(handler, this, new PluginLoadedEventArgs(plugin.Name));
                }

                pluginLoaded = true;

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed; the method then falls through to return
                // false.
                pluginLog.Error(ex, "There was an error when loading the plugin directory.");
            }
            finally
            {
                if (!pluginLoaded)
                {
                    pluginLog.Error($"Failed to load plugin '{pluginPackageDirectoryPath}'. {timeElapsed.TotalMilliseconds} ms");
                    if (moduleName != null)
                    {
                        SentryErrorMonitoring.AddBreadcrumbWarning("PluginManager", "UnloadCrashingPluginFile", new[] { "Plugin", moduleName });
                    }
                }
            }

            // Reached only after an exception was caught, because every other path returns inside
            // the try block.
            return false;
        }

        private void ExtractLocalizableStrings(Plugin plugin, string pluginPackageDirectoryPath)
        {
            // Strings are written only when the localization manager allows file creation;
            // otherwise the call does nothing.
            if (this.evteFen.LocalizationManager.CanCreateLocalizationFiles())
            {
                var xliffDirectoryPath = XliffFileWriter.CreateXliffDirectoryPath(pluginPackageDirectoryPath);
                // The XLIFF directory path is derived from the plugin's package directory.
                PluginLocalization.WriteStringsToLocalize(plugin, xliffDirectoryPath, this, copyResource: false);
            }
        }

        public void Stop()
        {
            try
            {
                Tracer.Trace("Stopping the plugin manager...");

                this.PluginInstaller.Stop();

                this.evteFen.LocalizationManager.LanguageChanged -= this.OnLanguageChanged;

                // Strings are extracted while every plugin is still loaded, because UnloadPlugin
                // removes entries from this.plugins.
                foreach (var plugin in this.plugins.Values)
                {
                    this.ExtractLocalizableStrings(plugin, plugin.PluginPackage.PluginPackageDirectoryPath);
                }

                // The keys are copied to an array first, because UnloadPlugin removes entries from
                // this.plugins and the live key collection would change during the loop.
                var pluginNames = this.plugins.Keys.ToArray();
                for (var i = 0; i < pluginNames.Length; i++)
                {
                    var pluginName = pluginNames[i];
                    this.UnloadPlugin(pluginName);
                }

                // Both collections are cleared after the loop, which also drops any entries that
                // UnloadPlugin did not remove.
                this.pluginWrappers.Clear();

                this.plugins.Clear();

                this.StopPluginColors();

                this.remoteHostManager.Stop();

                this.remoteHostManager.RemotePluginHostInstalled -= this.OnRemotePluginHostInstalled;

                Tracer.Trace("Stopped the plugin manager.");
            }
            catch (Exception e)
            {
                // Every exception is caught and traced as a warning, so Stop never throws; a
                // failure partway skips the remaining steps.
                Tracer.Warning(e, "Exception in PluginManager.Stop [{e.Message}]");
            }
        }

        /// <summary>
        /// Unloads a plugin.
        /// </summary>
        public bool UnloadPlugin(string pluginName)
        {
            // Unknown names are rejected before any teardown, so nothing is changed and no
            // unloaded event is raised.
            if (!this.PluginExists(pluginName))
            {
                Tracer.Error($"Cannot unload plugin '{pluginName}', because it doesn't exists in plugin manager collection!");
                return false;
            }

            Tracer.Trace($"UnloadPlugin {pluginName} begin...");

            // Unload plugin wrapper.
            if (this.TryGetPluginWrapper(pluginName, out var pluginWrapper))
            {
                // Handlers are detached before Unload, so the manager receives no events from a
                // wrapper that is being torn down.
                pluginWrapper.ActionImageChanged -= this.OnPluginActionImageChanged;
                pluginWrapper.ActionNamesChanged -= this.OnActionNamesChanged;
                pluginWrapper.AdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;

                try
                {
                    // Exceptions from the wrapper are traced and ignored, so the plugin and its
                    // context are still unloaded and removed.
                    pluginWrapper.Unload();
                }
                catch (Exception ex)
                {
                    Tracer.Trace("Ignoring an exception thrown during PluginWrapper.Unload().", ex);
                }

                this.pluginWrappers.Remove(pluginName);
            }
            else
            {
                Tracer.Warning("UnloadPlugin() plugin not found in the plugin wrappers.");
            }

            // Unload plugin.
            Tracer.Trace($"UnloadPlugin {pluginName} Plugin...");
            if (this.TryGetPlugin(pluginName, out var plugin))
            {
                // Events are detached before TryUnload, in the same order used for the wrapper
                // above.
                this.DetachPluginEvents(plugin);

                try
                {
                    // A throwing TryUnload is ignored, and the plugin is still removed from the
                    // remote message handler and from this.plugins.
                    plugin.TryUnload();
                }
                catch (Exception ex)
                {
                    Tracer.Trace("Ignoring an exception thrown during Plugin.TryUnload().", ex);
                }

                // The remote message handler is told to remove the name for every plugin type, not
                // only remote ones.
                this.RemotePluginMessageHandler.RemovePlugin(pluginName);
                this.plugins.Remove(pluginName);
            }
            else
            {
                Tracer.Warning("Plugin not found in the plugins collection.");
            }

            // Unload pluginContext.
            Tracer.Trace($"UnloadPlugin {pluginName} PluginContext...");
            // The context is unloaded only after the wrapper and plugin it holds; its
            // PluginChanged handler is removed first so unloading does not trigger a reload.
            if (this.pluginContexts.TryGetValue(pluginName, out var pluginContext))
            {
                pluginContext.PluginChanged -= this.OnPluginChanged;
                pluginContext.Unload();
                this.pluginContexts.Remove(pluginName);
            }

            // This runs for every unloaded plugin; UnloadSecondaryPlugin also removes the
            // application before calling here, so for secondary plugins the removal happens twice.
            this.evteFen.ProfileManager.RemovePluginApplication(pluginName);

            // Update plugin context and fire unloaded event.
            this.UpdatePluginsContext();
            var handler = this.pluginUnloadedHandler;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new PluginUnloadedEventArgs(pluginName));
            }

            Tracer.Trace($"UnloadPlugin {pluginName} end.");

            return true;
        }

        private void OnPluginChanged(object sender, PluginChangedEventArgs e)
        {
            // A change reported by a context is handled as a full unload and load of that plugin
            // from disk.
            this.ReloadSecondaryPlugin(e.PluginName);
        }

        public bool LoadOrReloadSecondaryPlugin(string pluginName)
        {
            Tracer.Trace($"Loading/reloading the {pluginName} plugin...");
            // Unlike ReloadSecondaryPlugin, this also succeeds when the plugin is not loaded yet.
            // The unload result is ignored; if unload is refused, the plugin remains registered
            // and the load then fails TryLoadPlugin's duplicate-name check.
            if (this.PluginExists(pluginName))
            {
                this.UnloadSecondaryPlugin(pluginName);
            }

            return this.LoadSecondaryPlugin(pluginName);
        }

        public bool ReloadSecondaryPlugin(string pluginName)
        {
            Tracer.Trace($"Reloading the {pluginName} plugin...");

            // Stops at the first failing step; if loading fails after a successful unload, the
            // plugin remains unloaded and false is returned.
            if (!this.UnloadSecondaryPlugin(pluginName))
            {
                return false;
            }

            if (!this.LoadSecondaryPlugin(pluginName))
            {
                return false;
            }

            Tracer.Trace($"Reloaded the {pluginName} plugin.");

            return true;
        }

        public bool LoadSecondaryPlugin(string pluginName)
        {
            Tracer.Trace($"Loading the {pluginName} plugin...");

            // A developer directory takes precedence; only when it is null is the installed plugin
            // directory used.
            var pluginDirectoryPath = this.GetDeveloperPluginDirectoryPath(pluginName) ?? InstalledPlugins.GetPluginDirectoryPath(pluginName);
            // Secondary plugins are always loaded as unloadable, so they can later be reloaded.
            if (!this.TryLoadPlugin(pluginDirectoryPath, isUnloadable: true, out var plugin))
            {
                Tracer.Warning($"Cannot find the {pluginName} plugin, or not able to load it.");
                return false;
            }

            // Only plugins that have an application are added to the profile manager;
            // UnloadSecondaryPlugin applies the same test on removal.
            if (!plugin.HasNoApplication)
            {
                Tracer.Trace($"Adding {pluginName} to the profile manager.");
                this.evteFen.ProfileManager.AddPluginApplication(plugin);
            }

            Tracer.Trace($"Loaded the {pluginName} plugin.");

            return true;
        }

        public bool UnloadSecondaryPlugin(string pluginName)
        {
            Tracer.Trace($"Unloading the {pluginName} plugin...");

            if (!this.TryGetPlugin(pluginName, out var plugin))
            {
                Tracer.Warning($"Cannot unload the {pluginName} plugin.");
                return false;
            }

            // Generic and default plugins are never unloaded through this path.
            if (ServiceStrings.IsGenericPlugin(plugin) || ServiceStrings.IsDefaultPlugin(plugin))
            {
                Tracer.Warning($"Cannot unload {pluginName}.");
                return false;
            }

            var pluginDirectoryPath = plugin.PluginPackage.PluginPackageDirectoryPath;
            // A plugin whose package directory has disappeared stays loaded, and the profile
            // manager is left untouched.
            if (!Directory.Exists(pluginDirectoryPath))
            {
                var message = "Cannot unload @\"" + pluginName + "\", because the plugin directory '" + pluginDirectoryPath + "' no longer exists.";
                Tracer.Warning(message);
                return false;
            }

            var hasNoApplication = plugin.HasNoApplication;

            // The profile application is removed before UnloadPlugin, while the plugin is still
            // registered.
            if (!hasNoApplication)
            {
                Tracer.Trace($"Removing {pluginName} from the profile manager.");
                this.evteFen.ProfileManager.RemovePluginApplication(pluginName);
            }

            if (!this.UnloadPlugin(pluginName))
            {
                Tracer.Warning($"Unable to unload the {pluginName} plugin.");
                return false;
            }

            Tracer.Trace($"Unloaded the {pluginName} plugin.");

            return true;
        }

        private void InstallLibraryPackages()
        {
            // InstallFile is passed as the callback for the installed packages; if evteFen is null
            // nothing is installed.
            this.evteFen?.LibraryPackageManager.InstallLibraryPackages("server", this.InstallFile);
        }

        private bool InstallFile(string message, string filePath)
        {
            Tracer.Trace("Installing downloaded plugin file " + filePath + "...");
            var fileName = Path.GetFileName(filePath);
            // Only the file name and full path are passed on; the installer's result becomes the
            // callback's result.
            return this.PluginInstaller.InstallPluginFromFilePath(null, fileName, filePath);
        }

        private bool CreateNativePluginContext(
            string pluginPackageDirectoryPath,
            PluginLibraryPackageMetadata pluginPackageMetaData,
            PluginLogFile pluginLog,
            bool isUnloadable,
            out PluginContext pluginContext)
        {
            pluginContext = null;
            // The plugin file path is resolved from the metadata relative to the package
            // directory.
            var pluginFilePath = pluginPackageMetaData.GetPluginFilePath(pluginPackageDirectoryPath);
            var pluginFileInfo = new FileInfo(pluginFilePath);
            if (!pluginFileInfo.Exists)
            {
                pluginLog.Error($"Failed to load native plugin file '{pluginFilePath}'. The plugin file does not exists.");
                return false;
            }

            var fileVersionInfo = FileVersionInfo.GetVersionInfo(pluginFilePath);
            Tracer.Trace($"Plugin module file path '{fileVersionInfo.FileName}' and version '{fileVersionInfo.FileVersion}', " +
                         $"product name '{fileVersionInfo.ProductName}' and version '{fileVersionInfo.ProductVersion}'.");

            // A plugin recorded as having crashed during an earlier load is refused before its
            // assembly is touched.
            if (PluginCrashChecker.DidPluginCrash(pluginFilePath))
            {
                pluginLog.Error($"Failed to load native plugin '{pluginPackageMetaData.Name}', because it previously crashed during loading and is in a disabled state.");
                return false;
            }

            // The checker is created for the same path that DidPluginCrash tests and is disposed
            // when the block ends, whether the load succeeded, failed or threw.
            using (var pluginCrashChecker = new PluginCrashChecker(pluginFilePath))
            {
                try
                {
                    // pluginContext is passed by reference and is expected to be set when the
                    // loader returns true; success returns immediately and skips the disabling
                    // below.
                    if (PluginAssemblyLoader.TryLoadPluginFromFile(pluginFilePath, isUnloadable, pluginPackageMetaData, this.nativeApi, ref pluginContext))
                    {
                        return true;
                    }

                    pluginLog.Error("Native plugin assembly loader returned false." +
                                    $" Doing nothing now. '{pluginFilePath}'.");

                    ServiceTelemetrySender.PluginNotLoaded(pluginFilePath, null);
                }
                catch (Exception e)
                {
                    pluginLog.Error(e, "Error in native plugin assembly loader." +
                                        $" Doing nothing now. '{pluginFilePath}'.");

                    ServiceTelemetrySender.PluginNotLoaded(pluginFilePath, e);
                }

                // A false result and an exception both end here: the plugin is recorded as
                // disabled and the shared context is refreshed to include it.
                var disabledPlugin = DisabledPlugin.Load(pluginFilePath);

                this.disabledPlugins.Add(disabledPlugin);
                this.UpdatePluginsContext();

                pluginLog.Warning($"Native plugin '{disabledPlugin.Name}' has been disabled.");
            }

            return false;
        }

        private bool CreateVirtualPluginContext(string pluginPackageDirectoryPath, PluginLibraryPackageMetadata pluginPackageMetaData, out PluginContext pluginContext)
        {
            pluginContext = null;
            // A virtual plugin is built from the directory and metadata and loaded through the
            // native API, without an assembly load context.
            var virtualPlugin = new VirtualPlugin(pluginPackageDirectoryPath, pluginPackageMetaData);
            var virtualPluginApplication = new VirtualPluginApplication();
            if (!virtualPlugin.InvokeInternalLoad(virtualPluginApplication, this.nativeApi))
            {
                return false;
            }

            // Virtual contexts are always unloadable, whatever isUnloadable value TryLoadPlugin
            // received.
            pluginContext = new PluginContext(virtualPlugin, assemblyLoadContext: null, isUnloadable: true, pluginPackageMetaData);

            return true;
        }

        private bool CreateRemotePluginContext(string pluginPackageDirectoryPath, PluginLibraryPackageMetadata pluginPackageMetaData, out PluginContext pluginContext)
        {
            pluginContext = null;
            // The remote plugin receives the shared message handler, which UnloadPlugin later
            // tells to remove it by name.
            var remotePlugin = new RemotePlugin(pluginPackageDirectoryPath, pluginPackageMetaData, this.RemotePluginMessageHandler);
            var remotePluginApplication = new RemotePluginApplication(pluginPackageMetaData);
            if (!remotePlugin.InvokeInternalLoad(remotePluginApplication, this.nativeApi))
            {
                return false;
            }

            pluginContext = new PluginContext(remotePlugin, assemblyLoadContext: null, isUnloadable: true, pluginPackageMetaData);
            // The plugin is registered with the message handler only after InvokeInternalLoad
            // succeeds, so a failed load leaves no registration behind.
            this.RemotePluginMessageHandler.AddPlugin(remotePlugin);
            return true;
        }
    }
}
