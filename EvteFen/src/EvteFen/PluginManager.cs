/*
 * Resolves action names to plugins and their actions, and answers queries about them: whether an
 * action exists, its parameters, images, display names and icon templates. It also forwards
 * commands and adjustments to a plugin's wrapper. Most public methods parse text into an
 * ActionString, check IsValid, look up the plugin by its PluginName through TryGetPlugin, then try
 * several sources in a fixed order and return the first hit. Display names are resolved in two
 * stages: first an unlocalized original name, then the plugin localizes it. The icon-text methods
 * use that split to store the original name on an icon, so the icon can be localized again when
 * the language changes.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using EvteFen = global::Zalbevan.EvteFen;

    #region Plugin Manager
    public partial class PluginManager
    {
        private readonly INativeApi nativeApi;
        private readonly EvteFen evteFen;
        private readonly DictionaryNoCase<Plugin> pluginsByName = new DictionaryNoCase<Plugin>();
        private readonly DevicePressEventRepeater devicePressEventRepeater;
        private readonly PluginInstaller pluginInstaller;
        private EventHandler<PluginLoadedEventArgs> pluginLoaded;
        private EventHandler<PluginUnloadedEventArgs> pluginUnloadedHandler;
        private EventHandler<PluginModeChangedEventArgs> pluginModeChangedHandler;
        private readonly StringDictionaryNoCase developerPluginLinks = new StringDictionaryNoCase();
        private readonly HiddenEventSubscriber hiddenEventSubscriber = new HiddenEventSubscriber();
        private EventHandler<PluginActionsChangedEventArgs> pluginActionsChangedHandler;
        private EventHandler<PluginActionImageChangedEventArgs> actionImageChangedHandler;
        private EventHandler<PluginAdjustmentValueChangedEventArgs> adjustmentValueChangedHandler;
        private EventHandler<PluginActionExecutedEventArgs> actionExecutedHandler;
        private EventHandler<PluginActionStateChangedEventArgs> actionStateChangedHandler;
        private EventHandler<PluginDynamicPageActionsChangedEventArgs> dynamicPageActionsChangedHandler;
        private EventHandler<PluginDynamicFolderActionNamesChangedEventArgs> dynamicFolderActionNamesChangedHandler;
        private EventHandler<PluginStatusChangedEventArgs> pluginStatusChangedHandler;
        private EventHandler<PluginPreferenceChangedEventArgs> pluginPreferenceChangedHandler;
        private EventHandler<PluginActionEditorListboxItemsChangedEventArgs> actionEditorListboxItemsChangedHandler;
        private EventHandler<PluginActionEditorControlsInvalidatedEventArgs> actionEditorControlsInvalidated;
        private EventHandler<PluginActionEditorControlValueChangedEventArgs> actionEditorControlValueChangedHandler;
        private EventHandler<PluginActionEditorControlPropertyValueChangedEventArgs> actionEditorControlPropertyValueChangedHandler;
        private Plugin genericPlugin;
        private Plugin defaultPlugin;
        private String pluginColorsFilePath;
        private readonly ConcurrentDictionaryNoCase<UInt32> pluginForegroundColors = new ConcurrentDictionaryNoCase<UInt32>();
        private readonly ConcurrentDictionaryNoCase<UInt32> pluginTextColors = new ConcurrentDictionaryNoCase<UInt32>();
        private readonly ConcurrentDictionaryNoCase<UInt32> pluginBackgroundColors = new ConcurrentDictionaryNoCase<UInt32>();
        private readonly ConcurrentDictionaryNoCase<UInt32> foregroundColors = new ConcurrentDictionaryNoCase<UInt32>();
        private readonly ConcurrentDictionaryNoCase<UInt32> textColors = new ConcurrentDictionaryNoCase<UInt32>();
        private readonly ConcurrentDictionaryNoCase<UInt32> backgroundColors = new ConcurrentDictionaryNoCase<UInt32>();
        private readonly DictionaryNoCase<PluginContext> pluginContexts = new DictionaryNoCase<PluginContext>();
        private PluginApprovalState approvalState;
        private readonly Boolean isPluginProtectionEnabled;
        private EventHandler<DeveloperModeChangedEventArgs> developerModeChangedHandler;
        private readonly DictionaryNoCase<ActionEditorSession> actionEditorSessions = new DictionaryNoCase<ActionEditorSession>();
        private ActionEditorEventRelay actionEditorRelay;
        private const String WheelToolTypeName = "Zalbevan.Devices.Zalbevan2Devices.WheelTool";
        private readonly DictionaryNoCase<PluginWrapper> pluginWrappers = new DictionaryNoCase<PluginWrapper>();

        /// <summary>
        /// Stores the unlocalized display name on the icon only when the icon's current text
        /// exactly equals the plugin's localized display name, that is, when the caption has not
        /// been edited. Every condition in the chain must hold, and it short-circuits, so a missing
        /// plugin or a missing text item stops it early. Both name lookups use the default image
        /// size.
        /// </summary>
        public Boolean SetActionIconOriginalText(String actionName, ActionIcon actionIcon)
        {
            var actionString = new ActionString(actionName);
            if (actionString?.IsValid == true &&
                actionIcon?.TryGetTextItem(out var actionIconTextItem) == true &&
                this.TryGetPlugin(actionString.PluginName, out var plugin) &&
                this.TryGetPluginActionDisplayName(plugin, actionString, default(PluginImageSize), out var displayName) &&
                actionIconTextItem.Text.EqualsExactly(displayName) &&
                this.TryGetPluginActionOriginalDisplayName(actionName, default(PluginImageSize), out var originalDisplayName))
            {
                // UpdateActionIconWithOriginalTextIfNeeded later reads this value back to localize
                // the icon again.
                actionIcon.SetOriginalText(originalDisplayName);
                return true;
            }

            // In every other case any earlier original text is cleared. A caption that no longer
            // matches the default name is then never replaced by a localized name. The
            // null-conditional call also lets a null icon through.
            actionIcon?.SetOriginalText(null);
            return false;
        }


        /// <summary>
        /// Derives a state-specific action name from each dictionary key and records original text
        /// for that state's icon. Each per-icon result is discarded, so the method always returns
        /// true. A null dictionary throws when the loop starts.
        /// </summary>
        public Boolean SetMultiStateActionIconsOriginalText(String actionName, Dictionary<String, ActionIcon> actionIcons)
        {
            foreach (var kvp in actionIcons)
            {
                var stateName = ActionString.SetStateName(actionName, kvp.Key);
                this.SetActionIconOriginalText(stateName, kvp.Value);
            }
            return true;
        }


        /// <summary>
        /// Localizes an icon again from the original text that SetActionIconOriginalText stored. If
        /// a translation exists, it is used. If there is none but the plugin's current language is
        /// the default language, the original text is put back. Otherwise the method returns false
        /// and leaves the text unchanged, and it does the same when the icon has no text, no stored
        /// original, or no plugin is found.
        /// </summary>
        public Boolean UpdateActionIconWithOriginalTextIfNeeded(String pluginName, ActionIcon actionIconTemplate)
        {
            if (actionIconTemplate.HasText() &&
                actionIconTemplate.TryGetOriginalText(out var originalText) &&
                this.TryGetPlugin(pluginName, out var plugin))
            {
                if (plugin.Localization.TryLocalizeDisplayName(originalText, out var localizedText))
                {
                    actionIconTemplate.SetText(localizedText);
                    return true;
                }
                if (plugin.Localization.CurrentLanguage.EqualsNoCase(LocalizationEngine.DefaultLanguage))
                {
                    actionIconTemplate.SetText(originalText);
                    return true;
                }
            }
            return false;
        }

        public Boolean TryGetPluginAndAction(ActionString actionString, out Plugin plugin, out PluginAction pluginAction)
        {
            // Assigned first because the && short-circuits: when the plugin is not found,
            // TryGetAction never runs to set the out parameter.
            pluginAction = null;
            return this.TryGetPlugin(actionString.PluginName, out plugin) && plugin.TryGetAction(actionString.ActionName, out pluginAction);
        }

        public Boolean TryRunCommand(ActionString actionString, ActionEditorActionParameters actionParameters)
        {
            // Returns false both when no wrapper matches the action and when the wrapper declines
            // the command.
            return this.TryGetPluginWrapper(actionString, out var p) && p.TryRunCommand(actionString, actionParameters);
        }

        public Boolean TryApplyAdjustment(ActionString actionString, ActionEditorActionParameters actionParameters, Int32 diff)
        {
            // The diff value goes to the wrapper unchanged; this method does not interpret it.
            return this.TryGetPluginWrapper(actionString, out var p) && p.TryApplyAdjustment(actionString, actionParameters, diff);
        }

        /// <summary>
        /// Collects action strings for every non-profile action of the plugin. An action with
        /// parameters expands into one entry per parameter, and an action without parameters gives
        /// one entry with a null parameter. AddActionString appends to the files list, which is
        /// carried in the context passed by ref.
        /// </summary>
        public List<String> GetPluginActionNames(String pluginName)
        {
            var actionNameContext = new ActionNameContext { directory = pluginName, files = new List<String>() };
            // Returns an empty list rather than null when the plugin is missing, so callers can
            // iterate the result without a check.
            if (!this.TryGetPlugin(pluginName, out var plugin))
            {
                Tracer.Error($"Plugin {pluginName} could not be found. This may occur when calling PluginManager from the constructor of the plugin. The method should be used instead inside a method, a function, or an event");
                return actionNameContext.files;
            }
            var actions = plugin.GetActions();

            foreach (var action in actions)
            {
                var actionHolder = new PluginActionHolder { action = action };
                if (!action.IsProfileAction)
                {
                    if (action.HasParameter)
                    {
                        // A reset action takes its parameter list from the adjustment it resets,
                        // so it is looked up under the adjustment's name and not under its own.
                        var actionNameWithoutParameter = action.IsResetAction() ? action.GetAdjustmentNameOfResetCommand() : action.Name;
                        var parameters = this.evteFen.PluginManager.GetActionParameters(plugin, actionNameWithoutParameter, DeviceType.All);
                        // An action marked as having parameters but returning none is logged and
                        // skipped, not listed without a parameter.
                        if (parameters == null)
                        {
                            Tracer.Warning($"Action {actionNameWithoutParameter} with parameters sent to plugin {pluginName} does not have parameters");
                            continue;
                        }
                        foreach (var parameter in parameters)
                        {
                            this.AddActionString(parameter.Name, ref actionNameContext, ref actionHolder);
                        }
                    }
                    else
                    {
                        this.AddActionString(null, ref actionNameContext, ref actionHolder);
                    }
                }
            }

            return actionNameContext.files;
        }

        public Boolean PluginActionExists(String pluginName, String actionName)
        {
            return this.TryGetPlugin(pluginName, out var p) && p.HasAction(actionName);
        }

        /// <summary>
        /// Does not check IsValid itself; the result depends on how TryGetPlugin and HasAction
        /// treat the parsed parts.
        /// </summary>
        public Boolean PluginActionExists(ActionString actionString)
        {
            return this.PluginActionExists(actionString.PluginName, actionString.ActionName);
        }

        public Boolean PluginActionExists(String actionString)
        {
            return this.PluginActionExists(new ActionString(actionString));
        }

        ///<summary>
        /// Get the plugin action with the given name
        ///</summary>
        public Boolean TryGetPluginAction(String pluginName, String actionName, out PluginAction pluginAction)
        {
            pluginAction = null;
            return this.TryGetPlugin(pluginName, out var p) && p.TryGetAction(actionName, out pluginAction);
        }

        ///<summary>
        /// Return the plugin action with the given name, if found, otherwise null
        ///</summary>
        public PluginAction GetPluginAction(String pluginName, String actionName)
        {
            return this.TryGetPluginAction(pluginName, actionName, out var pluginAction) ? pluginAction : null;
        }

        public Boolean TryGetPluginAction(ActionString actionString, out PluginAction pluginAction)
        {
            pluginAction = null;
            // Checks validity before lookup, so a malformed string returns false without querying
            // any plugin.
            return actionString.IsValid && this.TryGetPluginAction(actionString.PluginName, actionString.ActionName, out pluginAction);
        }

        public PluginAction GetPluginAction(ActionString actionString)
        {
            return this.TryGetPluginAction(actionString, out var pluginAction) ? pluginAction : null;
        }

        public Boolean TryGetPluginAction(String actionName, out PluginAction pluginAction)
        {
            return this.TryGetPluginAction(new ActionString(actionName), out pluginAction);
        }

        ///<summary>
        /// Return the plugin action with the given action string, if found, otherwise null
        ///</summary>
        public PluginAction GetPluginAction(String actionName)
        {
            return this.GetPluginAction(new ActionString(actionName));
        }

        /// <summary>
        /// Parses the name, converts it to its reset form with ToResetAction, and looks that action
        /// up. Returns null if the name is invalid or the reset action does not exist.
        /// </summary>
        public PluginAction GetPluginResetAction(String actionName)
        {
            var actionString = new ActionString(actionName);
            if (!actionString.IsValid)
            {
                return null;
            }
            var resetActionString = actionString.ToResetAction();
            return this.GetPluginAction(resetActionString);
        }

        /// <summary>
        /// The open-folder command name, matched case-insensitively, has no static parameters. Its
        /// parameters are built here from the plugin's dynamic folders, one for each folder whose
        /// device flags overlap the requested device type. Any other name goes to the plugin's own
        /// parameter table.
        /// </summary>
        public PluginActionParameter[] GetActionParameters(Plugin plugin, String actionName, DeviceType deviceType = DeviceType.All)
        {
            if(actionName.EqualsNoCase("$OpenFolderCommand$"))
            {
                var folders = this.GetDynamicFolders(plugin.Name);
                // Null means the plugin has no dynamic folders at all. When folders exist but none
                // match the device type, the result is an empty array.
                if (folders == null)
                {
                    return null;
                }
                var list = new List<PluginActionParameter>();
                foreach (var kvp in folders.GetFolders())
                {
                    // Bitmask test: a folder with flags 0b0101 asked for type 0b0100 gives 0b0100,
                    // which is nonzero, so it is included. Asked for 0b0010 it gives 0, so it is
                    // skipped.
                    if (((UInt32)kvp.Value.SupportedDevices & (UInt32)deviceType) != 0)
                    {
                        // The folder key becomes the parameter name. The super-group comes from
                        // the plugin name, so every folder parameter of one plugin shares it.
                        var parameter = new PluginActionParameter(kvp.Key,
                                                                  kvp.Value.DisplayName,
                                                                  kvp.Value.Description,
                                                                  kvp.Value.GroupName,
                                                                  SuperGroups.GetSuperGroupName(plugin.Name, null),
                                                                  true,
                                                                  kvp.Value.SupportedDevices,
                                                                  kvp.Value.SupportedOs);
                        parameter.SetSupportedModes(kvp.Value.SupportedModes);
                        list.Add(parameter);
                    }
                }
                return list.ToArray();
            }
            return plugin.GetActionParameters(actionName, deviceType);
        }

        public Boolean TryGetPluginActionImage(String actionName, PluginImageSize imageSize, out BitmapImage bitmap)
        {
            var actionString = new ActionString(actionName);
            if (actionString.IsValid)
            {
                return this.TryGetPluginActionImage(actionString, imageSize, out bitmap);
            }
            bitmap = null;
            return false;
        }

        /// <summary>
        /// Tries image sources in priority order and returns the first hit: the plugin's
        /// library-image proxy, the plugin's image proxy, the wrapper's dynamic-folder library
        /// image, the dynamic-folder image, and finally the package's action icon.
        /// </summary>
        public Boolean TryGetPluginActionImage(ActionString actionString, PluginImageSize imageSize, out BitmapImage bitmap)
        {
            bitmap = null;
            if (!this.TryGetPlugin(actionString.PluginName, out var plugin))
            {
                return false;
            }
            try
            {
                // The library image is resolved for the plugin's current language, so localized
                // library images win over every other source.
                if (plugin.TryGetActionLibraryImageProxy(actionString, out var libraryImageName, out var libraryImageFolderPath) &&
                    PluginImages.Instance.TryGetImage(libraryImageName, libraryImageFolderPath, imageSize, plugin.Localization.CurrentLanguage, out bitmap))
                {
                    return true;
                }
                if (plugin.TryGetActionImageProxy(actionString, imageSize, out bitmap))
                {
                    return true;
                }
                if (this.TryGetPluginWrapper(actionString.PluginName, out var pluginWrapper))
                {
                    if (pluginWrapper.DynamicFolders.TryGetActionLibraryImage(actionString, out var libraryImage) &&
                        PluginImages.Instance.TryGetImage(libraryImage, imageSize, out bitmap))
                    {
                        return true;
                    }
                    if (pluginWrapper.DynamicFolders.TryGetActionImage(actionString, imageSize, out bitmap))
                    {
                        return true;
                    }
                }
                if (plugin.PluginPackage.TryGetActionIcon(actionString, out bitmap))
                {
                    return true;
                }

                return false;
            }
            finally
            {
                // Runs on every exit path. Whichever source produced the bitmap, its image info is
                // refreshed before the caller sees it, and this also happens if an exception is
                // thrown after the bitmap was set.
                bitmap?.UpdateImageInfo();
            }
        }

        public BitmapImage GetPluginActionImage(String templateActionName, ActionEditorActionParameters actionParameters, String stateName, PluginImageSize imageSize)
        {
            return this.TryGetPluginActionImage(templateActionName, actionParameters, stateName, imageSize, out var bitmap) ? bitmap : null;
        }

        /// <summary>
        /// Image lookup for action-editor actions. With a state name, only the command's
        /// state-specific image is tried. Without one, command images are tried, then adjustment
        /// command images, then adjustment images. Both paths fall back to the general lookup.
        /// </summary>
        public Boolean TryGetPluginActionImage(String templateActionName, ActionEditorActionParameters actionParameters, String stateName, PluginImageSize imageSize, out BitmapImage bitmap)
        {
            bitmap = null;
            try
            {
                var actionString = new ActionString(templateActionName);
                if (!actionString.IsValid)
                {
                    return false;
                }
                if (this.TryGetPlugin(actionString.PluginName, out var plugin))
                {
                    if (!String.IsNullOrEmpty(stateName))
                    {
                        if (plugin.ActionEditorCommands.TryGetCommandImage(actionString.ActionName, actionParameters, stateName, imageSize, out bitmap))
                        {
                            return true;
                        }
                    }
                    else if (plugin.ActionEditorCommands.TryGetCommandImage(actionString.ActionName, actionParameters, imageSize, out bitmap) ||
                             plugin.ActionEditorAdjustments.TryGetCommandImage(actionString.ActionName, actionParameters, imageSize, out bitmap) ||
                             plugin.ActionEditorAdjustments.TryGetAdjustmentImage(actionString.ActionName, actionParameters, imageSize, out bitmap))
                    {
                        return true;
                    }
                }
                // Also reached when the plugin is not found. In that case this lookup fails too,
                // because it calls TryGetPlugin with the same name.
                if (this.TryGetPluginActionImage(actionString, imageSize, out bitmap))
                {
                    return true;
                }
                return false;
            }
            finally
            {
                bitmap?.UpdateImageInfo();
            }
        }

        /// <summary>
        /// Succeeds only for a non-empty name. An invalid action string or an unknown plugin yields
        /// null and false.
        /// </summary>
        public Boolean TryGetPluginActionOriginalDisplayName(String actionName, PluginImageSize imageSize, out String originalDisplayName)
        {
            var actionString = new ActionString(actionName);
            originalDisplayName = actionString.IsValid && this.TryGetPlugin(actionString.PluginName, out var plugin) ?
                                  this.GetPluginActionOriginalDisplayName(plugin, actionString, imageSize) :
                                  null;
            return !String.IsNullOrEmpty(originalDisplayName);
        }

        public String GetPluginActionDisplayName(String actionName, PluginImageSize imageSize)
        {
            var actionString = new ActionString(actionName);
            if (!actionString.IsValid)
            {
                return null;
            }
            if (!this.TryGetPlugin(actionString.PluginName, out var plugin))
            {
                return null;
            }
            return this.TryGetPluginActionDisplayName(plugin, actionString, imageSize, out var displayName) ? displayName : null;
        }

        /// <summary>
        /// Resolves the original name, then localizes it through the plugin. A null from either
        /// stage makes it return false.
        /// </summary>
        private Boolean TryGetPluginActionDisplayName(Plugin plugin, ActionString actionString, PluginImageSize imageSize, out String displayName)
        {
            if ((displayName = this.GetPluginActionOriginalDisplayName(plugin, actionString, imageSize)) == null)
            {
                return false;
            }
            if ((displayName = plugin.LocalizeString(displayName)) == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sources in order: the wrapper's dynamic-folder names, the plugin's display-name proxy,
        /// the plugin's own display name, and finally the action's parameter or action definition.
        /// An empty string from the plugin's own lookup counts as a miss and moves on to the next
        /// source.
        /// </summary>
        private String GetPluginActionOriginalDisplayName(Plugin plugin, ActionString actionString, PluginImageSize imageSize)
        {
            if (this.TryGetPluginWrapper(actionString.PluginName, out var pluginWrapper) &&
                pluginWrapper.DynamicFolders.TryGetActionDisplayName(actionString, imageSize, out var displayName))
            {
                return displayName;
            }
            // The plugin may be null here, and then only the dynamic-folder source is consulted.
            if (plugin != null)
            {
                if (plugin.TryGetActionDisplayNameProxy(actionString, imageSize, out displayName))
                {
                    return displayName;
                }
                displayName = plugin.GetActionDisplayName(actionString, imageSize);
                if (!String.IsNullOrEmpty(displayName))
                {
                    return displayName;
                }
            }
            if (plugin != null && plugin.TryGetAction(actionString.ActionName, out var action))
            {
                var actionParameter = action.HasParameter ? plugin.GetActionParameter(actionString.ActionName, actionString.ActionParameter) : null;
                // An action that takes a parameter but was named without one falls back to the
                // parameter registered under the empty string.
                if (action.HasParameter && actionParameter == null && actionString.ActionParameter == null)
                {
                    actionParameter = plugin.GetActionParameter(actionString.ActionName, String.Empty);
                }
                // A parameter's display name takes precedence over the action's own name; the
                // action's name is used only when there is no parameter or its name is null.
                displayName = actionParameter?.DisplayName ?? action.DisplayName;
                if (!String.IsNullOrEmpty(displayName))
                {
                    return displayName;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Display name for action-editor actions. It tries commands, then adjustment commands,
        /// then adjustments, and localizes the first hit. Returns null for an invalid string, an
        /// unknown plugin, or no match.
        /// </summary>
        public String GetPluginActionDisplayName(ActionString actionString, ActionEditorActionParameters actionParameters, PluginImageSize imageSize)
        {
            if (!actionString.IsValid)
            {
                return null;
            }
            if (this.TryGetPlugin(actionString.PluginName, out var plugin))
            {
                var displayName = String.Empty;
                if (plugin.ActionEditorCommands.TryGetCommandDisplayName(actionString.ActionName, actionParameters, out displayName) ||
                    plugin.ActionEditorAdjustments.TryGetCommandDisplayName(actionString.ActionName, actionParameters, out displayName) ||
                    plugin.ActionEditorAdjustments.TryGetAdjustmentDisplayName(actionString.ActionName, actionParameters, out displayName))
                {
                    return plugin.LocalizeString(displayName);
                }
            }
            return null;
        }

        /// <summary>
        /// Finds an icon template only when the action string is valid, the plugin exists and its
        /// package has a template directory.
        /// </summary>
        public Boolean TryGetPluginActionIconTemplate(ActionString actionString, out ActionIcon actionIconTemplate)
        {
            var templateSearch = new ActionIconTemplateSearch { manager = this, actionString = actionString };
            actionIconTemplate = null;
            if (!ActionStringExtensions.IsValid(templateSearch.actionString) ||
                !this.TryGetPlugin(templateSearch.actionString.PluginName, out templateSearch.plugin) ||
                String.IsNullOrEmpty(templateSearch.plugin.PluginPackage.ActionIconTemplatesDirectoryPath))
            {
                return false;
            }
            // Tries the most specific key first. For an action named Mute with parameter Mic and
            // state On, it tries the key combined from all three, then the one from Mute and Mic,
            // then Mute alone. The first template that loads wins, so a state-specific template
            // overrides a general one.
            if (this.TryLoadActionIcon(CombinedString.GetString(actionString.ActionName, actionString.ActionParameter, actionString.ActionState), out actionIconTemplate, ref templateSearch) ||
                this.TryLoadActionIcon(CombinedString.GetString(actionString.ActionName, actionString.ActionParameter), out actionIconTemplate, ref templateSearch) ||
                this.TryLoadActionIcon(actionString.ActionName, out actionIconTemplate, ref templateSearch))
            {
                return true;
            }
            return false;
        }
    }

    #endregion
}
