/*
 * Resolves action names to plugins and actions, and builds display data for them: original and
 * localized display names, images, icon templates, and name lists expanded by parameter. Most
 * public methods parse a string into an ActionString, find the plugin with TryGetPlugin, then try
 * a fixed sequence of sources and return the first hit. Image lookups go through action-library
 * proxies, plugin image proxies, the wrapper's dynamic folders and the plugin package icons, and
 * call UpdateImageInfo on whatever bitmap they found. Display names come from dynamic folders
 * first, then plugin proxies, then parameter or action names, and are localized afterwards.
 * Running commands and applying adjustments are passed to the plugin wrapper.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    public partial class PluginManager
    {
        private readonly INativeApi nativeApi;
        /// <summary>
        /// Owning application object; GetPluginActionNames reaches the plugin manager's
        /// GetActionParameters through it.
        /// </summary>
        private readonly EvteFen evteFen;
        private readonly DevicePressEventRepeater devicePressEventRepeater;
        private readonly PluginInstaller pluginInstaller;
        private readonly RemotePluginMessageHandler remoteMessageHandler;
        private EventHandler<PluginLoadedEventArgs> pluginLoadedHandler;
        private EventHandler<PluginUnloadedEventArgs> pluginUnloadedHandler;
        private EventHandler<PluginModeChangedEventArgs> pluginModeChangedHandler;
        private EventHandler<PluginActionsChangedEventArgs> actionsChangedHandler;
        private EventHandler<PluginActionImageChangedEventArgs> actionImageChangedHandler;
        private EventHandler<PluginAdjustmentValueChangedEventArgs> adjustmentValueChangedHandler;
        private EventHandler<PluginActionExecutedEventArgs> actionExecutedHandler;
        private EventHandler<PluginActionStateChangedEventArgs> actionStateChangedHandler;
        private EventHandler<PluginDynamicPageActionsChangedEventArgs> dynamicPageActionsChangedHandler;
        private EventHandler<PluginDynamicFolderActionNamesChangedEventArgs> dynamicFolderActionNamesChangedHandler;
        private EventHandler<PluginStatusChangedEventArgs> pluginStatusChangedHandler;
        private EventHandler<PluginPreferenceChangedEventArgs> pluginPreferenceChangedHandler;
        private EventHandler<PluginActionEditorListboxItemsChangedEventArgs> listboxItemsChangedHandlers;
        private EventHandler<PluginActionEditorControlsInvalidatedEventArgs> controlsInvalidatedHandlers;
        private EventHandler<PluginActionEditorControlValueChangedEventArgs> controlValueChangedHandlers;
        private EventHandler<PluginActionEditorControlPropertyValueChangedEventArgs> controlPropertyValueChangedHandlers;
        private Plugin genericPlugin;
        private Plugin defaultPlugin;
        private string colorsFilePath;
        private ActionCache actionCache;
        private const string WheelToolDeviceName = "Zalbevan.Devices.Zalbevan2Devices.WheelTool";

        /// <summary>
        /// Stores the unlocalized display name on an icon, but only when the icon's current text is
        /// exactly the plugin's localized display name at Width90. If the user typed a different
        /// text, no original is kept. Later, UpdateActionIconWithOriginalTextIfNeeded can then
        /// leave that text alone instead of re-localizing it.
        /// </summary>
        public bool SetActionIconOriginalText(string actionName, ActionIcon actionIcon)
        {
            // The full name is parsed once here. IsValid gates the plugin lookup and the
            // display-name comparisons that follow.
            var shortActionName = new ActionString(actionName);
            if (shortActionName.IsValid && (actionIcon != null) && actionIcon.TryGetTextItem(out var textItem))
            {
                // With this check, the limitation is imposed where the original text is set only if
                // the text field contains a string that equals the plugin action's localized display name.
                if (TryGetPlugin(shortActionName.PluginName, out var plugin) &&
                    this.TryGetPluginActionDisplayName(plugin, shortActionName, PluginImageSize.Width90, out var actionDisplayName) &&
                    textItem.Text.EqualsExactly(actionDisplayName) &&
                    this.TryGetPluginActionOriginalDisplayName(actionName, PluginImageSize.Width90, out var actionOriginalDisplayName))
                {
                    // The original name comes from the same resolution chain as the localized
                    // name, just without the LocalizeString step.
                    actionIcon.SetOriginalText(actionOriginalDisplayName);
                    return true;
                }
            }
            // When a condition fails, the stored original is cleared so an earlier value does not
            // stay on an icon whose text no longer matches.
            actionIcon.SetOriginalText(null);
            return false;
        }

        /// <summary>
        /// Each dictionary key is a state name. It is folded into the action name, so every state
        /// icon is checked against its own state-specific display name. Individual results are
        /// ignored and the method returns true.
        /// </summary>
        public bool SetMultiStateActionIconsOriginalText(string actionName, Dictionary<string, ActionIcon> actionIcons)
        {
            foreach (var actionIcon in actionIcons)
            {
                var actionNameWithState = ActionString.SetStateName(actionName, actionIcon.Key);
                this.SetActionIconOriginalText(actionNameWithState, actionIcon.Value);
            }
            return true;
        }

        /// <summary>
        /// Re-localizes an icon's text from its stored original text. Returns false when the icon
        /// has no text, the plugin is unknown, or no original text is stored. It also returns false
        /// when there is no translation and the plugin's language is not the default, and in that
        /// case the text is left unchanged.
        /// </summary>
        public bool UpdateActionIconWithOriginalTextIfNeeded(string pluginName, ActionIcon actionIconTemplate)
        {
            if (actionIconTemplate.HasText())
            {
                if (TryGetPlugin(pluginName, out var plugin) &&
                    actionIconTemplate.TryGetOriginalText(out var originalText))
                {
                    // A translation in the plugin's current language wins. For example, an
                    // original "Mute" that has a translation entry is replaced by that
                    // translation.
                    if (plugin.Localization.TryLocalizeDisplayName(originalText, out var newText))
                    {
                        actionIconTemplate.SetText(newText);
                    }
                    else if (plugin.Localization.CurrentLanguage.EqualsNoCase(LocalizationEngine.DefaultLanguage))
                    {
                        // Without a translation, the default language can use the original text as
                        // is. This restores the text after a switch back from another language.
                        actionIconTemplate.SetText(originalText);
                    }
                    else
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        public bool TryGetPluginAndAction(ActionString actionString, out Plugin plugin, out PluginAction pluginAction)
        {
            // The out parameter must be assigned even when the plugin lookup fails and
            // TryGetAction is skipped by the && short-circuit.
            pluginAction = null;
            return TryGetPlugin(actionString.PluginName, out plugin) && plugin.TryGetAction(actionString.ActionName, out pluginAction);
        }

        public bool TryRunCommand(ActionString actionString, ActionEditorActionParameters actionParameters)
        {
            // Fails when no wrapper exists for the plugin named in the action string, or when the
            // wrapper itself refuses the command.
            return this.TryGetPluginWrapper(actionString, out var pluginWrapper) && pluginWrapper.TryRunCommand(actionString, actionParameters);
        }

        public bool TryApplyAdjustment(ActionString actionString, ActionEditorActionParameters actionParameters, Int32 diff)
        {
            // diff is passed through unchanged; its sign and scale are up to the wrapper's
            // adjustment handling.
            return this.TryGetPluginWrapper(actionString, out var pluginWrapper) && pluginWrapper.TryApplyAdjustment(actionString, actionParameters, diff);
        }

        /// <summary>
        /// Lists the names the plugin exposes. Profile actions are skipped. An action with
        /// parameters adds one entry per parameter, and an action without parameters adds a single
        /// entry with a null parameter name. An unknown plugin gives an empty list, never null.
        /// AppendActionName builds each name from the action entry and the shared list state, both
        /// passed by ref.
        /// </summary>
        public List<string> GetPluginActionNames(string pluginName)
        {
            // The struct carries the plugin name as text beside the growing list. Only the list is
            // returned.
            ActionNameList actionNames = default;
            actionNames.text = pluginName;
            actionNames.names = new List<string>();
            if (!this.TryGetPlugin(pluginName, out var plugin))
            {
                Tracer.Error("Could not get plugin actions, bad plugin name: '" + pluginName + "'");
                return actionNames.names;
            }

            var pluginActions = plugin.GetActions();
            for (var i = 0; i < pluginActions.Length; i++)
            {
                ActionEntry actionEntry = default;
                // The current action is kept in the entry struct so AppendActionName sees which
                // action the parameter belongs to.
                actionEntry.pluginAction = pluginActions[i];
                var pluginAction = actionEntry.pluginAction;
                if (!pluginAction.IsProfileAction)
                {
                    if (pluginAction.HasParameter)
                    {
                        var pluginActionName = pluginAction.Name;
                        // A reset action's parameters are looked up under the name of the
                        // adjustment it resets.
                        if (pluginAction.IsResetAction())
                        {
                            pluginActionName = pluginAction.GetAdjustmentNameOfResetCommand();
                        }

                        // This path also handles the dynamic-folder lookup name, whose parameters
                        // are built from the plugin's dynamic folders.
                        var actionParameters = this.evteFen.PluginManager.GetActionParameters(plugin, pluginActionName);
                        // A null result can mean, for example, that the plugin has no dynamic
                        // folders. The action is logged and skipped, so one bad action does not
                        // empty the whole list.
                        if (actionParameters == null)
                        {
                            var message = new System.Text.StringBuilder();
                            {
                                message.Append("Could not get action parameters, \"");
                                message.Append(pluginName);
                                message.Append("\" plugin, action \"");
                                message.Append(pluginActionName);
                                message.Append("\"");
                            }
                            Tracer.Warning(message.ToString());
                            continue;
                        }

                        foreach (var parameter in actionParameters)
                        {
                            AppendActionName(parameter.Name, ref actionNames, ref actionEntry);
                        }
                    }
                    else
                    {
                        AppendActionName(null, ref actionNames, ref actionEntry);
                    }
                }
            }

            return actionNames.names;
        }

        /// <summary>
        /// The PluginActionExists, TryGetPluginAction and GetPluginAction overloads all end in the
        /// plugin-name plus action-name lookup. The string forms parse first, and the Get forms
        /// return null instead of failing.
        /// </summary>
        public bool PluginActionExists(string pluginName, string actionName)
        {
            return TryGetPlugin(pluginName, out var plugin) && plugin.HasAction(actionName);
        }

        public bool PluginActionExists(ActionString actionString)
        {
            return PluginActionExists(actionString.PluginName, actionString.ActionName);
        }

        public bool PluginActionExists(string actionString)
        {
            return PluginActionExists(new ActionString(actionString));
        }

        public bool TryGetPluginAction(string pluginName, string actionName, out PluginAction pluginAction)
        {
            pluginAction = null;
            return TryGetPlugin(pluginName, out var plugin) && plugin.TryGetAction(actionName, out pluginAction);
        }

        public PluginAction GetPluginAction(string pluginName, string actionName)
        {
            return TryGetPluginAction(pluginName, actionName, out var pluginAction) ? pluginAction : null;
        }

        public bool TryGetPluginAction(ActionString actionString, out PluginAction pluginAction)
        {
            pluginAction = null;
            // Only a valid parse is looked up, so a malformed name returns false without touching
            // the plugin table.
            return actionString.IsValid && TryGetPluginAction(actionString.PluginName, actionString.ActionName, out pluginAction);
        }

        public PluginAction GetPluginAction(ActionString actionString)
        {
            return TryGetPluginAction(actionString, out var pluginAction) ? pluginAction : null;
        }

        public bool TryGetPluginAction(string actionName, out PluginAction pluginAction)
        {
            return TryGetPluginAction(new ActionString(actionName), out pluginAction);
        }

        public PluginAction GetPluginAction(string actionName)
        {
            return GetPluginAction(new ActionString(actionName));
        }

        /// <summary>
        /// Turns the given action name into its reset counterpart with ToResetAction and resolves
        /// that. Returns null for an unparsable name or a reset action that does not exist.
        /// </summary>
        public PluginAction GetPluginResetAction(string actionName)
        {
            var actionString = new ActionString(actionName);
            if (!actionString.IsValid)
            {
                return null;
            }
            var resetActionString = actionString.ToResetAction();
            return GetPluginAction(resetActionString);
        }

        /// <summary>
        /// Returns the parameters of an action. The special dynamic-folder lookup name is answered
        /// from the plugin's current dynamic folders, each folder becoming one parameter keyed by
        /// its folder key. Other names go to the plugin.
        /// </summary>
        public PluginActionParameter[] GetActionParameters(Plugin plugin, string actionName, DeviceType deviceType = DeviceType.All)
        {
            if (actionName.EqualsNoCase(PluginDynamicFolderAction.ActionNameLookUp))
            {
                var dynamicFolders = this.GetDynamicFolders(plugin.Name);
                if (dynamicFolders == null)
                {
                    // Null means the plugin has no dynamic folder set, which differs from an empty
                    // array when no folder matches the device type.
                    return null;
                }

                var parameters = new List<PluginActionParameter>();
                foreach (var folder in dynamicFolders.GetFolders())
                {
                    // Device types are bit flags, and a folder is kept when it shares at least one
                    // bit with the request. For example, a folder with one device bit set is
                    // dropped when deviceType carries only a different bit, because the AND gives
                    // 0.
                    if ((folder.Value.SupportedDevices & deviceType) > 0)
                    {
                        // Folder parameters all go into the plugin's super group and are created
                        // with the flag set to true. They copy device, OS and mode support from
                        // the folder.
                        var parameter = new PluginActionParameter(folder.Key, folder.Value.DisplayName, folder.Value.Description, folder.Value.GroupName, SuperGroups.GetSuperGroupName(plugin.Name), true, folder.Value.SupportedDevices, folder.Value.SupportedOs);
                        parameter.SetSupportedModes(folder.Value.SupportedModes);
                        parameters.Add(parameter);
                    }
                }
                return parameters.ToArray();
            }

            return plugin.GetActionParameters(actionName, deviceType);
        }

        /// <summary>
        /// String form: an unparsable name yields false with a null bitmap and no plugin lookup.
        /// </summary>
        public bool TryGetPluginActionImage(string actionName, PluginImageSize imageSize, out BitmapImage bitmap)
        {
            var actionString = new ActionString(actionName);
            if (actionString.IsValid)
            {
                return TryGetPluginActionImage(actionString, imageSize, out bitmap);
            }

            bitmap = null;
            return false;
        }

        /// <summary>
        /// Tries image sources from most to least specific and stops at the first success. The
        /// order is library image via proxy, plugin image proxy, dynamic-folder library image,
        /// dynamic-folder image, then the package's action icon.
        /// </summary>
        public bool TryGetPluginActionImage(ActionString actionString, PluginImageSize imageSize, out BitmapImage bitmap)
        {
            // Assigned before the try so the finally block and the caller see null when nothing
            // matches.
            bitmap = null;
            try
            {
                if (TryGetPlugin(actionString.PluginName, out var plugin))
                {
                    // A proxy maps the action to a library model and file name, and the image is
                    // then loaded in the plugin's current language.
                    if (plugin.TryGetActionLibraryImageProxy(actionString, out var actionModelName, out var actionImageFileName) &&
                        PluginImages.Instance.TryGetImage(actionModelName, actionImageFileName, imageSize, plugin.Localization.CurrentLanguage, out bitmap))
                    {
                        return true;
                    }

                    if (plugin.TryGetActionImageProxy(actionString, imageSize, out bitmap))
                    {
                        return true;
                    }
                    // Dynamic folders live on the wrapper rather than the plugin, so the wrapper
                    // is looked up separately here.
                    if (this.TryGetPluginWrapper(actionString.PluginName, out var wrapper))
                    {
                        if (wrapper.DynamicFolders.TryGetActionLibraryImage(actionString, out var library) &&
                            PluginImages.Instance.TryGetImage(library, imageSize, out bitmap))
                        {
                            return true;
                        }
                        if (wrapper.DynamicFolders.TryGetActionImage(actionString, imageSize, out bitmap))
                        {
                            return true;
                        }
                    }
                    if (plugin.PluginPackage.TryGetActionIcon(actionString, out bitmap))
                    {
                        return true;
                    }
                }

                return false;
            }
            finally
            {
                // Runs on every exit, so each returned bitmap has its image info refreshed without
                // repeating the call in every branch.
                bitmap?.UpdateImageInfo();
            }
        }

        /// <summary>
        /// Null-returning form of the action-editor image lookup below.
        /// </summary>
        public BitmapImage GetPluginActionImage(string templateActionName, ActionEditorActionParameters actionParameters, string stateName, PluginImageSize imageSize)
        {
            return TryGetPluginActionImage(templateActionName, actionParameters, stateName, imageSize, out var bitmap) ? bitmap : null;
        }

        /// <summary>
        /// Resolves an image for an action-editor action. With a state name, only the stateful
        /// command image is tried. Without one, the command image, then the adjustment's command
        /// image, then the adjustment image are tried. If none of these match, or the plugin is
        /// unknown, it falls back to the plain action-string lookup, which ignores the editor
        /// parameters.
        /// </summary>
        public bool TryGetPluginActionImage(string templateActionName, ActionEditorActionParameters actionParameters, string stateName, PluginImageSize imageSize, out BitmapImage bitmap)
        {
            bitmap = null;
            try
            {
                var actionString = new ActionString(templateActionName);

                // An invalid template name returns before any lookup. The finally block still
                // runs, with a null bitmap.
                if (!actionString.IsValid)
                {
                    return false;
                }

                if (TryGetPlugin(actionString.PluginName, out var plugin))
                {
                    if (!String.IsNullOrEmpty(stateName))
                    {
                        if (plugin.ActionEditorCommands.TryGetCommandImage(actionString.ActionName, actionParameters, stateName, imageSize, out bitmap))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (plugin.ActionEditorCommands.TryGetCommandImage(actionString.ActionName, actionParameters, imageSize, out bitmap))
                        {
                            return true;
                        }

                        if (plugin.ActionEditorAdjustments.TryGetCommandImage(actionString.ActionName, actionParameters, imageSize, out bitmap))
                        {
                            return true;
                        }

                        if (plugin.ActionEditorAdjustments.TryGetAdjustmentImage(actionString.ActionName, actionParameters, imageSize, out bitmap))
                        {
                            return true;
                        }
                    }
                }

                // This fallback also covers the unknown-plugin case, where it fails the same
                // plugin lookup and returns false.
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
        /// True only for a non-empty original name. An empty string from any source counts as not
        /// found.
        /// </summary>
        public bool TryGetPluginActionOriginalDisplayName(string actionName, PluginImageSize imageSize, out string originalDisplayName)
        {
            var actionString = new ActionString(actionName);
            originalDisplayName = actionString.IsValid && TryGetPlugin(actionString.PluginName, out var plugin)
                                      ? this.GetPluginActionOriginalDisplayName(plugin, actionString, imageSize)
                                      : null;
            return !String.IsNullOrEmpty(originalDisplayName);
        }

        /// <summary>
        /// Public form that returns the localized name, or null when the name is invalid, the
        /// plugin is unknown, or no non-empty name is found.
        /// </summary>
        public string GetPluginActionDisplayName(string actionName, PluginImageSize imageSize)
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

            if (!this.TryGetPluginActionDisplayName(plugin, actionString, imageSize, out var renamedPluginActionName))
            {
                return null;
            }

            return renamedPluginActionName;
        }

        /// <summary>
        /// Resolves the unlocalized name first and then passes it through the plugin's
        /// LocalizeString. An empty result at either step gives false.
        /// </summary>
        private bool TryGetPluginActionDisplayName(Plugin plugin, ActionString actionString, PluginImageSize imageSize, out string renamedPluginActionName)
        {
            renamedPluginActionName = this.GetPluginActionOriginalDisplayName(plugin, actionString, imageSize);
            if (String.IsNullOrEmpty(renamedPluginActionName))
            {
                return false;
            }
            renamedPluginActionName = plugin.LocalizeString(renamedPluginActionName);
            return !String.IsNullOrEmpty(renamedPluginActionName);
        }

        /// <summary>
        /// Returns the first non-empty name from the sources in order: the wrapper's dynamic
        /// folders, then the plugin's display-name proxy, then the plugin's GetActionDisplayName.
        /// After those come the matching parameter's display name and finally the action's own
        /// display name. Returns null when nothing resolves.
        /// </summary>
        private string GetPluginActionOriginalDisplayName(Plugin plugin, ActionString actionString, PluginImageSize imageSize)
        {

            if ((this.TryGetPluginWrapper(actionString.PluginName, out var wrapper)) && wrapper.DynamicFolders.TryGetActionDisplayName(actionString, imageSize, out var displayName))
            {
                return displayName;
            }

            // plugin may be null here. The dynamic-folder step above only needs the wrapper, so
            // that step still runs.
            if (plugin != null)
            {
                if (plugin.TryGetActionDisplayNameProxy(actionString, imageSize, out var displayNameProxy))
                {
                    return displayNameProxy;
                }
                displayName = plugin.GetActionDisplayName(actionString, imageSize);
                if (!String.IsNullOrEmpty(displayName))
                {
                    return displayName;
                }
            }

            if (plugin != null && plugin.TryGetAction(actionString.ActionName, out var pluginAction))
            {
                PluginActionParameter foundParameter = null;
                if (pluginAction.HasParameter)
                {
                    foundParameter = plugin.GetActionParameter(actionString.ActionName, actionString.ActionParameter);
                    // An action string without a parameter part also matches a parameter
                    // registered under the empty string.
                    if (foundParameter == null && actionString.ActionParameter == null)
                    {
                        foundParameter = plugin.GetActionParameter(actionString.ActionName, "");
                    }
                }
                // A parameter with a null display name, or no matching parameter, falls back to
                // the action's display name.
                return foundParameter?.DisplayName ?? pluginAction.DisplayName;
            }

            return null;
        }

        /// <summary>
        /// Display name for an action-editor action. It comes from the command, then the
        /// adjustment's command, then the adjustment itself, and the winner is localized. Returns
        /// null for an invalid string, an unknown plugin, or when all three sources fail.
        /// </summary>
        public string GetPluginActionDisplayName(ActionString actionString, ActionEditorActionParameters actionParameters, PluginImageSize imageSize)
        {
            if (!actionString.IsValid)
            {
                return null;
            }

            if (TryGetPlugin(actionString.PluginName, out var plugin))
            {
                if (!plugin.ActionEditorCommands.TryGetCommandDisplayName(actionString.ActionName, actionParameters, out var displayName))
                {
                    // The empty blocks only stop the chain. displayName already holds the value
                    // from the successful call.
                    if (plugin.ActionEditorAdjustments.TryGetCommandDisplayName(actionString.ActionName, actionParameters, out displayName))
                    { }
                    else if (plugin.ActionEditorAdjustments.TryGetAdjustmentDisplayName(actionString.ActionName, actionParameters, ref displayName))
                    { }
                    else
                    {
                        return null;
                    }
                }

                return plugin.LocalizeString(displayName);
            }
            return null;
        }

        /// <summary>
        /// Searches the plugin's icon template directory from the most specific key to the least.
        /// It tries action plus parameter plus state, then action plus parameter, then the bare
        /// action name. For example, a state-specific template overrides a per-parameter one, which
        /// in turn overrides the action's general template.
        /// </summary>
        public bool TryGetPluginActionIconTemplate(ActionString actionString, out ActionIcon actionIconTemplate)
        {
            // The search struct carries the manager, the action string and the plugin to
            // LoadActionIcon by ref, so each attempt reuses one plugin lookup.
            IconTemplateSearch search = default;
            search.manager = this;
            search.actionString = actionString;
            if (search.actionString.IsValid)
            {
                if (this.TryGetPlugin(search.actionString.PluginName, out search.plugin))
                {
                    // Plugins without a templates directory skip the search and report no
                    // template.
                    if (!String.IsNullOrEmpty(search.plugin.PluginPackage.ActionIconTemplatesDirectoryPath))
                    {
                        if (LoadActionIcon(CombinedString.GetString(actionString.ActionName, actionString.ActionParameter, actionString.ActionState), out actionIconTemplate, ref search) ||
                            LoadActionIcon(CombinedString.GetString(actionString.ActionName, actionString.ActionParameter), out actionIconTemplate, ref search) ||
                            LoadActionIcon(actionString.ActionName, out actionIconTemplate, ref search))
                        {
                            return true;
                        }
                    }
                }
            }

            // Reached on every failure path, so the out value is null whenever the method returns
            // false.
            actionIconTemplate = null;
            return false;
        }

        public bool TryGetPluginDefaultActionIconTemplate(string pluginName, out ActionIcon actionIconTemplate)
        {
            actionIconTemplate = null;
            // The assignment inside the condition makes the result true only when a wrapper exists
            // and its default icon is not null.
            return TryGetPluginWrapper(pluginName, out var wrapper) && (actionIconTemplate = wrapper.GetDefaultActionIcon()) != null;
        }
    }
}
