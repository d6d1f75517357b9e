/*
 * Routes device touch events to plugins and finds loaded plugins by name, by running process, and
 * by mode or sub-mode. It also collects the profile templates embedded in a plugin and starts the
 * plugin manager. Commands marked for auto-repeat on long press bypass the plugin: a shared
 * repeater is started and stopped under the action string's hash, and its callback runs the action
 * again. The generic and OS default plugins are looked up on first request and cached in fields.
 * Start must load the primary plugins from the binary directory before it loads any others, and it
 * stops if they fail to load.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    public partial class PluginManager
    {
        /// <summary>
        /// Only command actions with AutoRepeatOnLongPress are handled here. A press starts the
        /// repeater and a touch-up stops it, and both count as handled. Any other event for such an
        /// action, and every event for other actions, goes to the plugin, whose result is returned.
        /// </summary>
        public bool TryProcessTouchEvent(ActionString actionString, ActionEditorActionParameters actionParameters, DeviceTouchEvent deviceTouchEvent)
        {
            if (this.TryGetPlugin(actionString, out var plugin))
            {
                // Is this action auto-repeatable command?
                if (plugin.TryGetActionEditorAction(actionString.ActionName, out var action))
                {
                    if (action.IsCommand && ((PluginAction)action).AutoRepeatOnLongPress)
                    {
                        if (deviceTouchEvent.IsPress())
                        {
                            // Start and Stop are keyed by the same hash, so the release stops the
                            // repeat that its press started. The action string is passed as user
                            // data, and OnButtonPressRepeaterEvent reads it back.
                            this.devicePressEventRepeater.Start(deviceTouchEvent.TimeStamp, actionString.GetKnuthHash(), actionString);
                            return true;
                        }
                        else if (deviceTouchEvent.IsTouchUp())
                        {
                            this.devicePressEventRepeater.Stop(actionString.GetKnuthHash());
                            return true;
                        }
                    }
                }

                return plugin.TryProcessTouchEvent(actionString.ActionName, actionParameters, deviceTouchEvent);
            }

            return false;
        }

        /// <summary>
        /// Only auto-repeat events whose user data is an ActionString run the action. Other
        /// repeater events, including the done notification, are ignored here.
        /// </summary>
        private void OnButtonPressRepeaterEvent(UInt64 id, Boolean isDone, Boolean isAutoRepeatEvent, Int32 eventCount, Object userData)
        {
            if (isAutoRepeatEvent && userData is ActionString actionString)
            {
                this.evteFen.ActionExecutor.ExecuteAction(actionString, false, -1);
            }
        }

        /// <summary>
        /// A null or empty name returns false before the dictionary is queried, because a null key
        /// would make the lookup throw.
        /// </summary>
        public Boolean PluginExists(String pluginName)
        {
            if (!String.IsNullOrEmpty(pluginName))
            {
                return this.plugins.ContainsKey(pluginName);
            }

            return false;
        }

        /// <summary>
        /// The lookup result is cached. If the plugin is missing, TryGetPlugin leaves the field
        /// null, so the error is logged and the lookup is tried again on every call until the
        /// plugin exists.
        /// </summary>
        public Plugin GetGenericPlugin()
        {
            if (this.genericPlugin == null)
            {
                if (!this.TryGetPlugin(CommonStrings.GenericPluginName, out this.genericPlugin))
                {
                    Tracer.Error("No generic plugin has been loaded!");
                }
            }

            return this.genericPlugin;
        }

        /// <summary>
        /// Works like GetGenericPlugin, but uses the OS-specific default plugin name.
        /// </summary>
        public Plugin GetDefaultPlugin()
        {
            if (this.defaultPlugin == null)
            {
                if (!this.TryGetPlugin(ServiceStrings.GetDefaultPluginName(), out this.defaultPlugin))
                {
                    Tracer.Error("No default, OS-specific plugin has been loaded!");
                }
            }
            return this.defaultPlugin;
        }

        /// <summary>
        /// Returns null and logs a warning when no plugin has that name.
        /// </summary>
        public Plugin GetPlugin(String pluginName)
        {
            if (!this.TryGetPlugin(pluginName, out var plugin))
            {
                Tracer.Warning("Plugin '" + pluginName + "' does not exist!");
            }

            return plugin;
        }

        /// <summary>
        /// All or nothing: the first missing name makes the method return null, not a partial list,
        /// and only that name is logged. An empty sequence gives an empty list.
        /// </summary>
        public List<Plugin> GetPlugins(IEnumerable<String> pluginNames)
        {
            var plugins = new List<Plugin>();

            foreach (var pluginName in pluginNames)
            {
                var plugin = this.GetPlugin(pluginName);
                if (plugin == null)
                {
                    return null;
                }

                plugins.Add(plugin);
            }

            return plugins;
        }

        /// <summary>
        /// A null value stored under a name counts as missing. On false the out value is always
        /// null.
        /// </summary>
        public Boolean TryGetPlugin(String pluginName, out Plugin plugin)
        {
            if (!String.IsNullOrEmpty(pluginName) && this.plugins.TryGetValue(pluginName, out plugin) && plugin != null)
            {
                return true;
            }

            plugin = null;
            return false;
        }

        public Boolean TryGetPlugin(ActionString actionString, out Plugin plugin) => this.TryGetPlugin(actionString.PluginName, out plugin);

        /// <summary>
        /// Contexts are checked in order and the first match wins. The package metadata match is
        /// tried first, and the client application's proxy check is the fallback.
        /// </summary>
        public Boolean TryGetPluginByProcessName(String processName, String processFilePath, out Plugin plugin)
        {
            foreach (var pluginContext in this.PluginContexts)
            {
                if (!pluginContext.LibraryPackageMetadata.MatchesApplication(processName, processFilePath))
                {
                    if (!pluginContext.Plugin.ClientApplication.IsProcessNameSupportedProxy(processName, processFilePath))
                    {
                        continue;
                    }
                }

                plugin = pluginContext.Plugin;
                return true;
            }

            plugin = null;
            return false;
        }

        public PluginMode GetPluginMode(String pluginName, String pluginModeId)
        {
            var plugin = this.GetPlugin(pluginName);
            return plugin?.GetMode(pluginModeId);
        }

        public PluginMode GetPluginSubMode(String pluginName, String pluginModeId, String pluginSubModeId)
        {
            var pluginMode = this.GetPluginMode(pluginName, pluginModeId);
            return pluginMode?.GetSubMode(pluginSubModeId);
        }

        /// <summary>
        /// A mode without sub-modes is returned as it is and the sub-mode id is ignored.
        /// GetPluginSubMode, by contrast, always asks for the sub-mode.
        /// </summary>
        public PluginMode GetPluginMode(String pluginName, String pluginModeId, String pluginSubModeId)
        {
            var pluginMode = this.GetPluginMode(pluginName, pluginModeId);
            if (pluginMode == null)
            {
                return null;
            }

            return !pluginMode.HasSubModes ? pluginMode : pluginMode.GetSubMode(pluginSubModeId);
        }

        /// <summary>
        /// The mode comes from the three-argument overload, so a mode without sub-modes is used
        /// directly.
        /// </summary>
        public PluginAction[] GetAvailableActionsForControl(String pluginName, String pluginModeName, String pluginSubModeName, DeviceControl deviceControl, DeviceType deviceType)
        {
            var plugin = this.GetPlugin(pluginName);
            var pluginMode = this.GetPluginMode(pluginName, pluginModeName, pluginSubModeName);
            return plugin.GetAvailableActionsForControl(pluginMode, deviceControl.ControlType, deviceControl, deviceType, true, false);
        }

        /// <summary>
        /// Only embedded templates for this device type and platform are returned. For device type
        /// number 2 on Windows, "Win/DeviceType2/Foo.lp5profiletemplate" is kept as "Foo",
        /// "Mac/DeviceType2/Foo.lp5profiletemplate" is skipped, and
        /// "DeviceType2/Foo.lp5profiletemplate" with no platform folder is kept on both platforms.
        /// </summary>
        public ApplicationProfileInfo[] GetProfileTemplates(String pluginName, DeviceType deviceType)
        {
            var profileTemplates = new List<ApplicationProfileInfo>();
            var deviceTypeFolder = "DeviceType" + deviceType.GetDeviceTypeNumber();
            var assetFolder = Helpers.IsWindows() ? "Win" : "Mac";

            var plugin = this.GetPlugin(pluginName);
            // An unknown plugin gives an empty array, not null.
            if (plugin == null)
            {
                return profileTemplates.ToArray();
            }

            var profileTemplateFilePaths = plugin.Assembly.FindFiles(@"((?<AssetFolder>Win|Mac)/)?"
                + "(?<DeviceTypeFolder>DeviceType[0-9]{1,3})/(?<ProfileName>.+)\\.lp5profiletemplate");
            if (profileTemplateFilePaths != null)
            {
                foreach (var profileTemplateFilePath in profileTemplateFilePaths)
                {
                    var match = Regex.Match(profileTemplateFilePath, @"((?<AssetFolder>Win|Mac)/)?(?<DeviceTypeFolder>DeviceType[0-9]{1,3})/(?<ProfileName>.+)\.lp5profiletemplate");
                    // Groups.Count includes group 0 and the unnamed optional prefix group as well
                    // as the three named groups.
                    if (!match.Success || match.Groups.Count != 5)
                    {
                        continue;
                    }

                    var profileNameExtracted = match.Groups["ProfileName"].Value;
                    var deviceTypeFolderExtracted = match.Groups["DeviceTypeFolder"].Value;
                    var assetFolderExtracted = match.Groups["AssetFolder"].Value;
                    // Names are compared ignoring case, and the first template added under a name
                    // wins. The order of FindFiles therefore decides whether a platform-specific
                    // template or a shared one is used.
                    if (profileTemplates.Any(profileTemplate => profileTemplate.Name.Equals(profileNameExtracted, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    if (!deviceTypeFolder.EqualsNoCase(deviceTypeFolderExtracted))
                    {
                        continue;
                    }

                    if (!String.IsNullOrEmpty(assetFolderExtracted) && !assetFolderExtracted.EqualsNoCase(assetFolder))
                    {
                        continue;
                    }

                    // Each template is loaded only to build its info object and is disposed right
                    // after. The info keeps the name taken from the file path, not the template's
                    // own name.
                    using (var applicationProfileTemplate = ApplicationProfile.LoadFromNativePluginEmbeddedResource(plugin, deviceType, profileTemplateFilePath))
                    {
                        var profileTemplateInfo = new ApplicationProfileInfo(applicationProfileTemplate);
                        profileTemplateInfo.Name = profileNameExtracted;
                        profileTemplates.Add(profileTemplateInfo);
                    }
                }
            }

            return profileTemplates.ToArray();
        }

        /// <summary>
        /// Packages are installed before loading so that newly installed plugins get loaded. A
        /// primary load failure returns false before secondary plugins, notices or event handlers
        /// are set up. Disabled plugins are reported as one message-center notice under a fixed id.
        /// </summary>
        public Boolean Start()
        {
            Tracer.Trace("Starting PluginManager");
            PluginLogFile.Clear();
            this.PluginInstaller.Start();

            // Install any available new library packages.
            this.InstallLibraryPackages();

            // Load all plugins.
            if (!this.LoadPrimaryPlugins())
            {
                Tracer.Fatal("Loading Zalbevan default plugins failed, Zalbevan SW fails to start!");
                return false;
            }

            this.LoadSecondaryPlugins();

            Tracer.Trace($"{this.plugins.Count} plugin(s) loaded");
            Tracer.Trace($"Loaded {this.plugins.Count} PluginDll plugin(s):");
            foreach (var plugin in this.Plugins)
            {
                Tracer.Trace($"  - '{plugin.Name}', version {plugin.Info.Version}, {plugin.Info.DisplayName}, '{plugin.AssemblyFilePath}'");
            }

            Tracer.Trace($"There are {this.disabledPlugins.Count} disabled plugin(s):");
            foreach (var disabledPlugin in this.disabledPlugins)
            {
                Tracer.Trace("  - " + disabledPlugin.Name);
            }

            if (this.disabledPlugins.Count > 0)
            {
                var messageId = "DisabledPlugins";
                var messageBody = LocalizationManager.Instance.GetString("PluginMessage") + ": "
                    + String.Join("\u2028", this.disabledPlugins.Select(p => p.Name));
                this.evteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Notice, messageBody, messageId);
            }

            // Register localization manager events.
            this.evteFen.LocalizationManager.LanguageChanged += this.OnLanguageChanged;

            this.StartPluginColors();
            this.UpdatePluginsContext();
            // The handler is attached before Start, so an install event raised while the host
            // manager starts is not missed.
            this.remoteHostManager.RemotePluginHostInstalled += this.OnRemotePluginHostInstalled;
            this.remoteHostManager.Start();

            Tracer.Trace("PluginManager started.");
            return true;
        }

        /// <summary>
        /// The struct is passed by ref, so LoadPluginFile can advance pluginIndex across both
        /// calls. pluginName holds the PluginsDefault folder path before the first call.
        /// </summary>
        private Boolean LoadPrimaryPlugins()
        {
            var lookupState = default(PluginNameLookupState);
            lookupState.manager = this;
            Tracer.Trace(@"Loading plugins...");
            lookupState.pluginName = Path.Combine(Helpers.GetZalbevanBinaryDirectory(), "PluginsDefault");
            // A missing folder is not thrown. It is logged and reported to Sentry, and the method
            // returns false, which makes Start fail.
            if (Directory.Exists(lookupState.pluginName) == false)
            {
                var msg = $"Folder '{lookupState.pluginName}' not found";
                var exception = new InvalidOperationException(msg);
                Tracer.Error("Failed in LoadPrimaryPlugins(). ZalbevanLive.exe directory may be damaged.", exception);
                SentryErrorMonitoring.CaptureException(exception, LpsErrorLevel.Error);
                return false;
            }
            // Load default plugins from binary directory.
            lookupState.pluginIndex = 0;
            this.LoadPluginFile(ServiceStrings.GenericPluginName, ref lookupState);
            this.LoadPluginFile(ServiceStrings.GetDefaultPluginName(), ref lookupState);
            Tracer.Trace($"Loaded {lookupState.pluginIndex} default plugin(s)");

            // The results of LoadPluginFile are not used. Success means that both the generic and
            // the OS default plugin are now registered.
            return (this.TryGetPlugin(ServiceStrings.GenericPluginName, out Plugin testplugin1)) && (this.TryGetPlugin(ServiceStrings.GetDefaultPluginName(), out Plugin testplugin2));
        }

        /// <summary>
        /// A missing Plugins folder in the data directory is not an error. Zipped .lplug4 packages
        /// are loaded first, then each direct subfolder. Deeper folders are not searched, and only
        /// successful loads are counted.
        /// </summary>
        private void LoadSecondaryPlugins()
        {
            Tracer.Trace("Load secondary plugin.");
            // Load our plugins directory - this is where plugin developers can place
            // their plugins.
            var pluginPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), $"Plugins");
            var pluginDirectoryInfo = new DirectoryInfo(pluginPath);
            if (!pluginDirectoryInfo.Exists)
            {
                Tracer.Trace($"Plugin directory '{pluginDirectoryInfo}' not found");
                return;
            }

            var pluginsLoaded = 0;
            Tracer.Trace($"Loading plugins in '{pluginDirectoryInfo.FullName}'");

            // load zipped developer plugins
            foreach (var zip in pluginDirectoryInfo.EnumerateFiles("*.lplug4"))
                if (this.LoadDeveloperPlugin(zip.FullName))
                    pluginsLoaded++;

            Tracer.Trace($"Loaded {pluginsLoaded} developer plugin(s)");

            // first iterate direct subfolders...
            pluginsLoaded = 0;
            Tracer.Trace($"Loading plugins in '{pluginDirectoryInfo.FullName}'");
            foreach (var pluginDirectory in pluginDirectoryInfo.EnumerateDirectories())
            {
                // Only the top level of the Plugins folder is enumerated. A plugin nested deeper
                // must be found, if at all, by TryLoadPlugin itself.
                if (this.TryLoadPlugin(pluginDirectory.FullName, true, out _))
                {
                    pluginsLoaded++;
                }
            }

            Tracer.Trace($"Loaded {pluginsLoaded} plugin(s)");
        }
    }
}
