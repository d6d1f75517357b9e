namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public partial class PluginManager
    {
        /// <summary>
        /// A null or empty name returns false without a lookup, and a null dictionary entry is
        /// treated as absent. On false, plugin is null.
        /// </summary>
        public bool TryGetPlugin(string pluginName, out Plugin plugin)
        {
            if (!String.IsNullOrEmpty(pluginName) &&
                this.pluginsByName.TryGetValue(pluginName, out plugin) &&
                plugin != null)
            {
                return true;
            }

            plugin = null;
            return false;
        }

        public bool TryGetPlugin(ActionString actionString, out Plugin plugin)
        {
            return this.TryGetPlugin(actionString.PluginName, out plugin);
        }

        public bool TryGetPluginByProcessName(string processName, string processFilePath, out Plugin plugin)
        {
            // The first context in PluginContexts order that matches wins. Each plugin is checked
            // by metadata and then by client application before the next plugin, so an earlier
            // plugin matched by its client application beats a later plugin matched by metadata.
            foreach (var pc in this.PluginContexts)
            {
                // Try LibraryPackageMetadata first
                if (pc.LibraryPackageMetadata.MatchesApplication(processName, processFilePath))
                {
                    plugin = pc.Plugin;
                    return true;
                }

                // Fall back to the plugin's client application
                if (pc.Plugin.ClientApplication.IsProcessNameSupportedProxy(processName, processFilePath))
                {
                    plugin = pc.Plugin;
                    return true;
                }
            }
            plugin = null;
            return false;
        }

        /// <summary>
        /// Retrieves a plugin mode from a plugin, if the plugin mode exists for that plugin.
        /// </summary>
        /// <param name="pluginName">The name of the plugin.</param>
        /// <param name="pluginModeId">The name of the mode of the plugin. The mode name is case-insensitive.</param>
        public PluginMode GetPluginMode(string pluginName, string pluginModeId)
        {
            // An unknown plugin yields null instead of throwing.
            return this.GetPlugin(pluginName)?.GetMode(pluginModeId);
        }

        /// <summary>
        /// Retrieves a plugin mode from a plugin, if the plugin mode exists for that plugin.
        /// </summary>
        /// <param name="pluginName">The name of the plugin.</param>
        /// <param name="pluginModeId">The name of the mode of the plugin. The mode name is case-insensitive.</param>
        /// <param name="pluginSubModeId">The name of the submode of the mode. The submode name is case-insensitive</param>
        public PluginMode GetPluginSubMode(string pluginName, string pluginModeId, string pluginSubModeId)
        {
            return this.GetPluginMode(pluginName, pluginModeId)?.GetSubMode(pluginSubModeId);
        }

        /// <summary>
        /// Retrieves a plugin mode from a plugin, if the plugin mode exists for that plugin.
        /// It takes into account if the mode has a subset of submodes.
        /// </summary>
        /// <param name="pluginName">The name of the plugin.</param>
        /// <param name="pluginModeId">The name of the mode of the plugin. The mode name is case-insensitive.</param>
        /// <param name="pluginSubModeId">The name of the submode of the mode. The submode name is case-insensitive</param>
        public PluginMode GetPluginMode(string pluginName, string pluginModeId, string pluginSubModeId)
        {
            var mode = this.GetPluginMode(pluginName, pluginModeId);

            if (mode == null)
            {
                return null;
            }

            // A mode without submodes is returned whatever pluginSubModeId is.
            if (!mode.HasSubModes)
            {
                return mode;
            }

            return mode.GetSubMode(pluginSubModeId);
        }

        public ApplicationProfileInfo[] GetProfileTemplates(string pluginName, DeviceType deviceType)
        {
            var profileInfoList = new List<ApplicationProfileInfo>();

            var plugin = this.GetPlugin(pluginName);
            if (plugin == null)
            {
                return profileInfoList.ToArray();
            }

            // Any platform other than Windows is treated as "Mac" when matching the OS group.
            var os = Helpers.IsWindows() ? "Windows" : "Mac";
            // The number is formatted as a string so it can be compared with the captured group
            // text.
            var deviceTypeNumber = $"{deviceType.GetDeviceTypeNumber()}";

            var profileJsonFiles = plugin.Assembly.FindFiles(ServiceConstants.PathApplicationProfilesJson);
            if (profileJsonFiles != null)
            {
                foreach (var profileJsonFile in profileJsonFiles)
                {
                    var profileJsonMatch = Regex.Match(profileJsonFile, ServiceConstants.PathApplicationProfilesJson);
                    // Groups.Count is 4 only when the pattern has three capture groups besides the
                    // whole match: group 1 is the profile name, group 2 the device type number,
                    // and group 3 the operating system. Paths that match in any other shape are
                    // skipped.
                    if (profileJsonMatch.Success && profileJsonMatch.Groups.Count == 4)
                    {
                        var profileNameMatch = profileJsonMatch.Groups[1].Value;

                        // Skip profile templates whose name is already in the collection
                        if (profileInfoList.Any(p => p.Name.EqualsNoCase(profileNameMatch)))
                        {
                            continue;
                        }

                        var deviceTypeNumberMatch = profileJsonMatch.Groups[2].Value;
                        var osMatch = profileJsonMatch.Groups[3].Value;

                        if (!deviceTypeNumber.EqualsNoCase(deviceTypeNumberMatch))
                        {
                            continue;
                        }

                        // An empty OS group means the template applies to every operating system.
                        if (!String.IsNullOrEmpty(osMatch) && !osMatch.EqualsNoCase(os))
                        {
                            continue;
                        }

                        // The template is disposed as soon as this block ends, so its info is
                        // built inside the using block.
                        using (var profileTemplate = ApplicationProfile.LoadFromNativePlugin(plugin, deviceType, profileJsonFile))
                        {
                            var profileInfo = new ApplicationProfileInfo(profileTemplate)
                            {
                                Name = profileNameMatch
                            };
                            profileInfoList.Add(profileInfo);
                        }
                    }
                }
            }

            return profileInfoList.ToArray();
        }

        /// <summary>
        /// Order matters. Approval state, the log reset, the installer and package installation all
        /// happen before any plugin loads. Secondary plugins load only after both primary plugins
        /// are present.
        /// </summary>
        public bool Start()
        {
            Tracer.Trace("PluginManager.Start");

            Tracer.Trace($@"PluginManager.Start: IsPluginProtectionEnabled: {this.IsPluginProtectionEnabled}");
            this.approvalState = PluginApprovalState.Load();

            PluginLogFile.Clear();

            this.PluginInstaller.Start();

            this.InstallLibraryPackages();

            // If a primary plugin fails, Start returns false before issues are reported, the
            // language handler is attached or the marketplace task is started.
            if (!this.LoadPrimaryPlugins())
            {
                Tracer.Fatal(@"PluginManager.Start: Could not load primary plugins.");
                return false;
            }

            this.evteFen.LibraryPackageManager.UpdateMarketplaceInfoFromBackup();

            this.LoadSecondaryPlugins();

            // The auto-approved flag is set only after every plugin has been loaded.
            if (this.IsPluginProtectionEnabled)
            {
                this.approvalState.SetUnsafePluginsWereAutoApproved();
            }

            var unsafePlugins = new List<string>();
            var missingPlugins = new List<string>();
            var missingActions = new List<string>();
            var badMetadataPlugins = new List<string>();

            // Only loaded contexts are checked, and one package can appear in several lists.
            foreach (var pluginContext in this.PluginContexts)
            {
                var packageMetadata = pluginContext.LibraryPackageMetadata;
                if (packageMetadata.Issues.Contains(PluginIssue.Unsafe))
                {
                    unsafePlugins.Add(packageMetadata.Name);
                }
                if (packageMetadata.Issues.Contains(PluginIssue.MissingPlugin))
                {
                    missingPlugins.Add(packageMetadata.Name);
                }
                if (packageMetadata.Issues.Contains(PluginIssue.MissingActions))
                {
                    missingActions.Add(packageMetadata.Name);
                }
                if (!packageMetadata.IsMetadataValid)
                {
                    badMetadataPlugins.Add(packageMetadata.Name);
                }
            }

            // Each non-empty list becomes one message with one plugin name per line. Bad metadata
            // is shown as a warning and the other issues as errors.
            if (unsafePlugins.Count > 0)
            {
                var title = LocalizationManager.Instance.GetString("Message.Attention");
                var message =
                    LocalizationManager.Instance.GetString("Message.UnsafePluginsFound.Body") +
                    Environment.NewLine + string.Join(Environment.NewLine, unsafePlugins);
                this.evteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Error, message, title);
            }

            if (missingPlugins.Count > 0)
            {
                var title = LocalizationManager.Instance.GetString("Message.Attention");
                var message =
                    LocalizationManager.Instance.GetString("Message.MissingPluginsFound.Body") +
                    Environment.NewLine + string.Join(Environment.NewLine, missingPlugins);
                this.evteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Error, message, title);
            }

            if (missingActions.Count > 0)
            {
                var title = LocalizationManager.Instance.GetString("Message.Attention");
                var message =
                    LocalizationManager.Instance.GetString("Message.MissingActionsFound.Body") +
                    Environment.NewLine + string.Join(Environment.NewLine, missingActions);
                this.evteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Error, message, title);
            }

            if (badMetadataPlugins.Count > 0)
            {
                var title = LocalizationManager.Instance.GetString("Message.Attention");
                var message =
                    LocalizationManager.Instance.GetString("Message.BadMetadataPluginsFound.Body") +
                    Environment.NewLine + string.Join(Environment.NewLine, badMetadataPlugins);
                this.evteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Warning, message, title);
            }

            // Many plugins use the LocalizationManager.LanguageChanged event
            // to load localized strings in Plugin.Load. We listen for events
            // here to handle the case where the language is changed after
            // all the currently loaded plugins have been loaded.
            this.evteFen.LocalizationManager.LanguageChanged += this.OnLanguageChanged;

            this.StartPluginColors();
            this.UpdatePluginsContext();

            // Start returns true without waiting for this task.
            _ = Helpers.StartNewTask(() => this.evteFen.LibraryPackageManager.UpdateMarketplaceInfo(), TaskCreationOptions.LongRunning);
            Tracer.Trace("Added Library UpdateMarketplaceInfo Task");

            return true;
        }

        /// <summary>
        /// Loads the primary plugins required for the plugin service to operate.
        /// </summary>
        /// <returns>
        /// True if the plugin service can operate, false if the plugin service cannot operate and should shutown.
        /// </returns>
        private bool LoadPrimaryPlugins()
        {
            Tracer.Trace("PluginManager.LoadPrimaryPlugins");

            // Primary plugins come from the binary directory; secondary plugins come from the data
            // directory.
            var pluginPackageDirectoryPath = Path.Combine(Helpers.GetZalbevanBinaryDirectory(), ServiceConstants.PluginsDirectory);
            if (!Directory.Exists(pluginPackageDirectoryPath))
            {
                var exception = new InvalidOperationException($"Plugin directory '{pluginPackageDirectoryPath}' does not exist.");
                Tracer.Error("PluginManager.LoadPrimaryPlugins: Plugin directory does not exist", exception);
                // A missing plugin directory is reported as fatal and makes Start fail.
                _ = SentryErrorMonitoring.CaptureFatalException(exception);
                return false;
            }

            var loadedAttempts = 0;

            // The generic plugin is loaded before the default one. loadedAttempts counts attempts,
            // not successes, so success is judged by the lookups below.
            this.LoadPlugin(ServiceStrings.GenericPluginName, pluginPackageDirectoryPath, ref loadedAttempts);
            this.LoadPlugin(ServiceStrings.GetDefaultPluginName(), pluginPackageDirectoryPath, ref loadedAttempts);

            Tracer.Trace($"{loadedAttempts} attempts made by PluginManager.LoadPrimaryPlugins to load essential plugins");

            // Both the generic and the default plugin must be present; a missing one returns
            // false.
            if (!this.TryGetPlugin(ServiceStrings.GenericPluginName, out _))
            {
                return false;
            }

            return this.TryGetPlugin(ServiceStrings.GetDefaultPluginName(), out _);
        }

        private void LoadSecondaryPlugins()
        {
            Tracer.Trace("PluginManager.LoadSecondaryPlugins");

            var pluginDebugDirectory = new DirectoryInfo(Path.Combine(Helpers.GetZalbevanDataDirectory(), ServiceConstants.PluginsSubdirectory));
            // Having no developer directory is normal, so this only traces and returns.
            if (!pluginDebugDirectory.Exists)
            {
                Tracer.Trace($"PluginManager.LoadSecondaryPlugins: Directory '{pluginDebugDirectory}' does not exist.");
                return;
            }

            var loadedCount = 0;

            Tracer.Trace("PluginManager.LoadSecondaryPlugins: Loading plugin DLLs from '" + pluginDebugDirectory.FullName + "'.");
            // Archives are loaded before plugin directories. A directory whose metadata name is
            // already loaded is then skipped by the duplicate check in TryLoadPlugin.
            foreach (var pluginArchiveDeveloper in pluginDebugDirectory.EnumerateFiles("*.lplug"))
            {
                if (this.LoadDeveloperPlugin(pluginArchiveDeveloper.FullName))
                {
                    loadedCount++;
                }
            }

            Tracer.Trace($"{loadedCount} plugin DLLs loaded by PluginManager.LoadSecondaryPlugins.");

            Tracer.Trace("PluginManager.LoadSecondaryPlugins: Loading plugins from '" + pluginDebugDirectory.FullName + "'.");

            loadedCount = 0;

            foreach (var pluginDirectoryDeveloper in pluginDebugDirectory.EnumerateDirectories())
            {
                // Developer plugins from directories are loaded as unloadable.
                if (this.TryLoadPlugin(pluginDirectoryDeveloper.FullName, true, out _))
                {
                    loadedCount++;
                }
            }

            Tracer.Trace($"{loadedCount} plugins loaded by PluginManager.LoadSecondaryPlugins.");
        }

        /// <summary>
        /// Loads a plugin from a plugin package directory.
        /// </summary>
        /// <param name="pluginPackageDirectoryPath">The absolute path of the plugin package directory.</param>
        /// <param name="isUnloadable">Indicates if the plugin can be unloaded.</param>
        /// <param name="plugin">Returns the loaded plugin.</param>
        /// <returns>
        /// True if the plugin was loaded, false if the plugin was not loaded.
        /// </returns>
        public bool TryLoadPlugin(string pluginPackageDirectoryPath, bool isUnloadable, out Plugin plugin)
        {
            // Ignore any possible loading exception and just load the plugin.
            return this.TryLoadPlugin(pluginPackageDirectoryPath, isUnloadable, out plugin, out var _);
        }

        /// <summary>
        /// Loads a plugin from a plugin package directory.
        /// </summary>
        /// <param name="pluginPackageDirectoryPath">The absolute path of the plugin package directory.</param>
        /// <param name="isUnloadable">Indicates if the plugin can be unloaded.</param>
        /// <param name="plugin">Returns the loaded plugin.</param>
        /// <param name="loadException">Returns any exception that occurred when loading the plugin.</param>
        /// <returns>
        /// True if the plugin was loaded, false if the plugin was not loaded.
        /// </returns>
        public bool TryLoadPlugin(string pluginPackageDirectoryPath, bool isUnloadable, out Plugin plugin, out Exception loadException)
        {
            return this.TryLoadPlugin(pluginPackageDirectoryPath, isUnloadable, out plugin, out loadException, out _);
        }

        /// <summary>
        /// Loads a plugin from a plugin package directory.
        /// </summary>
        /// <param name="pluginPackageDirectoryPath">The absolute path of the plugin package directory.</param>
        /// <param name="isUnloadable">Indicates if the plugin can be unloaded.</param>
        /// <param name="plugin">Returns the loaded plugin.</param>
        /// <param name="loadException">Returns any exception that occurred when loading the plugin.</param>
        /// <param name="loadStage">Returns the stage that loading reached.</param>
        /// <returns>
        /// True if the plugin was loaded, false if the plugin was not loaded.
        /// </returns>
        public bool TryLoadPlugin(string pluginPackageDirectoryPath, bool isUnloadable, out Plugin plugin, out Exception loadException, out PluginLoadStage loadStage)
        {
            // All out values are set before the first return, and loadStage is advanced before
            // each step so a failure reports where it stopped.
            plugin = null;
            loadException = null;
            loadStage = PluginLoadStage.CheckDirectoryExists;

            // The log is created from the directory path before the plugin name is known;
            // log.Start switches it to the name read from metadata.
            var log = new PluginLogFile(pluginPackageDirectoryPath);
            log.Info($"Loading plugin '{log}' from '{pluginPackageDirectoryPath}'.");

            if (!Directory.Exists(pluginPackageDirectoryPath))
            {
                log.Error($@"Plugin directory '{log.PluginName}' not found");
                return false;
            }

            // This starts true so that every early return or exception runs the failure cleanup in
            // finally. Only success and the duplicate case clear it.
            var pluginLoadFailed = true;
            var pluginLoadingTimer = new TimeElapsed();

            string pluginName = null;

            try
            {
                loadStage = PluginLoadStage.ReadPackageMetadataFile;
                if (!LibraryPackageMetadata.TryReadFromDirectory<PluginLibraryPackageMetadata>(pluginPackageDirectoryPath, out var packageMetadata))
                {
                    log.Error($"Plugin '{log.PluginName}' missing package metadata file.");
                    return false;
                }

                loadStage = PluginLoadStage.CheckForDuplicate;
                if (this.PluginExists(packageMetadata.Name))
                {
                    Tracer.Trace($"PluginManager.LoadPluginDirectory: Plugin (Directory={pluginPackageDirectoryPath}; Name={packageMetadata.Name}) that has already been loaded, file skipped");
                    // A duplicate still returns false but is not a failure, so no failure log or
                    // breadcrumb is written.
                    pluginLoadFailed = false;
                    return false;
                }

                log.Start(packageMetadata.Name);
                log.Info($"Loading plugin '{packageMetadata.Name}' of type '{packageMetadata.PluginType}'.");

                loadStage = PluginLoadStage.CheckOperatingSystem;
                if (!packageMetadata.IsOperatingSystemSupported())
                {
                    log.Error($"Plugin '{packageMetadata.Name}' does not support operating system {Helpers.GetOperatingSystem()}.");
                    return false;
                }

                // This is set only after the OS check, so the failure breadcrumb is added only for
                // plugins that got past the metadata and OS checks.
                pluginName = packageMetadata.Name;

                loadStage = PluginLoadStage.CreateContext;
                if (!this.CreatePluginContext(pluginPackageDirectoryPath, packageMetadata, log, isUnloadable, out var context, out loadException))
                {
                    return false;
                }

                plugin = context.Plugin;

                // Events are attached before initialization so events raised during it are
                // handled. On failure they are detached only if no plugin of that name was added;
                // a failure after AddPlugin leaves the plugin registered with its events.
                this.AttachPluginEvents(plugin);

                loadStage = PluginLoadStage.InitializePlugin;
                // Disabled plugins skip initialization but are still added and reported as loaded.
                if (plugin.IsEnabled && !this.InitializePlugin(packageMetadata, context))
                {
                    return false;
                }

                this.AddPlugin(context);

                context.PluginChanged += this.OnPluginChanged;

                context.Log.Info($"Plugin '{plugin.Name}' loaded (Enabled={plugin.IsEnabled}; Version={plugin.Info.Version}; Directory='{plugin.PluginPackage.PluginPackageDirectoryPath}'), Done! (Time: {pluginLoadingTimer.TotalMilliseconds} ms.)");
                this.UpdatePluginsContext();

                // The event is raised only when there are subscribers.
                if (this.pluginLoaded != null)
                {
                    Helpers.BeginInvoke(this.pluginLoaded, this, new PluginLoadedEventArgs(plugin));
                }

                loadStage = PluginLoadStage.Finished;
                pluginLoadFailed = false;
                return true;
            }
            catch (Exception serviceException)
            {
                loadException = serviceException;

                log.Error(serviceException, $"Error loading plugin package at stage '{loadStage}'.");
            }
            finally
            {
                if (pluginLoadFailed)
                {
                    if (plugin != null)
                    {
                        if (!this.PluginExists(plugin.Name))
                        {
                            this.DetachPluginEvents(plugin);
                        }
                    }

                    log.Error($"Failed loading plugin '{pluginPackageDirectoryPath}' (Time: {pluginLoadingTimer.TotalMilliseconds} ms.)");

                    if (pluginName != null)
                    {
                        SentryErrorMonitoring.AddBreadcrumbWarning("PluginLoadFailure", "Plugin Load Failure",
                            "Directory", pluginName
                        );
                    }
                }
            }

            return false;
        }

        private void ExtractLocalizableStrings(Plugin plugin, string pluginPackageDirectoryPath)
        {
            // Nothing is written unless the localization manager allows creating localization
            // files.
            if (this.evteFen.LocalizationManager.CanCreateLocalizationFiles())
            {
                var pluginResourceDirectory = XliffFileWriter.CreateXliffDirectoryPath(pluginPackageDirectoryPath);
                PluginLocalization.WriteStringsToLocalize(plugin, pluginResourceDirectory, this);
            }
        }
    }
}
