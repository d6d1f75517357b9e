/*
 * Gathers the actions an application mode can offer, grouped per plugin, and renders their icons
 * as Base64 strings. The constructor does all the collecting in one pass. It builds a merged
 * generic entry from the generic actions plus the first mode of the default plugin, then adds the
 * native plugin's mode and any additional native plugins. It then copies the profile actions and
 * filters the profile's macros by the native mode name. The image methods walk those lists,
 * commands at width 90 and adjustments at width 60, into a name-to-image dictionary where the
 * first image found for a name is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using Zalbevan;

using static EvteFen.ActionCatagory;

namespace EvteFen
{
    /// <summary>
    /// The constructor fills every action list, so a derived instance is fully populated once base
    /// construction returns.
    /// </summary>
    public abstract class ApplicationModeActions
    {
        private static readonly String HiddenActionNames = "";

        /// <summary>
        /// Set once in the constructor; the profile is later passed to image creation in
        /// GetActionImage.
        /// </summary>
        protected EvteFen _evteFen { get; private set; }
        protected ApplicationProfile _applicationProfile { get; private set; }
        protected Plugin _genericPlugin { get; private set; }
        protected ApplicationModePluginActionsBuilder _pluginActionsBuilder { get; }

        /// <summary>
        /// Keyed by plugin name. The generic entry is added first under GenericActions.PluginName,
        /// and AddPluginActions never replaces an existing key, so each plugin appears at most
        /// once.
        /// </summary>
        public Dictionary<String, ApplicationModePluginActions> PluginActions { get; set; } = new();
        public List<ApplicationAction> ProfileCommands { get; set; } = new();
        public List<ApplicationAction> ProfileAdjustments { get; set; } = new();
        /// <summary>
        /// Filled by the constructor from the profile's macros, already filtered by the native
        /// plugin mode name.
        /// </summary>
        public IEnumerable<ApplicationAction> UserCommands { get; set; }
        public IEnumerable<ApplicationAction> UserAdjustments { get; set; }

        public ApplicationModeActions(EvteFen evteFen, DeviceType deviceType, SupportedApplication application, ApplicationProfile applicationProfile, ProfileLayoutMode layoutMode)
        {
            this._evteFen = evteFen;
            this._applicationProfile = applicationProfile;

            this._genericPlugin = this._evteFen.PluginManager.GetGenericPlugin();

            this._pluginActionsBuilder = new ApplicationModePluginActionsBuilder(evteFen);

            // A native plugin counts only if the application names one and that plugin has a mode
            // or sub-mode matching the layout mode. Otherwise nativePluginMode stays null, which
            // later turns off mode filtering of macros.
            Plugin nativePlugin       = application.NativePluginName != null ? evteFen.PluginManager.GetPlugin(application.NativePluginName) : null;
            var    nativePluginMode   = nativePlugin?.GetModeOrSubMode(layoutMode.ModeName);
            var    addNativePlugin    = nativePlugin != null && nativePluginMode != null;

            var genericActions = new ApplicationModePluginActions();

            // Each call returns a new list, which is why the default plugin's actions can be
            // appended to these lists below.
            genericActions.PluginCommands         = this.GetGenericActions(deviceType, nativePlugin, true);
            genericActions.PluginAdjustments      = this.GetGenericActions(deviceType, nativePlugin, false);
            genericActions.ProfileCommandTemplates    = this.GetGenericProfileActions(deviceType, true);
            genericActions.ProfileAdjustmentTemplates = this.GetGenericProfileActions(deviceType, false);

            // Only the default plugin's first mode is merged, and it goes into the generic entry
            // rather than a separate one, so its actions share the generic super group name and
            // sorting.
            var defaultPlugin = this._evteFen.PluginManager.GetDefaultPlugin();
            if (defaultPlugin != null && defaultPlugin.Modes.Length > 0)
            {
                var defaultPluginMode = defaultPlugin.Modes[0];
                var defaultModeActions = this._pluginActionsBuilder.Build(deviceType, defaultPlugin, defaultPluginMode);

                genericActions.PluginCommands.AddRange(defaultModeActions.PluginCommands);
                genericActions.PluginAdjustments.AddRange(defaultModeActions.PluginAdjustments);
                genericActions.ProfileCommandTemplates.AddRange(defaultModeActions.ProfileCommandTemplates);
                genericActions.ProfileAdjustmentTemplates.AddRange(defaultModeActions.ProfileAdjustmentTemplates);                
            }

            // Grouping and sorting run after the merge so the default plugin's actions are ordered
            // together with the generic ones.
            genericActions.SetSuperGroupName(ApplicationProfileManager.ActionCategorySuperGroupName);
            genericActions.Sort();

            this.PluginActions.Add(GenericActions.PluginName, genericActions);

            // The default plugin is skipped here because its first mode already went into the
            // generic entry above.
            if (addNativePlugin && !ServiceStrings.IsDefaultPlugin(nativePlugin))
            {
                this.AddPluginActions(deviceType, nativePlugin, nativePluginMode);
            }

            foreach (var nativePluginName in applicationProfile.AdditionalNativePluginNames)
            {
                if (ServiceStrings.IsDefaultPluginName(nativePluginName)) { continue; }
                // Checked before the lookup so a plugin already added as the native plugin is not
                // built twice.
                if (this.PluginActions.ContainsKey(nativePluginName)) { continue; }
                if (!evteFen.PluginManager.TryGetPlugin(nativePluginName, out Plugin plugin) || plugin.Modes.Length == 0) { continue; }

                // Additional plugins always use their first mode. Unknown names and plugins with
                // no modes are skipped.
                this.AddPluginActions(deviceType, plugin, plugin.Modes[0]);
            }

            // The explicit profile command and adjustment lists come first, followed by the
            // wrapped profile actions.
            this.ProfileCommands.AddRange(applicationProfile.ProfileCommands);
            this.ProfileAdjustments.AddRange(applicationProfile.ProfileAdjustments);
            // Command-type and adjustment-type profile actions are wrapped into their own lists.
            this.ProfileCommands.AddRange(applicationProfile.ProfileActions.Where(a => a.IsCommand).Select(a => new ApplicationAction(a)));
            this.ProfileAdjustments.AddRange(applicationProfile.ProfileActions.Where(a => !a.IsCommand).Select(a => new ApplicationAction(a)));

            // When nativePluginMode is null its name is null too, and GetUserActions then keeps
            // every macro.
            this.UserCommands    = this.GetUserCommands(applicationProfile, nativePluginMode?.Name);
            this.UserAdjustments = this.GetUserAdjustments(applicationProfile, nativePluginMode?.Name);
        }

        /// <summary>
        /// Builds the generic plugin's non-profile actions supported by deviceType, expanding each
        /// parameterised action into one entry per parameter. Any exception is logged and the list
        /// built so far is returned, so the caller may get partial results instead of an error.
        /// nativePlugin is used only in the log message.
        /// </summary>
        private List<ApplicationAction> GetGenericActions(DeviceType deviceType, Plugin nativePlugin, bool isCommand)
        {
            var genericCommands = new List<ApplicationAction>();

            try
            {
                var genericActions = GenericActions.GetActions(isCommand).Where(a => a.IsProfileAction ? false : a.IsDeviceSupported(deviceType));

                foreach (var action in genericActions)
                {
                    if (HiddenActionNames.ContainsNoCase(action.Name))
                    {
                        continue;
                    }

                    if (action.HasParameter)
                    {
                        // A parameterised action with no known parameters yields no entries at
                        // all.
                        var parameters = GenericActions.GetActionParameters(action.Name) ?? Array.Empty<PluginActionParameter>();

                        foreach (var parameter in parameters)
                        {
                            var actionWithParameter = new ApplicationAction(GenericActions.PluginName, action, parameter);
                            genericCommands.Add(actionWithParameter);
                        }
                    }
                    else
                    {
                        var actionWithoutParameter = new ApplicationAction(GenericActions.PluginName, action);
                        genericCommands.Add(actionWithoutParameter);
                    }
                }

                // Command lists also get a reset command for each supported adjustment that has a
                // reset. For example, an adjustment with HasReset and three parameters adds three
                // reset commands.
                if (isCommand)
                {
                    var genericResetActions = GenericActions.GetActions(isCommand: false).Where(a => a.IsProfileAction ? false : a.IsDeviceSupported(deviceType) && a.HasReset);

                    foreach (var action in genericResetActions)
                    {
                        if (HiddenActionNames.ContainsNoCase(action.Name))
                        {
                            continue;
                        }

                        if (action.HasParameter)
                        {
                            var parameters = GenericActions.GetActionParameters(action.Name) ?? Array.Empty<PluginActionParameter>();

                            foreach (var parameter in parameters)
                            {
                                var actionWithParameter = new ApplicationAction(GenericActions.PluginName, action.CreateResetAction(), parameter);
                                genericCommands.Add(actionWithParameter);
                            }
                        }
                        else
                        {
                            var actionWithoutParameter = new ApplicationAction(GenericActions.PluginName, action.CreateResetAction());
                            genericCommands.Add(actionWithoutParameter);
                        }
                    }
                }

                // This compares enum order, so folders and dynamic actions appear only for
                // TwelveByFour and the device types declared after it.
                if (deviceType >= DeviceType.TwelveByFour)
                {
                    if (isCommand)
                    {
                        // Folders the device doesn't support are left out; supported ones become
                        // command entries in the COMMAND_FOLDERS category.
                        var folders = this._evteFen.PluginManager.GetCommandFolders(GenericActions.PluginName);
                        foreach (var folder in folders)
                        {
                            if (folder.IsDeviceSupported(deviceType))
                            {
                                genericCommands.Add(new ApplicationAction(GenericActions.PluginName, ActionCatagory.COMMAND_FOLDERS, folder.Name, folder.DisplayName, folder.Description, folder.GroupName, folder.SuperGroupName, true));
                            }
                        }

                        var dynamicFolders = this._evteFen.PluginManager.GetDynamicFolders(GenericActions.PluginName);
                        genericCommands.AddRange(dynamicFolders.GetButtonActions());
                    }

                    var dynamicActions = this._evteFen
                        .PluginManager.GetDynamicActions(GenericActions.PluginName, isCommand)
                        .Where(c => c.IsDeviceSupported(deviceType));

                    foreach (var dynamicAction in dynamicActions)
                    {
                        // Parameterised dynamic actions whose parameters can't be read are dropped
                        // without a log entry.
                        if (dynamicAction.HasParameter)
                        {
                            if (dynamicAction.TryGetParameters(out var parameters))
                            {
                                foreach (var parameter in parameters)
                                {
                                    genericCommands.Add(new ApplicationAction(GenericActions.PluginName, dynamicAction, parameter));
                                }
                            }
                        }
                        else
                        {
                            genericCommands.Add(new ApplicationAction(GenericActions.PluginName, dynamicAction));
                        }
                    }
                }

                // Localization runs on the whole list at the end, so it covers the folder, reset
                // and dynamic entries too.
                this.TranslateActions(this._genericPlugin, genericCommands);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Failed to get generic plugin command(s) - deviceType:{deviceType}, nativePlugin:{nativePlugin?.Name}, isCommand:{isCommand}");
            }

            return genericCommands;
        }

        /// <summary>
        /// Returns the generic plugin's profile actions supported by deviceType, which become the
        /// profile templates. Unlike GetGenericActions, parameters are not expanded. On error the
        /// partial list is returned.
        /// </summary>
        private List<ApplicationAction> GetGenericProfileActions(DeviceType deviceType, bool isCommand)
        {
            var genericCommands = new List<ApplicationAction>();

            try
            {
                // This filter is the inverse of the one in GetGenericActions, so non-profile
                // actions are excluded here.
                var genericActions = GenericActions.GetActions(isCommand).Where(a => !a.IsProfileAction ? false : a.IsDeviceSupported(deviceType));

                foreach (var action in genericActions)
                {
                    var actionWithoutParameter = new ApplicationAction(GenericActions.PluginName, action);
                    genericCommands.Add(actionWithoutParameter);
                }

                this.TranslateActions(this._genericPlugin, genericCommands);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Failed to get profile action template(s)");
            }

            return genericCommands;
        }

        private void AddPluginActions(DeviceType deviceType, Plugin plugin, PluginMode mode)
        {
            // The first registration wins; a later call for the same plugin name does nothing,
            // even with a different mode.
            if (this.PluginActions.ContainsKey(plugin.Name))
            {
                return;
            }

            var pluginActions = this._pluginActionsBuilder.Build(deviceType, plugin, mode);

            this.PluginActions.Add(plugin.Name, pluginActions);
        }

        private void TranslateActions<T>(Plugin plugin, List<T> commands) where T : ApplicationAction
        {
            // Without localization, names and descriptions are left as they are.
            if (plugin.Localization == null) { return; }

            foreach (var cmd in commands)
            {
                // Group and display names go through their own localizers, while the description
                // is passed to GetString.
                cmd.GroupName       = plugin.Localization.LocalizeGroupName(cmd.GroupName);
                cmd.DisplayName     = plugin.Localization.LocalizeDisplayName(cmd.DisplayName);
                cmd.Description     = plugin.Localization.GetString(cmd.Description);
            }
        }

        private IEnumerable<ApplicationAction> GetUserCommands(ApplicationProfile applicationProfile, String nativePluginModeName)
        {
            return this.GetUserActions(applicationProfile.MacroCommands, COMMAND_MACRO, nativePluginModeName, isCommand: true);
        }

        private IEnumerable<ApplicationAction> GetUserAdjustments(ApplicationProfile applicationProfile, String nativePluginModeName)
        {
            return this.GetUserActions(applicationProfile.MacroAdjustments, ADJUSTMENT_MACRO, nativePluginModeName, isCommand: false);
        }

        /// <summary>
        /// Turns profile macros into actions whose name combines actionName with the macro name.
        /// When a mode name is given, a macro is kept if its SupportedModes is null or empty, or
        /// lists that mode via ContainsNoCase. For mode "Edit", a macro with SupportedModes
        /// ["Library"] is skipped and one with no modes is kept. Errors are logged and the partial
        /// list is returned.
        /// </summary>
        private IEnumerable<ApplicationAction> GetUserActions<T>(List<T> collection, String actionName, String nativePluginModeName, Boolean isCommand) where T : ApplicationProfileMacro
        {
            var actions = new List<ApplicationAction>();

            try
            {
                var filterByMode = !String.IsNullOrEmpty(nativePluginModeName);

                foreach (var cmd in collection)
                {
                    if (filterByMode)
                    {
                        if (cmd.SupportedModes != null && cmd.SupportedModes.Count > 0 && !cmd.SupportedModes.ContainsNoCase(nativePluginModeName)) { continue; }
                    }

                    var action = new ApplicationAction(ActionString.ToString(actionName, cmd.Name), cmd.DisplayName, cmd.Description, cmd.GroupName, cmd.SuperGroupName, isCommand);
                    actions.Add(action);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Failed to get user actions - isCommand:{isCommand}");
            }

            return actions;
        }

        /// <summary>
        /// Collects command images at width 90 without cropping: first from every plugin entry,
        /// then from user macros, then from profile commands. Names already present are not
        /// redrawn, so an earlier source wins when names are shared.
        /// </summary>
        public virtual Dictionary<String, String> GetActionImages90()
        {
            var actionImages = new Dictionary<String, String>();

            foreach (var pluginActions in this.PluginActions.Values)
            {
                this.GetActionImages(pluginActions.PluginCommands, PluginImageSize.Width90, actionImages, ActionImageBuilderFlags.NoCropping);
                this.GetActionImages(pluginActions.ProfileCommandTemplates, PluginImageSize.Width90, actionImages, ActionImageBuilderFlags.NoCropping);
            }

            this.GetActionImages(this.UserCommands, PluginImageSize.Width90, actionImages, ActionImageBuilderFlags.NoCropping);

            this.GetActionImages(this.ProfileCommands, PluginImageSize.Width90, actionImages, ActionImageBuilderFlags.NoCropping);

            // The unknown and empty entries are set by indexer after the loops, so they replace
            // any image collected under those names and always map to an empty bitmap.
            actionImages[ActionString.ToString(PluginActionHelper.UNKNOWN_ACTION_NAME)] = ApplicationProfileImages.GetEmptyBitmap(PluginImageSize.Width90, BitmapRotation.Rotation0).ToBase64String();

            actionImages[ActionString.ToString(PluginActionHelper.EMPTY_ACTION_NAME)] = ApplicationProfileImages.GetEmptyBitmap(PluginImageSize.Width90, BitmapRotation.Rotation0).ToBase64String();

            return actionImages;
        }

        /// <summary>
        /// Does the same as GetActionImages90 for adjustments, at width 60 with no flags, so
        /// cropping is not turned off.
        /// </summary>
        public virtual Dictionary<String, String> GetActionImages60()
        {
            var actionImages = new Dictionary<String, String>();

            foreach (var pluginActions in this.PluginActions.Values)
            {
                this.GetActionImages(pluginActions.PluginAdjustments,         PluginImageSize.Width60, actionImages, ActionImageBuilderFlags.None);
                this.GetActionImages(pluginActions.ProfileAdjustmentTemplates, PluginImageSize.Width60, actionImages, ActionImageBuilderFlags.None);
            }

            this.GetActionImages(this.UserAdjustments, PluginImageSize.Width60, actionImages, ActionImageBuilderFlags.None);
            this.GetActionImages(this.ProfileAdjustments, PluginImageSize.Width60, actionImages, ActionImageBuilderFlags.None);

            actionImages[ActionString.ToString(PluginActionHelper.EMPTY_ADJUSTMENT_NAME)] = ApplicationProfileImages.GetEmptyBitmap(PluginImageSize.Width60, BitmapRotation.Rotation0).ToBase64String();
            actionImages[ActionString.ToString(PluginActionHelper.UNKNOWN_ADJUSTMENT_NAME)] = ApplicationProfileImages.GetEmptyBitmap(PluginImageSize.Width60, BitmapRotation.Rotation0).ToBase64String();

            return actionImages;
        }

        /// <summary>
        /// Adds an image for each action name not already in actionImages; a null image leaves the
        /// name absent. Each action has its own try block, so one failure is logged and the
        /// remaining actions still get images.
        /// </summary>
        protected void GetActionImages(IEnumerable<ApplicationAction> actions, PluginImageSize imageSize, Dictionary<String, String> actionImages, ActionImageBuilderFlags flags)
        {
            foreach (var action in actions)
            {
                try
                {
                    if (!actionImages.ContainsKey(action.Name))
                    {
                        var image = this.GetActionImage(action.Name, imageSize, flags);
                        if (image != null)
                        {
                            actionImages[action.Name] = image;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, "Failed to get action image for '" + action.Name + "'");
                }
            }
        }

        /// <summary>
        /// Renders one action into Base64 and falls back to the unknown bitmap when
        /// CreateActionImage returns null. IgnoreOverlay and SkipReadingProp are always added to
        /// the caller's flags. On an exception it logs and returns null, which GetActionImages
        /// treats as no image.
        /// </summary>
        public String GetActionImage(String actionName, PluginImageSize imageSize, ActionImageBuilderFlags flags)
        {
            try
            {
                // The using block disposes the bitmap once it has been converted to a string.
                using (var bmpImage = ApplicationProfileImages.CreateActionImage(this._evteFen, this._applicationProfile, actionName, imageSize, BitmapRotation.Rotation0, flags | ActionImageBuilderFlags.IgnoreOverlay | ActionImageBuilderFlags.SkipReadingProp) ?? ApplicationProfileImages.GetUnknownBitmap(imageSize, BitmapRotation.Rotation0))
                    return bmpImage.ToBase64String();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"GetActionImage(): Failed to create action bitmap for '{actionName}'");
                return null;
            }
        }
    }
}
