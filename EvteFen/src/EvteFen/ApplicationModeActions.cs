/*
 * Gathers every action that one application profile offers a device in one layout mode, then
 * renders those actions as base64 images keyed by action name. The constructor does all the
 * gathering in a fixed order. First comes one combined generic entry holding generic actions,
 * generic profile templates and the default plugin's first mode. Then come the native plugin's
 * mode, any additional plugins, the profile's own commands and adjustments, and last the user
 * macros filtered by the native mode name. The two image methods later read these public
 * properties, commands for the 90-wide set and adjustments for the 60-wide set, through
 * GetActionImages and GetActionImage.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    public abstract class ApplicationModeActions
    {
        /// <summary>
        /// Names of generic actions left out of the generic lists. They are joined with semicolons
        /// into one string, and GetGenericActions tests each action name against it with
        /// ContainsNoCase.
        /// </summary>
        private static readonly String ExcludedActionNames = String.Join(";", GenericActions.CommandName, GenericActions.CommandPauseName, GenericActions.HapticName);

        /// <summary>
        /// Set only in the constructor, since the setter is private; GetActionImage hands it to the
        /// image builder.
        /// </summary>
        protected EvteFen _evteFen { get; private set; }

        protected ApplicationProfile _applicationProfile { get; private set; }

        protected Plugin _genericPlugin { get; private set; }

        protected ApplicationModePluginActionsBuilder _pluginActionsBuilder { get; }

        /// <summary>
        /// Keyed by plugin name. The generic entry sits under GenericActions.PluginName, and each
        /// other plugin appears at most once because AddPluginActions skips names already present.
        /// </summary>
        public Dictionary<String, ApplicationModePluginActions> PluginActions { get; set; }

        public List<ApplicationAction> ProfileCommands { get; set; }

        public List<ApplicationAction> ProfileAdjustments { get; set; }

        /// <summary>
        /// Built by GetUserActions from the profile's macro commands, keeping only macros allowed
        /// in the native plugin's current mode.
        /// </summary>
        public IEnumerable<ApplicationAction> UserCommands { get; set; }

        public IEnumerable<ApplicationAction> UserAdjustments { get; set; }

        public ApplicationModeActions(EvteFen evteFen, DeviceType deviceType, SupportedApplication application, ApplicationProfile applicationProfile, ProfileLayoutMode layoutMode)
        {
            this.PluginActions = new Dictionary<String, ApplicationModePluginActions>();
            this.ProfileCommands = new List<ApplicationAction>();
            this.ProfileAdjustments = new List<ApplicationAction>();

            this._evteFen = evteFen;
            this._genericPlugin = this._evteFen.PluginManager.GetGenericPlugin();
            this._pluginActionsBuilder = new ApplicationModePluginActionsBuilder(evteFen);
            this._applicationProfile = applicationProfile;

            // With no native plugin name, or no mode or sub-mode matching the layout, the mode
            // stays null and hasNativePluginActions is false, so only the generic entry and
            // additional plugins are added.
            var nativePlugin = application.NativePluginName != null ? evteFen.PluginManager.GetPlugin(application.NativePluginName) : null;
            var nativePluginMode = nativePlugin?.GetModeOrSubMode(layoutMode.ModeName);
            var hasNativePluginActions = (nativePlugin != null) && (nativePluginMode != null);
            var applicationPluginActions = new ApplicationModePluginActions();
            // The Boolean picks commands (true) or adjustments (false) from the same generic
            // sources.
            applicationPluginActions.PluginCommands = this.GetGenericActions(deviceType, nativePlugin, true);
            applicationPluginActions.PluginAdjustments = this.GetGenericActions(deviceType, nativePlugin, false);
            applicationPluginActions.ProfileCommandTemplates = this.GetGenericProfileActions(deviceType, true);
            applicationPluginActions.ProfileAdjustmentTemplates = this.GetGenericProfileActions(deviceType, false);

            var defaultPlugin = this._evteFen.PluginManager.GetDefaultPlugin();
            // Only the default plugin's first mode is merged into the generic entry; a default
            // plugin without modes contributes nothing.
            if ((defaultPlugin != null) && (defaultPlugin.Modes.Length > 0))
            {
                var defaultPluginMode = defaultPlugin.Modes[0];
                var defaultPluginActions = this._pluginActionsBuilder.Build(deviceType, defaultPlugin, defaultPluginMode);

                applicationPluginActions.PluginCommands.AddRange(defaultPluginActions.PluginCommands);
                applicationPluginActions.PluginAdjustments.AddRange(defaultPluginActions.PluginAdjustments);
                applicationPluginActions.ProfileCommandTemplates.AddRange(defaultPluginActions.ProfileCommandTemplates);
                applicationPluginActions.ProfileAdjustmentTemplates.AddRange(defaultPluginActions.ProfileAdjustmentTemplates);
            }

            // Group naming and sorting run after the default plugin's lists are appended, so they
            // cover the merged result.
            applicationPluginActions.SetSuperGroupName(ServiceStrings.GenericActionsGroupName);
            applicationPluginActions.Sort();
            this.PluginActions.Add(GenericActions.PluginName, applicationPluginActions);

            // The native plugin gets its own entry only when both it and its mode were found and
            // it is not the default plugin, whose actions already sit in the generic entry.
            if (hasNativePluginActions && !ServiceStrings.IsDefaultPlugin(nativePlugin))
            {
                this.AddPluginActions(deviceType, nativePlugin, nativePluginMode);
            }

            // Merge the additional plugin actions
            foreach (var pluginName in applicationProfile.AdditionalNativePluginNames)
            {
                // Default plugin names are skipped because that plugin is already merged above,
                // and names already present (for example the native plugin listed again) are
                // skipped to avoid duplicates.
                if (ServiceStrings.IsDefaultPluginName(pluginName) || this.PluginActions.ContainsKey(pluginName))
                {
                    continue;
                }

                // A plugin that cannot be found or has no modes is skipped without a warning;
                // otherwise its first mode is used, as with the default plugin.
                if (evteFen.PluginManager.TryGetPlugin(pluginName, out var plugin) && (plugin.Modes.Length > 0))
                {
                    this.AddPluginActions(deviceType, plugin, plugin.Modes[0]);
                    continue;
                } 
            }

            // Stored profile commands come first, followed by the profile actions wrapped by kind.
            this.ProfileCommands.AddRange(applicationProfile.ProfileCommands);
            this.ProfileAdjustments.AddRange(applicationProfile.ProfileAdjustments);

            // Profile actions are wrapped into the commands or the adjustments by their kind.
            var profileActions = applicationProfile.ProfileActions.Where(a => a.IsCommand).Select(a => new ApplicationAction(a));
            this.ProfileCommands.AddRange(profileActions);
            this.ProfileAdjustments.AddRange(applicationProfile.ProfileActions.Where(a => !a.IsCommand).Select(a => new ApplicationAction(a)));

            // When no native mode was found the name passed is null, and GetUserActions then keeps
            // every macro regardless of its supported modes.
            this.UserCommands = this.GetUserCommands(applicationProfile, nativePluginMode?.Name);
            this.UserAdjustments = this.GetUserAdjustments(applicationProfile, nativePluginMode?.Name);
        }

        /// <summary>
        /// Builds one flat list for the generic plugin: plain generic actions, resets of
        /// adjustments (commands only), folders (commands only) and dynamic actions. The list is
        /// then localized. Any exception is logged, and the partial list built so far is returned.
        /// </summary>
        private List<ApplicationAction> GetGenericActions(DeviceType deviceType, Plugin plugin, Boolean includeCommandActions)
        {
            var applicationActions = new List<ApplicationAction>();
            try
            {
                // Find and add generic action instances
                var actions = GenericActions.GetActions(includeCommandActions).Where(a => a.IsProfileAction ? false : a.IsDeviceSupported(deviceType));
                foreach (var action in actions)
                {
                    if (ExcludedActionNames.ContainsNoCase(action.Name))
                    {
                        continue;
                    }

                    // A parameterized action becomes one entry per parameter, so an action with
                    // three parameters yields three entries. A null parameter array yields none,
                    // and the bare action is not added.
                    if (action.HasParameter)
                    {
                        var actionParameters = GenericActions.GetActionParameters(action.Name) ?? new PluginActionParameter[0];
                        foreach (var parameter in actionParameters)
                        {
                            var applicationAction = new ApplicationAction(GenericActions.PluginName, action, parameter);
                            applicationActions.Add(applicationAction);
                        }
                        continue;
                    }

                    var parameterlessAction = new ApplicationAction(GenericActions.PluginName, action);
                    applicationActions.Add(parameterlessAction);
                }

                // In action groups, add a reset for every action parameter that has a reset and for generic actions without parameters (KeyBack, etc...)
                if (includeCommandActions)
                {
                    // Because includeCommandActions is true here, the negation fetches
                    // adjustments, so the command list gains a reset command for each supported
                    // adjustment that has a reset.
                    var actionsWithReset = GenericActions.GetActions(!includeCommandActions).Where(a => a.IsProfileAction ? false : (a.IsDeviceSupported(deviceType) && a.HasReset));
                    foreach (var action in actionsWithReset)
                    {
                        if (ExcludedActionNames.ContainsNoCase(action.Name))
                        {
                            continue;
                        }

                        if (action.HasParameter)
                        {
                            var actionParameters = GenericActions.GetActionParameters(action.Name) ?? new PluginActionParameter[0];
                            foreach (var parameter in actionParameters)
                            {
                                // Each parameter gets its own reset entry, mirroring the expansion
                                // of ordinary parameterized actions above.
                                var applicationAction = new ApplicationAction(GenericActions.PluginName, action.CreateResetAction(), parameter);
                                applicationActions.Add(applicationAction);
                            }
                            continue;
                        }

                        var parameterlessResetAction = new ApplicationAction(GenericActions.PluginName, action.CreateResetAction());
                        applicationActions.Add(parameterlessResetAction);
                    }
                }

                // Find and add command folder instances
                if (deviceType >= DeviceType.Zalbevan)
                {
                    // Folders and dynamic actions are only added for device types ordered at or
                    // above DeviceType.Zalbevan in the enum. Folders go only into the command
                    // list, while dynamic actions are fetched for whichever list is being built.
                    if (includeCommandActions)
                    {
                        // Add command folders
                        var genericFolders = this._evteFen.PluginManager.GetCommandFolders(GenericActions.PluginName);
                        for (var i = 0; i < genericFolders.Length; i++)
                        {
                            var genericFolder = genericFolders[i];
                            if (genericFolder.IsDeviceSupported(deviceType))
                            {
                                applicationActions.Add(new ApplicationAction(GenericActions.PluginName, GenericActions.GenericFolderActionName, genericFolder.Name, genericFolder.DisplayName, genericFolder.Description, genericFolder.GroupName, genericFolder.SuperGroupName, true));
                            }
                        }

                        // Add dynamic folders
                        var genericDynFolders = this._evteFen.PluginManager.GetDynamicFolders(GenericActions.PluginName);
                        // Dynamic folders supply their own button actions rather than being
                        // wrapped here like command folders.
                        applicationActions.AddRange(genericDynFolders.GetButtonActions());
                    }

                    // Add dynamic actions
                    var actionsResult = this._evteFen.PluginManager.GetDynamicActions(GenericActions.PluginName, includeCommandActions);
                    foreach (var action in actionsResult.Where(a => a.IsDeviceSupported(deviceType)))
                    {
                        if (action.HasParameter)
                        {
                            // A parameterized dynamic action whose parameters cannot be retrieved
                            // adds nothing.
                            if (action.TryGetParameters(out var parameters))
                            {
                                foreach (var parameter in parameters)
                                {
                                    applicationActions.Add(new ApplicationAction(GenericActions.PluginName, action, parameter));
                                }
                            }
                            continue;
                        }

                        applicationActions.Add(new ApplicationAction(GenericActions.PluginName, action));
                    }
                }

                // Localization runs last so it covers every entry added above. Since it sits
                // inside the try, an earlier failure returns the partial list untranslated.
                this.TranslateActions(this._genericPlugin, applicationActions);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Failed to retrieve generic action names. Device type {deviceType}, plugin {plugin?.Name}, include commands {includeCommandActions}");
            }
            return applicationActions;
        }

        /// <summary>
        /// Mirror of the first filter in GetGenericActions: it keeps only supported profile
        /// actions. It applies no exclusion list and no parameter expansion, so each action yields
        /// exactly one entry.
        /// </summary>
        private List<ApplicationAction> GetGenericProfileActions(DeviceType deviceType, Boolean includeCommandActions)
        {
            var applicationActions = new List<ApplicationAction>();
            try
            {
                // Find and add generic profile action instances
                var actions = GenericActions.GetActions(includeCommandActions).Where(a => !a.IsProfileAction ? false : a.IsDeviceSupported(deviceType));
                foreach (var action in actions)
                {
                    var applicationAction = new ApplicationAction(GenericActions.PluginName, action);
                    applicationActions.Add(applicationAction);
                }

                this.TranslateActions(this._genericPlugin, applicationActions);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Failed to retrieve generic action names");
            }
            return applicationActions;
        }

        /// <summary>
        /// Adds a plugin's actions, built for one mode, under the plugin's name. The early return
        /// keeps Dictionary.Add from throwing when the name is already present.
        /// </summary>
        private void AddPluginActions(DeviceType deviceType, Plugin plugin, PluginMode pluginMode)
        {
            // Validate
            if (this.PluginActions.ContainsKey(plugin.Name))
            {
                return;
            }

            // Collect the available plugin action
            var pluginActions = this._pluginActionsBuilder.Build(deviceType, plugin, pluginMode);
            this.PluginActions.Add(plugin.Name, pluginActions);
        }

        /// <summary>
        /// Overwrites display name, group name and description in place, so the lists passed in
        /// change. A plugin without localization leaves the actions untouched.
        /// </summary>
        private void TranslateActions<T>(Plugin plugin, List<T> actions) where T : ApplicationAction
        {
            if (plugin.Localization != null)
            {
                foreach (var action in actions)
                {
                    action.DisplayName = plugin.Localization.LocalizeDisplayName(action.DisplayName);
                    action.GroupName = plugin.Localization.LocalizeGroupName(action.GroupName);
                    action.Description = plugin.Localization.GetString(action.Description);
                }
            }
        }

        private IEnumerable<ApplicationAction> GetUserCommands(ApplicationProfile applicationProfile, String nativePluginModeName)
            => this.GetUserActions(applicationProfile.MacroCommands, GenericActions.CommandName, nativePluginModeName, true);

        private IEnumerable<ApplicationAction> GetUserAdjustments(ApplicationProfile applicationProfile, String nativePluginModeName)
            => this.GetUserActions(applicationProfile.MacroAdjustments, GenericActions.AdjustmentName, nativePluginModeName, false);

        /// <summary>
        /// Turns profile macros into actions named from actionName and the macro name. It keeps a
        /// macro when no mode name is given, when the macro lists no supported modes, or when its
        /// list contains the mode name ignoring case. On an exception it logs and returns the
        /// macros gathered so far.
        /// </summary>
        private IEnumerable<ApplicationAction> GetUserActions<T>(List<T> macros, String actionName, String nativePluginModeName, Boolean isCommand) where T : ApplicationProfileMacro
        {
            var applicationActions = new List<ApplicationAction>();
            try
            {
                // Add used-defined macros
                var anyModeSupported = String.IsNullOrEmpty(nativePluginModeName);
                foreach (var macro in macros)
                {
                    // Example: with native mode "Edit", a macro supporting ["edit"] or no modes is
                    // kept, while one supporting only ["Library"] is skipped.
                    if (!anyModeSupported && (macro.SupportedModes != null) && (macro.SupportedModes.Count != 0) && !macro.SupportedModes.ContainsNoCase(nativePluginModeName))
                    {
                        continue;
                    }

                    // The action name combines the generic command or adjustment action name with
                    // the macro name, so the image builder can resolve the macro from the profile.
                    var applicationAction = new ApplicationAction(ActionString.ToString(actionName, macro.Name), macro.DisplayName, macro.Description, macro.GroupName, macro.SuperGroupName, isCommand);
                    applicationActions.Add(applicationAction);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Failed to get user actions with isCommand {isCommand}");
            }
            return applicationActions;
        }

        /// <summary>
        /// Renders command images at width 90 with the adjustment-icon flag into one dictionary
        /// keyed by action name. Plugin entries are gathered first, then user commands, then
        /// profile commands. Only the first image found for a name is kept.
        /// </summary>
        public virtual Dictionary<String, String> GetActionImages90()
        {
            var actionImages = new Dictionary<String, String>();
            void CollectActionImages(IEnumerable<ApplicationAction> actions)
                => this.GetActionImages(actions, PluginImageSize.Width90, actionImages, ActionImageBuilderFlags.UseAdjustmentIcon);

            foreach (var pluginActions in this.PluginActions.Values)
            {
                // Find all the command images
                CollectActionImages(pluginActions.PluginCommands);
                CollectActionImages(pluginActions.ProfileCommandTemplates);
            }

            // Find all the user command images, including profile commands and default commands
            CollectActionImages(this.UserCommands);
            CollectActionImages(this.ProfileCommands);

            // Insert special images
            actionImages[ActionString.ToString(ServiceStrings.HapticName, null)] = ApplicationProfileImages.GetEmptyBitmap(PluginImageSize.Width90, BitmapRotation.None).ToBase64String();
            // The haptic and pause entries are assigned with the indexer after collection, so
            // these blank bitmaps replace any image already stored under the same key.
            actionImages[ActionString.ToString(GenericActions.CommandPauseName, null)] = ApplicationProfileImages.GetEmptyBitmap(PluginImageSize.Width90, BitmapRotation.None).ToBase64String();

            return actionImages;
        }

        /// <summary>
        /// Counterpart of GetActionImages90 for adjustments: it works at width 60 with no extra
        /// flags and follows the same collection order and first-image-wins rule.
        /// </summary>
        public virtual Dictionary<String, String> GetActionImages60()
        {
            var actionImages = new Dictionary<String, String>();
            void CollectActionImages(IEnumerable<ApplicationAction> actions)
                => this.GetActionImages(actions, PluginImageSize.Width60, actionImages, ActionImageBuilderFlags.None);

            foreach (var pluginActions in this.PluginActions.Values)
            {
                // Find all the adjustment images
                CollectActionImages(pluginActions.PluginAdjustments);
                CollectActionImages(pluginActions.ProfileAdjustmentTemplates);
            }

            // Find all the user adjustment images, including profile adjustments
            CollectActionImages(this.UserAdjustments);
            CollectActionImages(this.ProfileAdjustments);

            // Insert special images
            actionImages[ActionString.ToString(ServiceStrings.ConstantIntegerName, null)] = ApplicationProfileImages.GetEmptyBitmap(PluginImageSize.Width60, BitmapRotation.None).ToBase64String();
            // As in the 90-wide set, the constant and axis-status keys are overwritten with blank
            // bitmaps after collection.
            actionImages[ActionString.ToString(ServiceStrings.AxisStatusName, null)] = ApplicationProfileImages.GetEmptyBitmap(PluginImageSize.Width60, BitmapRotation.None).ToBase64String();

            return actionImages;
        }

        /// <summary>
        /// Fills the shared dictionary in place. Names already present are not rendered again,
        /// which is why the callers' collection order decides which image a name gets.
        /// </summary>
        protected void GetActionImages(IEnumerable<ApplicationAction> actions, PluginImageSize imageSize, Dictionary<String, String> actionImages, ActionImageBuilderFlags flags)
        {
            foreach (var action in actions)
            {
                try
                {
                    if (!actionImages.ContainsKey(action.Name))
                    {
                        var actionImage = this.GetActionImage(action.Name, imageSize, flags);
                        // A null image is not stored, so a later action with the same name can
                        // still try to fill that key.
                        if (actionImage != null)
                        {
                            actionImages[action.Name] = actionImage;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Each action has its own catch, so one failing action is logged and the rest
                    // are still processed.
                    Tracer.Warning(ex, "Failed to retrieve action image for " + action.Name + ".");
                }
            }
        }

        /// <summary>
        /// Returns the action image as a base64 string. The button-text removal flag is always
        /// added to the caller's flags, and the unknown-action bitmap is used, with no flags, when
        /// the builder returns null. On an exception it logs and returns null, which
        /// GetActionImages skips.
        /// </summary>
        public String GetActionImage(String actionName, PluginImageSize imageSize, ActionImageBuilderFlags flags)
        {
            try
            {
                // The using block disposes the bitmap once it has been converted to base64,
                // whichever branch of the fallback produced it.
                using (var bitmapImage = ApplicationProfileImages.CreateActionImage(this._evteFen, this._applicationProfile, actionName, imageSize, BitmapRotation.None, flags | ActionImageBuilderFlags.RemoveButtonText) ?? ApplicationProfileImages.GetUnknownBitmap(imageSize, BitmapRotation.None, ActionImageBuilderFlags.None))
                {
                    return bitmapImage.ToBase64String();
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Failed to generate action image for {actionName}");
                return null;
            }
        }
    }
}
