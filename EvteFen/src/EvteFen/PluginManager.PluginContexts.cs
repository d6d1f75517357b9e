/*
 * Manages the life of plugins by name: shutting the manager down, reloading or loading a secondary
 * plugin, and building a plugin context from a package directory and its metadata. A load goes
 * from LoadSecondaryPlugin through TryLoadPlugin to CreatePluginContext, which checks signing,
 * version and pending installs and then dispatches on the plugin type. Failures hand over to a
 * fallback context creator, so a plugin can come back loaded but not enabled. Whatever context
 * results, the finally block fills the plugin's info from metadata and sets its condition.
 * InitializePlugin then loads the wrapper and the plugin, with a time limit for plugins that are
 * not system plugins.
 */
namespace EvteFen
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;

    public partial class PluginManager
    {
        /// <summary>
        /// Shuts the manager down. The installer is stopped first, the language handler is
        /// detached, strings are extracted for each loaded plugin, and then every plugin is
        /// unloaded by name. Any exception is logged as a warning and swallowed, so Stop never
        /// throws to its caller.
        /// </summary>
        public void Stop()
        {
            try
            {
                Tracer.Trace(nameof(this.Stop) + ": Calling");
                this.PluginInstaller.Stop();
                this.evteFen.LocalizationManager.LanguageChanged -= this.OnLanguageChanged;
                // Strings are written while every plugin is still loaded, before the unload loop
                // below runs.
                foreach (Plugin plugin in this.pluginsByName.Values)
                {
                    this.ExtractLocalizableStrings(plugin, plugin.PluginPackage.PluginPackageDirectoryPath);
                }

                // ToArray takes a snapshot of the names, so the loop stays valid if unloading
                // removes entries from the dictionary.
                foreach (String pluginName in this.pluginsByName.Keys.ToArray())
                {
                    this.UnloadPlugin(pluginName);
                }

                // Both collections are cleared after the loop, which also drops any entry an
                // unload left behind.
                this.pluginWrappers.Clear();
                this.pluginsByName.Clear();
                this.StopPluginColors();
                Tracer.Trace(nameof(this.Stop) + ": Returning");
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Exception in PluginManager.Stop()");
            }
        }

        /// <summary>
        /// A change notice from a plugin becomes a reload by name, and that reload also works when
        /// the plugin is no longer loaded.
        /// </summary>
        private void OnPluginChanged(Object sender, PluginChangedEventArgs e)
        {
            this.ReloadSecondaryPlugin(e.PluginName);
        }

        // One reload at a time, and none inside an operation of the installer, which holds the manager as well: a load of
        // the plugin between the installer's removal of it and its load of the new copy finds its files gone or half copied,
        // or the crash marker of the other load, and leaves the plugin disabled.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Boolean ReloadSecondaryPlugin(String pluginName)
        {
            Tracer.Trace($"{nameof(this.ReloadSecondaryPlugin)}: PluginName=\"{pluginName}\", Calling");
            // The unload runs only when the plugin is present; otherwise the method goes straight
            // to loading, so it also serves as a first load. A failed unload returns false before
            // any load starts.
            if (this.PluginExists(pluginName))
            {
                if (!this.UnloadSecondaryPlugin(pluginName))
                {
                    return false;
                }
                // A fixed pause separates the unload from the new load of the same plugin.
                Helpers.Sleep(171);
            }
            if (!this.LoadSecondaryPlugin(pluginName, out Plugin plugin))
            {
                return false;
            }
            // Each successful load starts a library package update check before the enabled state
            // is examined.
            this.evteFen.LibraryPackageManager.StartLibraryPackageUpdateCheck(false);
            // A plugin can load and still be disabled. The user is told through the message
            // center, and the method returns false because its result is IsEnabled. For example, a
            // DisabledPlugin with reason PluginInUseDuringStart gives a Warning item "PluginInUse:
            // DisplayName", and any other disabled plugin gives an Info item.
            if (!plugin.IsEnabled)
            {
                String title = LocalizationManager.Instance.GetString("Plugins.LoadPlugin");
                String message;
                if (plugin is DisabledPlugin disabledPlugin && disabledPlugin.DisableReason == DisabledPluginReason.PluginInUseDuringStart)
                {
                    message = LocalizationManager.Instance.GetString("Plugins.PluginInUse") + ": " + plugin.Info.DisplayName;
                    this.evteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Warning, message, title, null);
                }
                else
                {
                    message = LocalizationManager.Instance.GetString("Plugins.PluginDisabled") + ": " + plugin.Info.DisplayName;
                    this.evteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Info, message, title, null);
                }
            }
            return plugin.IsEnabled;
        }

        /// <summary>
        /// Same as the three-argument overload, with the load exception discarded.
        /// </summary>
        public Boolean LoadSecondaryPlugin(String pluginName, out Plugin plugin)
        {
            return this.LoadSecondaryPlugin(pluginName, out plugin, out _);
        }
        /// <summary>
        /// Finds the plugin directory, loads the plugin, registers it with the developer link and
        /// the profile manager, and raises the loaded event. It returns false only when no
        /// directory is found or the load fails.
        /// </summary>
        public Boolean LoadSecondaryPlugin(String pluginName, out Plugin plugin, out Exception loadException)
        {
            Tracer.Trace($"{nameof(this.LoadSecondaryPlugin)}: \"{pluginName}\", Calling");
            String path;
            // The assignment inside the condition keeps a developer path in path. When there is
            // none, the installed lookup below overwrites path, so a developer directory takes
            // precedence.
            var isDeveloperPlugin = (path = this.GetDeveloperPluginDirectoryPath(pluginName)) != null;
            if (isDeveloperPlugin || InstalledPlugins.TryGetPluginDirectoryPath(pluginName, out path))
            {
                // On a failed load the out values are left as TryLoadPlugin set them, and nothing
                // is registered or raised.
                if (!this.TryLoadPlugin(path, true, out plugin, out loadException))
                {
                    return false;
                }
                if (isDeveloperPlugin && this.TryGetDeveloperPluginLinkFilePath(pluginName, out var pluginLinkFilePath))
                {
                    // The developer link is recorded under the loaded plugin's name, not under the
                    // requested pluginName.
                    this.AddDeveloperPlugin(plugin.Name, pluginLinkFilePath);
                }
                if (!plugin.HasNoApplication)
                {
                    Tracer.Trace($"{nameof(this.LoadSecondaryPlugin)}: \"{pluginName}\", AddPluginApplications");
                    // Disabled plugins are added with the second argument true, and the modes
                    // reported back are applied below.
                    this.evteFen.ProfileManager.AddPluginApplications(plugin, !plugin.IsEnabled, out PluginMode[] modes);
                    // Null or empty modes leave the plugin unchanged. For modes [A, B], both are
                    // set and A becomes the current mode.
                    if (!plugin.IsEnabled && modes != null && modes.Length != 0)
                    {
                        plugin.SetModes(modes);
                        plugin.SetCurrentMode(modes[0].Name);
                    }
                }
                // The handler is copied to a local so an unsubscribe between the check and the
                // call cannot leave it null. It is invoked asynchronously.
                var pluginLoadedHandler = this.pluginLoaded;
                if (pluginLoadedHandler != null)
                {
                    Helpers.BeginInvoke(pluginLoadedHandler, this, new PluginLoadedEventArgs(plugin));
                }
                Tracer.Trace($"{nameof(this.LoadSecondaryPlugin)}: Results=true: \"{pluginName}\"");
                return true;
            }
            // Reached only when neither a developer nor an installed directory exists, so both
            // outs are set to null here.
            plugin = null;
            loadException = null;
            return false;
        }

        /// <summary>
        /// Refuses plugins that are not loaded, generic or default plugins, and plugins whose
        /// directory is gone. All of these checks run before the profile manager is touched, so a
        /// refusal changes nothing. If UnloadPlugin itself fails, the application has already been
        /// removed and stays removed.
        /// </summary>
        public Boolean UnloadSecondaryPlugin(String pluginName)
        {
            Tracer.Trace($"{nameof(this.UnloadSecondaryPlugin)}: \"{pluginName}\", Calling");
            if (!this.TryGetPlugin(pluginName, out Plugin plugin))
            {
                Tracer.Warning($"{nameof(this.UnloadSecondaryPlugin)}: Can't find loaded plugin, \"{pluginName}\"");
                return false;
            }
            if (ServiceStrings.IsGenericPlugin(plugin) || ServiceStrings.IsDefaultPlugin(plugin))
            {
                Tracer.Warning($"{nameof(this.UnloadSecondaryPlugin)}: Cannot unload generic or default plugin, \"{pluginName}\"");
                return false;
            }
            // Read up front while the plugin is still loaded, and used only after the directory
            // check passes.
            var hasApplication = plugin.HasNoApplication == false;
            String directoryPath = plugin.PluginPackage.PluginPackageDirectoryPath;
            if (!Directory.Exists(directoryPath))
            {
                Tracer.Warning($"{nameof(this.UnloadSecondaryPlugin)}: Can't find plugin directory, \"{pluginName}\", \"{directoryPath}\"");
                return false;
            }
            if (hasApplication)
            {
                Tracer.Trace($"{nameof(this.UnloadSecondaryPlugin)}: Removing plugin application, \"{pluginName}\"");
                this.evteFen.ProfileManager.RemovePluginApplication(pluginName);
            }
            if (!this.UnloadPlugin(pluginName))
            {
                Tracer.Warning($"{nameof(this.UnloadSecondaryPlugin)}: Unable to unload plugin, \"{pluginName}\"");
                return false;
            }

            Tracer.Trace($"{nameof(this.UnloadSecondaryPlugin)}: Results=true: \"{pluginName}\"");
            return true;
        }
        private void InstallLibraryPackages()
        {
            // The pattern is a wildcard followed by the full plugin package extension, and
            // InstallFile is passed as the callback for each file.
            this.evteFen?.LibraryPackageManager.InstallLibraryPackages("*" + PluginLibraryPackageFile.ExtensionFull, this.InstallFile);
        }

        /// <summary>
        /// The name argument is unused; the file is installed from its file name and full path.
        /// </summary>
        private Boolean InstallFile(String name, String path)
        {
            Tracer.Trace("Installing Library File, \"" + path + "\"");
            String fileName = Path.GetFileName(path);
            return this.PluginInstaller.InstallPluginFromFilePath(null, fileName, path);
        }

        /// <summary>
        /// Same as the full overload, with the load exception discarded.
        /// </summary>
        private Boolean CreatePluginContext(String pluginDirectoryPath, PluginLibraryPackageMetadata metadata, PluginLogFile log, Boolean protect, out PluginContext context)
        {
            return this.CreatePluginContext(pluginDirectoryPath, metadata, log, protect, out context, out _);
        }

        /// <summary>
        /// Returns a context for the directory or falls back to a placeholder creator. Order
        /// matters: signing is checked first, then the running version, then a pending install,
        /// then the plugin type. Every failure after the signing check returns the result of a
        /// fallback creator. The finally block runs on all paths and completes any context that
        /// carries a plugin.
        /// </summary>
        private Boolean CreatePluginContext(String pluginDirectoryPath, PluginLibraryPackageMetadata metadata, PluginLogFile log, Boolean protect, out PluginContext context, out Exception loadException)
        {
            context = null;
            loadException = null;
            // signed starts true and turns false only when protection is checked and verification
            // fails, so unprotected loads count as signed.
            var signed = true;
            try
            {
                // Verification runs only when the caller passes protect and protection is enabled
                // on the manager.
                if (protect && this.IsPluginProtectionEnabled)
                {
                    var notDeveloperMode = this.IsDeveloperMode == false;
                    // Either a failed signature or a failed hash file counts as unsigned.
                    if (LibraryPackageSignature.VerifyDirectory(pluginDirectoryPath) == false || LibraryPackageHashFile.VerifyHashFile(pluginDirectoryPath) == false)
                    {
                        signed = false;
                        log.Error("Plugin directory is not signed and protection is enabled, \"" + pluginDirectoryPath + "\"");
                        // In developer mode an unsigned directory is only logged, and loading
                        // continues as if it had been verified.
                        if (notDeveloperMode)
                        {
                            // When no quick hash can be made, the method returns false with a null
                            // context, so the finally block does nothing.
                            if (LibraryPackageHashFile.TryCreateQuickHash(pluginDirectoryPath, out var hash) == false)
                            {
                                log.Error("Plugin directory is not signed but protection is disabled for developers, \"" + pluginDirectoryPath + "\"");
                                return false;
                            }
                            // Until the approval state records an auto-approval, each unsigned
                            // plugin is allowed by name and hash. After that, only a pair already
                            // allowed passes, and any other unsigned plugin goes to
                            // CreateNotSignedPluginContext.
                            if (this.approvalState.UnsafePluginsWereAutoApproved == false)
                            {
                                Tracer.Warning("Plugin folder has no signature and protection is enabled (auto-allow) \"" + pluginDirectoryPath + "\"");
                                this.approvalState.AllowUnsafePlugin(metadata.Name, hash);
                            }
                            else if (this.approvalState.IsUnsafePluginAllowed(metadata.Name, hash))
                            {
                                Tracer.Warning("Plugin folder has no signature and protection is enabled (auto-allow) \"" + pluginDirectoryPath + "\"");
                            }
                            else
                            {
                                return this.CreateNotSignedPluginContext(pluginDirectoryPath, metadata, protect, hash, out context);
                            }
                        }
                    }
                }
                // A plugin that needs a newer running version is not loaded; the minimum version
                // goes to the log and the mismatch creator makes the context.
                if (metadata.SupportsRunningVersion(Helpers.ZalbevanSoftwareVersion, out var minimumVersion) == false)
                {
                    log.Error("Plugin requires newer Zalbevan software version, Plugin: \"" + metadata.Name + "\", Requires: " + minimumVersion + ", Running: " + Helpers.ZalbevanSoftwareVersion);
                    return this.CreateVersionMismatchPluginContext(pluginDirectoryPath, metadata, protect, out context);
                }
                // Because of short-circuiting, the pending install runs only for a protected
                // native plugin with an install pending. If the install fails, loadException holds
                // what it reported and the plugin becomes a crashed-on-load context.
                if (metadata.IsNativePlugin && protect && this.IsPluginInstallPending(metadata.Name) && this.InvokePendingPluginInstall(pluginDirectoryPath, metadata, log, out loadException) == false)
                {
                    return this.CreateCrashedOnLoadPluginContext(pluginDirectoryPath, metadata, protect, out context);
                }
                // Each plugin type that fails to create its context falls back to
                // CreateCrashedOnLoadPluginContext, and so does an unknown type below.
                if (metadata.IsNativePlugin)
                {
                    if (this.CreateNativePluginContext(pluginDirectoryPath, metadata, log, protect, out context, out loadException))
                    {
                        return true;
                    }
                    else
                    {
                        return this.CreateCrashedOnLoadPluginContext(pluginDirectoryPath, metadata, protect, out context);
                    }
                }
                if (metadata.IsVirtualPlugin)
                {
                    if (this.CreateVirtualPluginContext(pluginDirectoryPath, metadata, out context))
                    {
                        return true;
                    }
                    else
                    {
                        return this.CreateCrashedOnLoadPluginContext(pluginDirectoryPath, metadata, protect, out context);
                    }
                }
                if (metadata.IsRemotePlugin)
                {
                    if (this.CreateRemotePluginContext(pluginDirectoryPath, metadata, out context))
                    {
                        return true;
                    }
                    else
                    {
                        return this.CreateCrashedOnLoadPluginContext(pluginDirectoryPath, metadata, protect, out context);
                    }
                }
                log.Error("Plugin type not supported, type=\"" + metadata.PluginType + "\"");
                return this.CreateCrashedOnLoadPluginContext(pluginDirectoryPath, metadata, protect, out context);

            }
            finally
            {
                // Runs for successful and fallback contexts alike. A null context or a context
                // without a plugin skips it.
                if (context?.Plugin != null)
                {
                    Plugin p = context.Plugin;
                    this.UpdatePluginInfoFromMetadata(pluginDirectoryPath, metadata, context);
                    // Evaluates to signed || !protect. For example, protect true with a failed
                    // verification gives false, and protect false gives true.
                    p.PluginPackage.SetPropertyValue("IsSigned", signed ? true : protect == false ? true : false);
                    // With protection enabled, the condition also records whether a package update
                    // exists for the plugin's name and current version.
                    if (this.IsPluginProtectionEnabled)
                    {
                        var isUpdateAvailable = this.evteFen.LibraryPackageManager.IsPackageUpdateAvailable(p.Name, p.Info.Version);
                        PluginConditionInfo info = new(p, isUpdateAvailable, LocalizationManager.Instance.GetString);
                        context.SetPluginCondition(info);
                    }
                    else
                    {
                        PluginConditionInfo info = new(p, LocalizationManager.Instance.GetString);
                        context.SetPluginCondition(info);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the full overload, with the load exception discarded.
        /// </summary>
        private Boolean CreateNativePluginContext(String pluginDirectoryPath, PluginLibraryPackageMetadata metadata, PluginLogFile log, Boolean protect, out PluginContext context)
        {
            return this.CreateNativePluginContext(pluginDirectoryPath, metadata, log, protect, out context, out _);
        }

        /// <summary>
        /// Returns false with a null context when the file is missing, when a crash was recorded
        /// earlier, or when the loader returns false or throws. loadException holds the thrown
        /// exception or whatever the loader set.
        /// </summary>
        private Boolean CreateNativePluginContext(String pluginDirectoryPath, PluginLibraryPackageMetadata metadata, PluginLogFile log, Boolean protect, out PluginContext context, out Exception loadException)
        {
            context = null;
            loadException = null;
            var pluginFilePath = metadata.GetPluginFilePath(pluginDirectoryPath);
            if (new FileInfo(pluginFilePath).Exists == false)
            {
                log.Error("Plugin file does not exist, \"" + pluginFilePath + "\"");
                return false;
            }
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(pluginFilePath);
            Tracer.Trace(String.Format("Loading Plugin Assembly, \"{0}\" Version={1} Product=\"{2}\" Version={3}", fileVersionInfo.FileName, fileVersionInfo.FileVersion, fileVersionInfo.ProductName, fileVersionInfo.ProductVersion));
            // A recorded crash only logs here and skips loading, so the method returns false and
            // the caller falls back to a crashed-on-load context.
            if (PluginCrashChecker.DidPluginCrash(pluginFilePath))
            {
                log.Error(metadata.Name + " crash detected, disabling...");
            }
            else
            {
                // The using declaration disposes the checker at the end of this else block, so it
                // covers the whole load attempt including the catch.
                using var crashChecker = new PluginCrashChecker(pluginFilePath);
                try
                {
                    if (PluginAssemblyLoader.TryLoadPluginFromFile(pluginFilePath, protect, metadata, this.nativeApi, ref context, ref loadException))
                    {
                        return true;
                    }
                    log.Error("Plugin assembly did not load, \"" + pluginFilePath + "\"");
                    // The exception sent here is the loader's out value, which can still be null
                    // after a plain false result.
                    ServiceTelemetrySender.PluginNotLoaded(pluginFilePath, loadException);
                }
                catch (Exception ex)
                {
                    loadException = ex;
                    log.Error(ex, "Plugin assembly did not load, \"" + pluginFilePath + "\"");
                    ServiceTelemetrySender.PluginNotLoaded(pluginFilePath, ex);

                }
            }
            return false;
        }

        /// <summary>
        /// Copies package metadata onto the plugin's info. Text fields and icons replace the
        /// plugin's own values only when not null, while the three colors are always overwritten
        /// from metadata. A default action icon then overrides the colors again: with metadata
        /// BackgroundColor X and an icon background Y, the result is Y.
        /// </summary>
        private void UpdatePluginInfoFromMetadata(String pluginDirectoryPath, PluginLibraryPackageMetadata metadata, PluginContext context)
        {
            Plugin plugin = context.Plugin;
            // The directory path is set through InvokeMethod before the default action icon is
            // loaded, and the return value is discarded.
            _ = plugin.PluginPackage.InvokeMethod("SetPluginDirectoryPath", pluginDirectoryPath);
            context.LoadDefaultActionIcon();
            plugin.Info.Author = metadata.Author ?? plugin.Info.Author;
            plugin.Info.Copyright = metadata.Copyright ?? plugin.Info.Copyright;
            plugin.Info.Description = metadata.Description ?? plugin.Info.Description;
            plugin.Info.DisplayName = metadata.DisplayName ?? plugin.Info.DisplayName;
            plugin.Info.Homepage = metadata.HomePageUrl ?? plugin.Info.Homepage;
            plugin.Info.Version = metadata.Version ?? plugin.Info.Version;
            plugin.Info.BackgroundColor = metadata.BackgroundColor;
            plugin.Info.ForegroundColor = metadata.ForegroundColor;
            plugin.Info.TextColor = metadata.TextColor;
            plugin.SetPropertyValue("KeyboardShortcutSettings", metadata.GetKeyboardShortcutSettings());
            plugin.SetPropertyValue("Accounts", metadata.Accounts);
            LibraryPackageInfo package = new(metadata, false);
            // BitmapImage.FromFile returning null keeps the icon the plugin already had for that
            // size.
            plugin.Info.Icon16x16 = BitmapImage.FromFile(package.Icon16x16) ?? plugin.Info.Icon16x16;
            plugin.Info.Icon32x32 = BitmapImage.FromFile(package.Icon32x32) ?? plugin.Info.Icon32x32;
            plugin.Info.Icon48x48 = BitmapImage.FromFile(package.Icon48x48) ?? plugin.Info.Icon48x48;
            plugin.Info.Icon256x256 = BitmapImage.FromFile(package.Icon256x256) ?? plugin.Info.Icon256x256;
            ActionIcon defaultIcon = context.GetDefaultActionIcon();
            if (defaultIcon != null)
            {
                plugin.Info.BackgroundColor = defaultIcon.BackgroundColor.ARGB;
                ActionIconImageItem imageItem = default;
                if (defaultIcon.TryGetImageItem(ref imageItem))
                {
                    plugin.Info.ForegroundColor = imageItem.ImageColor.ARGB;
                }
                if (defaultIcon.TryGetTextItem(out ActionIconTextItem textItem))
                {
                    plugin.Info.TextColor = textItem.TextColor.ARGB;
                }
            }
            // The device list from metadata is passed through FixSupportedDevicesList before use.
            plugin.SupportedDevices = metadata.GetSupportedDevices();
            this.FixSupportedDevicesList(plugin);
        }

        /// <summary>
        /// Prepares and loads a plugin whose context exists. A refusal from CanLoad stops
        /// everything. A failed wrapper load is only warned about: the wrapper is then not
        /// registered and has no handlers, but the plugin load still runs. The result is the plugin
        /// load alone.
        /// </summary>
        private Boolean InitializePlugin(PluginLibraryPackageMetadata metadata, PluginContext context)
        {
            Plugin plugin = context.Plugin;
            plugin.IsUnloadable = context.IsUnloadable;
            if (!plugin.CanLoad())
            {
                context.Log.Warning("Loading plugin is prohibited by plugin.");
                return false;
            }
            // An assembly is passed to the localization engine only for native plugins.
            var localizationEngine = this.evteFen.LocalizationManager.CreatePluginLocalizationEngine(plugin.Name, plugin.PluginPackage.LocalizationDirectoryInfo, metadata.IsNativePlugin ? plugin.Assembly : null);
            var refPlugin = new ReflectionClass<Plugin>(plugin);
            _ = refPlugin.SetProperty("LocalizationEngine", localizationEngine);
            var wrapper = new PluginWrapper(plugin);
            var system = plugin is SystemPlugin;
            // The timeout is -1 under a debugger and 30 * 1000 / 100 = 300 otherwise. System
            // plugins ignore it in TryExecuteLoad.
            var timeout = Helpers.IsDebuggerAttached() ? -1 : 30 * 1000 / 100;
            if (TryExecuteLoad(wrapper.Load, system, timeout))
            {
                wrapper.ActionNamesChanged += this.OnActionNamesChanged;
                wrapper.ActionImageChanged += this.OnPluginActionImageChanged;
                wrapper.AdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
                // The wrapper is stored under its plugin's name, replacing any wrapper already
                // stored under that name.
                this.pluginWrappers[wrapper.Plugin.Name] = wrapper;
            }
            else
            {
                context.Log.Warning("Loading plugin. Loading plugin wrapper's failed");
            }
            // System plugins get Initialize after the wrapper load and before the plugin load, and
            // the invoke result is ignored.
            if (plugin is SystemPlugin)
            {
                _ = plugin.TryInvokeMethod(
                    "Initialize",
                    this.evteFen,
                    this.nativeApi
                );
            }
            // The subscription is keyed by plugin name.
            this.hiddenEventSubscriber.Subscribe<GetOnlineFileContentEventArgs>(plugin.ServiceEvents, "GetOnlineFileContentRequest", this.OnGetOnlineFileContentRequest, plugin.Name);
            var timeElapsed = new TimeElapsed();
            if (ExecuteLoad(plugin.TryLoad, system, timeout))
            {
                Tracer.Trace("Loading plugin, Finished: Success, Time=" + (timeElapsed.TotalMilliseconds) + "ms");
                // Strings are extracted only after a successful load.
                ExtractLocalizableStrings(plugin, plugin.PluginPackage.PluginPackageDirectoryPath);
                return true;
            }
            context.Log.Error("Loading plugin, Finished: Plugin.Load() failed Time=" + (timeElapsed.TotalMilliseconds) + "ms");
            return false;
        }

        /// <summary>
        /// System plugins run the function without a time limit argument, and all other plugins run
        /// it with the given timeout.
        /// </summary>
        private static Boolean TryExecuteLoad(Func<Boolean> action, Boolean isSystemPlugin, Int32 timeout)
        {
            return isSystemPlugin switch
            {
                false => Helpers.TryExecuteBooleanFunc(action, timeout),
                true => Helpers.TryExecuteBooleanFunc(action),
            };
        }


    }
}
