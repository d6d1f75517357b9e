/*
 * Handles configuration-window requests about application profiles: resetting them, building
 * previews, action images, colours, symbols and wheel images, reading and writing settings,
 * managing additional native plugins, and creating or deleting macro commands. Most handlers
 * resolve a profile with GetApplicationProfile, read more parameters from the same request, then
 * call the profile itself, the EvteFen managers or ApplicationProfileImages. A handler either
 * returns a result object or throws ZalbevanException with an error code. The Include helpers,
 * RemoveNonCustmizableLayoutModes and IncludeDynamicPages change a profile in place instead of
 * answering a request. Image builders catch per-item failures and log them, so one bad action or
 * wheel page does not fail the whole reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalbevan.Devices.Zalbevan2Devices;

namespace EvteFen
{
    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        private object ResetDeviceApplicationProfiles(ZalbevanMessageRequest request)
        {
            // A null array and an empty array are rejected the same way, so the caller must name
            // at least one device type.
            var deviceTypes = request.GetDataAsArray<DeviceType>();
            switch (deviceTypes)
            {
                case null:
                case { Length: 0 }:
                    throw new ZalbevanException($"Failed to reset application profiles, no device types discovered.", ZalbevanErrorCodes.InvalidParameters);

                default:
                    // Each device type is reset in array order; true is returned only after the
                    // loop finishes.
                    foreach (var deviceType in deviceTypes)
                    {
                        EvteFen.ProfileManager.ResetApplications(deviceType);
                    }
                    return true;
            }
        }

        private object GetDefaultProfilePreview(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var mode = request.GetMode();
            // This asks the profile manager for a preview by device, application and mode, unlike
            // GetProfilePreview, which asks the resolved profile for its own preview.
            if (EvteFen.ProfileManager.TryGetApplicationProfilePreview(deviceType, applicationName, mode, out var preview))
            {
                return preview;
            }
            throw new ZalbevanException("Failed to get current profile preview.", ZalbevanErrorCodes.NotFound);
        }

        private object GetProfilePreview(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            return profile.TryGetPreview(EvteFen, out var preview)
                ? preview
                : throw new ZalbevanException("Failed to get current profile preview.", ZalbevanErrorCodes.NotFound);
        }

        private object GetProfileActionImages(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var actionNames = request.GetDataAsStringArray();
            // A single state is fetched once and shared by every requested action below.
            var state = EvteFen.StateManager.GetAnyProfileState(profile);
            var imageSize = request.GetImageSize();
            var addBorder = request.GetAddBorder(imageSize);
            var images = new Dictionary<string, string>();
            // The flags depend only on device type and border choice, so they are built once
            // outside the loop.
            var buildFlags = GetProfileActionImageFlags(profile.DeviceType, addBorder);
            foreach (var actionName in actionNames)
            {
                // Keys are the requested action names; a repeated name overwrites its earlier
                // entry.
                images[actionName] = GetProfileActionImageBase64(profile, state, actionName, imageSize, buildFlags);
            }
            return images;
        }

        private ActionImageBuilderFlags GetProfileActionImageFlags(DeviceType deviceType, bool addBorder)
        {
            // Zalbevan72 devices get only a status icon; the border flag is ignored for them. Other
            // devices always get gradient, symbol and action name, plus a border when requested.
            return deviceType.IsZalbevan72()
                ? ActionImageBuilderFlags.StatusIcon
                : (addBorder ? ActionImageBuilderFlags.Border : 0) | ActionImageBuilderFlags.Gradient | ActionImageBuilderFlags.Symbol | ActionImageBuilderFlags.ActionName;
        }

        private string GetProfileActionImageBase64(ApplicationProfile profile, ProfileState state, string actionName, PluginImageSize imageSize, ActionImageBuilderFlags flags)
        {
            try
            {
                var image = ApplicationProfileImages.CreateActionImage(EvteFen, profile, state, actionName, imageSize, BitmapRotation.Rotation0, flags);
                // A null image and a thrown exception both return basePath, so each requested
                // action still gets an entry in the caller's dictionary.
                return image == null ? basePath : image.ToBase64String();
            }
            catch (Exception exception)
            {
                // The failure is only logged as a warning and not rethrown.
                Tracer.Warning(exception, $"Failed to build image preview for action {actionName}.");
                return basePath;
            }
        }

        private object GetDefaultProfileActionImage(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            PluginImageSize imageSize = request.GetImageSize();

            // Zalbevan70 devices add a status icon on top of the flags built below.
            var heightFlag = profile.DeviceType.IsZalbevan70() ? ActionImageBuilderFlags.StatusIcon : ActionImageBuilderFlags.None;

            // Border and Gradient are exclusive here. For example, a Zalbevan70 at Width60 gets
            // StatusIcon, Border, Symbol and ActionName, while another device at another size gets
            // Gradient, Symbol and ActionName.
            var flags = heightFlag
                        | (imageSize == PluginImageSize.Width60 ? ActionImageBuilderFlags.Border : ActionImageBuilderFlags.Gradient)
                        | ActionImageBuilderFlags.Symbol
                        | ActionImageBuilderFlags.ActionName;

            // The empty-bitmap fallback means image is non-null when it reaches the using block.
            var image = ApplicationProfileImages.CreateActionImage(EvteFen, profile, actionName, imageSize, BitmapRotation.Rotation0, flags)
                        ?? ApplicationProfileImages.GetEmptyBitmap(imageSize, BitmapRotation.Rotation0);

            // The bitmap is disposed once it has been turned into a base64 string.
            using (image)
            {
                return image.ToBase64String();
            }
        }

        private object GetProfileActionSymbols(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            // The reply is null when the symbol lookup reports failure.
            return ProfileSymbolExtensions.GetActionSymbolsBase64Strings(profile, EvteFen.PluginManager, out var symbols) ? symbols : null;
        }

        private object GetUniqueProfileActionSymbols(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            // On success the reply has three parts: the action map, the symbol map and the default
            // action symbol as base64. On failure it is null.
            return ProfileSymbolExtensions.GetUniqueActionSymbolsBase64Strings(profile, EvteFen.PluginManager, out var actionMap, out var symbolMap)
                        ? new
                        {
                            ActionMap = actionMap,
                            SymbolMap = symbolMap,
                            DefaultSymbol = PluginActionSymbols.DefaultActionSymbolBase64
                        }
                        : null;
        }

        private object GetProfileActionColors(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var actionNames = request.GetDataAsStringArray();
            var state = EvteFen.StateManager.GetAnyProfileState(profile);
            var colors = new Dictionary<string, object>();
            foreach (var actionName in actionNames)
            {
                // All three colours come from the same profile state fetched above.
                colors[actionName] = new
                {
                    Foreground = ApplicationProfileImages.GetActionForegroundColor(EvteFen, state, actionName),
                    Background = ApplicationProfileImages.GetActionBackgroundColor(EvteFen, state, actionName),
                    Text = ApplicationProfileImages.GetActionTextColor(EvteFen, state, actionName)
                };
            }
            return colors;
        }

        private object GetProfileWheelPageImages(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            return GetWheelImages(profile);
        }

        /// <summary>
        /// Remove layout modes that are not customizable and have no settings.
        /// </summary>
        private void RemoveNonCustmizableLayoutModes(ApplicationProfile profile)
        {
            // The plugin is used only as a gate: if the native plugin is unknown, the layout modes
            // are left as they are.
            var plugin = EvteFen.PluginManager.GetPlugin(profile.NativePluginName);
            if (plugin == null)
            {
                return;
            }
            // Every layout mode is cast to ProfileLayoutMode20, so a mode of another type makes
            // the cast throw.
            profile.Layout.LayoutModes = profile.Layout.LayoutModes.Where(lm => ((ProfileLayoutMode20)lm).IsCustomizableOrHasSettings).ToList();
        }

        private void IncludeProfileImages(SupportedApplication application, ApplicationProfile profile)
        {
            // Both dictionaries are replaced, so images from an earlier call are dropped before
            // the modes are walked.
            profile.ActionImages90 = new Dictionary<string, string> { };
            profile.ActionImages60 = new Dictionary<string, string> { };
            foreach (var modeName in profile.Layout.LayoutModes)
            {
                var modeActions = new ApplicationModeActions20(EvteFen, application.DeviceType, application, profile, modeName);
                foreach (var pair in modeActions.GetActionImages90())
                {
                    // When two modes give an image for the same action, the later mode's image
                    // wins.
                    profile.ActionImages90[pair.Key] = pair.Value;
                }
                foreach (var pair in modeActions.GetActionImages60())
                {
                    profile.ActionImages60[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// This writes into profile.ActionImages90 without creating it, so IncludeProfileImages or
        /// another assignment must run first.
        /// </summary>
        private void IncludeImagesForMissingActions(SupportedApplication application, ApplicationProfile profile)
        {
            foreach (var modeName in profile.Layout.LayoutModes)
            {
                // Modes that are not ProfileLayoutMode20 have no touch or encoder pages here and
                // are skipped.
                if (modeName is ProfileLayoutMode20 modeName20)
                {
                    var modeActions = new ApplicationModeActions20(EvteFen, application.DeviceType, application, profile, modeName);

                    // Binding actions in touch buttons
                    foreach (var touchPage in modeName20.TouchPages)
                    {
                        foreach (var controlForPlugin in touchPage.Controls)
                        {
                            // Only the press action of a touch control is considered.
                            var actionName = controlForPlugin.GetAction(DeviceControlActionType.Press);

                            // Only add it if image has not already been added!
                            if (!string.IsNullOrEmpty(actionName) && !profile.ActionImages90.ContainsKey(actionName))
                            {
                                // Touch-button images are built at Width60 with only a border and
                                // stored in ActionImages90.
                                var actionImage = modeActions.GetActionImage(actionName, PluginImageSize.Width60, ActionImageBuilderFlags.Border);
                                if (!string.IsNullOrEmpty(actionImage))
                                {
                                    profile.ActionImages90[actionName] = actionImage;
                                }
                            }
                        }
                    }

                    // Binding actions in encoder buttons
                    foreach (var encoderPage in modeName20.EncoderPages)
                    {
                        foreach (var control in encoderPage.Controls)
                        {
                            // This local function captures the current control, profile and
                            // modeActions, so one body serves both press and turn actions.
                            void CacheActionImage60(DeviceControlActionType actionType)
                            {
                                var actionName = control.GetAction(actionType);

                                // Only add it if image has not already been added!
                                if (!string.IsNullOrEmpty(actionName) && !profile.ActionImages90.ContainsKey(actionName))
                                {
                                    // Encoder images use Symbol and ActionName without a border,
                                    // unlike the touch-button images above.
                                    var actionImage = modeActions.GetActionImage(actionName, PluginImageSize.Width60, ActionImageBuilderFlags.Symbol | ActionImageBuilderFlags.ActionName);
                                    if (!string.IsNullOrEmpty(actionImage))
                                    {
                                        profile.ActionImages90[actionName] = actionImage;
                                    }
                                }
                            }

                            // Press is cached before Turn. If both name the same action, the
                            // ContainsKey check keeps the press image.
                            CacheActionImage60(DeviceControlActionType.Press);
                            CacheActionImage60(DeviceControlActionType.Turn);
                        }
                    }

                }
            }
        }

        private void IncludeLayoutModeActions(SupportedApplication application, ApplicationProfile profile, ProfileLayoutMode layoutMode)
        {
            // A fresh actions object is built and attached, replacing whatever the mode held
            // before.
            ApplicationModeActions20 modeActions = new ApplicationModeActions20(EvteFen, application.DeviceType, application, profile, layoutMode);
            layoutMode.Actions = modeActions;
        }

        private Dictionary<string, string> GetWheelImages(ApplicationProfile profile)
        {
            var wheelImages = new Dictionary<string, string>();
            foreach (var modeName in profile.Layout.LayoutModes)
            {
                if (modeName is ProfileLayoutMode20 modeName20)
                {
                    // Read wheel icons from templates
                    foreach (var wheelPage in modeName20.WheelPages)
                    {
                        try
                        {
                            // A null wheel or a null image is skipped. Any exception is logged and
                            // the loop moves to the next wheel page.
                            var wheel = EvteFen.PluginManager.CreateWheelTool(profile.NativePluginName, wheelPage.TemplateName, wheelPage.Parameters, profile);
                            if (wheel != null)
                            {
                                using (var image = wheel.GetImage())
                                {
                                    if (image != null)
                                    {
                                        // Add throws on a duplicate page name. The catch below
                                        // logs it, and the first page's image is kept.
                                        wheelImages.Add(wheelPage.Name, image.ToBase64String());
                                    }
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            Tracer.Warning(exception, $"Failed to read image from wheel template {wheelPage.TemplateName}.");
                        }
                    }
                }
            }
            return wheelImages;
        }

        /// <summary>
        /// Each layout mode may dynamically include buttons and encoders
        /// </summary>
        private void IncludeDynamicPages(ApplicationProfile profile)
        {
            foreach (var layoutMode in profile.Layout.LayoutModes)
            {
                // The lists are reset on every call, so repeated calls do not pile up pages.
                layoutMode.DynamicButtonPages = new List<PluginDynamicButtonPage>();
                layoutMode.DynamicEncoderPages = new List<PluginDynamicEncoderPage>();

                if (profile.HasNativePlugin)
                {
                    // The native plugin is queried with the mode's name, while additional plugins
                    // get null for the mode name.
                    this.AddDynamicPages(profile.NativePluginName, layoutMode.ModeName, layoutMode);
                }

                foreach (var pluginName in profile.AdditionalNativePluginNames)
                {
                    this.AddDynamicPages(pluginName, null, layoutMode);
                }
            }
        }

        #region Settings

        private object GetProfileSetting(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var settingName = request.GetSettingName();
            var defaultValue = request.GetDefaultValue();
            // A missing setting with a supplied default returns that default. A missing setting
            // with a null default throws NotFound.
            return profile.TryGetProfileSetting(settingName, out var value)
                ? value
                : defaultValue ?? throw new ZalbevanException($"Failed to obtain value for setting {settingName}", ZalbevanErrorCodes.NotFound);
        }

        private object SetProfileSetting(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var settingName = request.GetSettingName();
            var value = request.GetSettingValue();
            return profile.SetProfileSetting(settingName, value);
        }

        private object DeleteProfileSetting(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var settingName = request.GetSettingName();
            return profile.DeleteProfileSetting(settingName);
        }

        #endregion Settings

        #region Additional native plugins

        private object GetAdditionalNativePlugins(ZalbevanMessageRequest request)
        {
            // DeviceType.None is used when the request gives no device type.
            var deviceType = request.GetDeviceType(DeviceType.None);

            var handler = new Func<Plugin, PluginInfoModel>(plugin => new PluginInfoModel(plugin, EvteFen));
            // Select is deferred, so the PluginInfoModel objects are created only when the result
            // is enumerated.
            return EvteFen.PluginManager.GetAdditionalPlugins(deviceType).Select(handler);
        }

        private object SetAdditionalNativePlugins(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);

            var pluginNames = request.GetDataAsStringArray();
            // Only null is rejected here; an empty array passes on to the profile.
            if (pluginNames == null)
            {
                throw new ZalbevanException("Missing plugin names", ZalbevanErrorCodes.InvalidParameters);
            }

            // Every resolved plugin is checked before SetAdditionalNativePlugins runs, so a
            // rejected plugin throws before the profile is changed.
            var plugins = EvteFen.PluginManager.GetPlugins(pluginNames);
            foreach (var plugin in plugins)
            {
                if (!EvteFen.PluginManager.IsPluginSupportedByDevice(plugin, profile.DeviceType))
                {
                    throw new ZalbevanException($"Additional plugin is not supported by device type {profile.DeviceType}: {plugin.Name}", ZalbevanErrorCodes.InvalidParameters);
                }
                if (!plugin.CanBeUsedAsAdditionalPlugin)
                {
                    throw new ZalbevanException($"Plugin cannot be used as an additional plugin: {plugin.Name}", ZalbevanErrorCodes.InvalidParameters);
                }
            }
            // A false result from the profile is reported as Unexpected.
            return profile.SetAdditionalNativePlugins(pluginNames) ? true : throw new ZalbevanException("Failed to add additional plugins", ZalbevanErrorCodes.Unexpected);
        }

        private object GetAdditionalPluginActions(ZalbevanMessageRequest request)
        {
            var pluginNames = request.GetDataAsStringArray();
            var deviceType = request.GetDeviceType(DeviceType.None);

            var builder = new ApplicationModePluginActionsBuilder(EvteFen);
            var actions = new Dictionary<string, ApplicationModePluginActions>();
            foreach (var pluginName in pluginNames)
            {
                if (!EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
                {
                    throw new ZalbevanException("Failed to find plugin with name {pluginName}.", ZalbevanErrorCodes.NotFound);
                }
                // Only single-mode plugins are accepted, which makes Modes[0] that one mode.
                if (!plugin.HasOnlyOneMode())
                {
                    throw new ZalbevanException($"Additional plugins must have exactly one mode.", ZalbevanErrorCodes.NotFound);
                }
                // Results are keyed by plugin.Name, so a name listed twice yields one entry.
                actions[plugin.Name] = builder.Build(deviceType, plugin, plugin.Modes[0]);
            }
            return actions;
        }

        #endregion Additional native plugins

        #region Plugin profile data (2.0)

        private object GetPluginProfileData2(ZalbevanMessageRequest request)
        {
            // The application, profile and plugin are all resolved from the request and passed to
            // the catalog the reply wraps.
            var application = GetApplication(request);

            var profile = GetApplicationProfile(request);
            var plugin = GetPlugin(request);
            return new PluginProfileDataResponse(new ActionCatalog(EvteFen, application, profile, plugin));
        }

        #endregion Plugin profile data (2.0)

        private object AddAdditionalNativePlugin(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var plugin = GetPlugin(request);
            // The plugin's CanBeUsedAsAdditionalPlugin flag is checked before the profile is
            // touched. Device support is not checked here, unlike SetAdditionalNativePlugins.
            return plugin.CanBeUsedAsAdditionalPlugin
                    ? profile.AddAdditionalNativePlugin(plugin.Name)
                    : throw new ZalbevanException($"Plugin cannot be used as an additional plugin: {plugin.Name}", ZalbevanErrorCodes.InvalidParameters);
        }

        private object RemoveAdditionalNativePlugin(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var pluginName = request.GetPluginName();
            return profile.RemoveAdditionalNativePlugin(pluginName);
        }

        private object CreateMacroCommand(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var command = request.GetDataAsObject<ApplicationProfileMacroCommand>();
            // The macro is created first to get its name and then filled from the request data.
            // The name is returned whatever ModifyMacroCommand reports.
            var macroCommandName = profile.CreateMacroCommand();
            profile.ModifyMacroCommand(macroCommandName, command);
            return macroCommandName;
        }

        private object CreateMacroCommand2(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            // CreateMacro2 receives the profile's create and modify methods as delegates, together
            // with a label for this operation.
            return this.CreateMacro2<ApplicationProfileMacroCommand>(request, profile, "Create Macro Command", profile.CreateMacroCommand, profile.ModifyMacroCommand);
        }

        private object CreateMacroMultiCommand(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var command = request.GetDataAsObject<ApplicationProfileMacroMultiCommand>();
            var macroCommandName = profile.CreateMacroMultiCommand();
            profile.ModifyMacroCommand(macroCommandName, command);
            return macroCommandName;
        }

        private object CreateMacroMultiCommand2(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var model = request.GetDataAsObject<ActionIconContainer>();
            // Both a missing model and a model without a macro throw MissingParameters before
            // anything is created.
            if (model?.Macro == null)
            {
                throw new ZalbevanException("Failed to create macro multi command, no data provided.", ZalbevanErrorCodes.MissingParameters);
            }

            var macroCommandName = profile.CreateMacroMultiCommand();
            // If filling the macro fails, the newly created macro is deleted first so no empty
            // macro is left in the profile.
            if (!profile.ModifyMacroCommand(macroCommandName, model.Macro))
            {
                profile.DeleteMacroAction(macroCommandName);
                throw new ZalbevanException($"Failed to create macro multi command.", ZalbevanErrorCodes.Unexpected);
            }

            if (model.ActionIcons != null && model.ActionIcons.Count > 0)
            {
                foreach (var i in model.ActionIcons)
                {
                    // Entries with an empty key or a null icon are skipped silently.
                    if (string.IsNullOrEmpty(i.Key) || i.Value == null)
                    {
                        continue;
                    }
                    // Each icon's action name joins the generic plugin name, the multi-macro
                    // command name, the new macro name and the icon key.
                    var actionName = ActionString.ToString(CommonStrings.GenericPluginName, GenericCommands.GenericMultiMacroCommandName, macroCommandName, i.Key);
                    profile.SetActionIcon(actionName, i.Value);
                }
            }

            // The same parts without an icon key form the display name returned to the caller.
            var serviceUri = ActionString.ToString(CommonStrings.GenericPluginName, GenericCommands.GenericMultiMacroCommandName, macroCommandName);
            return new { MacroCommandName = macroCommandName, CommandDisplayName = serviceUri };
        }

        private object DeleteMacroCommand(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var macroActionName = request.GetMacroName();
            // The profile's own delete result is returned as the reply.
            return profile.DeleteMacroCommand(macroActionName);
        }
    }
}
