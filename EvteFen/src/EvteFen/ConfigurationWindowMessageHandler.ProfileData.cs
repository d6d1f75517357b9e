/*
 * Handles configuration-window requests about application profiles: resetting them, building
 * previews, rendering action images, symbols, colors and wheel images, reading and writing profile
 * settings, managing additional native plugins, and creating or deleting macros. Most handlers
 * resolve the target profile with GetApplicationProfile(request), read their parameters from the
 * request, and delegate to the profile or to the ProfileManager, StateManager or PluginManager on
 * this.EvteFen. The handler's return value is the reply, and failures are raised as
 * ZalbevanException with an error code. The helpers that take a profile instead of a request
 * change that profile in place, per layout mode. IncludeImagesForMissingActions expects
 * ActionImages90 to be non-null, which IncludeProfileImages ensures.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Zalbevan.Devices.Zalbevan2Devices;

public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
{
    /// <summary>
    /// Rejects a missing or empty device array before any reset is done. Devices are then reset in
    /// array order, so a repeated device is reset twice. An exception from ResetApplications stops
    /// the loop and leaves the earlier devices already reset. Returns true only after every device
    /// has been processed.
    /// </summary>
    private Object ResetDeviceApplicationProfiles(ZalbevanMessageRequest request)
    {
        var devices = request.GetDataAsArray<DeviceType>();

        if (devices is null || devices.Length < 1)
        {
            throw new ZalbevanException("devices are empty", ZalbevanErrorCodes.InvalidData);
        }

        foreach (var device in devices)
        {
            this.EvteFen.ProfileManager.ResetApplications(device);
        }

        return true;
    }

    private Object GetDefaultProfilePreview(ZalbevanMessageRequest request)
    {
        var deviceType = request.GetDeviceType();
        var applicationName = request.GetApplicationName();
        // The extended application name is optional and is passed on as null when the request
        // lacks it.
        var extendedApplicationName = request.GetParameterString("_extendedApplicationName", null);

        // A false result from the profile manager becomes an InvalidData error instead of a null
        // reply.
        if (!this.EvteFen.ProfileManager.TryGetApplicationProfilePreview(deviceType, applicationName, extendedApplicationName, out var preview))
        {
            throw new ZalbevanException("Unable to generate default profile preview.", ZalbevanErrorCodes.InvalidData);
        }

        return preview;
    }

    /// <summary>
    /// Builds the preview from the profile the request names rather than from application defaults.
    /// A failure is reported with the same error message and code as GetDefaultProfilePreview.
    /// </summary>
    private Object GetProfilePreview(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);

        if (!profile.TryGetPreview(this.EvteFen, out var preview))
        {
            throw new ZalbevanException("Unable to generate default profile preview.", ZalbevanErrorCodes.InvalidData);
        }

        return preview;
    }

    /// <summary>
    /// Returns a map from action name to a Base64 image. One profile state and one set of flags are
    /// computed up front and shared by every action. A repeated action name overwrites the same
    /// key, so the map holds one entry per distinct name. An action whose image fails gets the
    /// fallback image, so one bad action does not fail the whole request.
    /// </summary>
    private Object GetProfileActionImages(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        var imageSize = request.GetImageSize();
        var addBorder = request.GetAddBorder(imageSize);
        var actionNames = request.GetDataAsStringArray();
        var state = this.EvteFen.StateManager.GetAnyProfileState(profile);
        var data = new Dictionary<String, String>();
        var flags = this.GetProfileActionImageFlags(profile.DeviceType, addBorder);

        foreach (var actionName in actionNames)
        {
            data[actionName] = this.GetProfileActionImageBase64(profile, state, actionName, imageSize, flags);
        }

        return data;
    }

    private ActionImageBuilderFlags GetProfileActionImageFlags(DeviceType deviceType, Boolean addBorder)
    {
        // Zalbevan72 images keep the action colors and ignore addBorder. Other devices get black on
        // white, with an optional border and the default symbol allowed.
        if (deviceType.IsZalbevan72())
        {
            return ActionImageBuilderFlags.ApplyColor
                    | ActionImageBuilderFlags.Compact;
        }
        else
        {
            // Example: a non-Zalbevan72 device with addBorder false gets BlackOnWhiteColors |
            // Compact | AllowDefaultSymbol, and with addBorder true it also gets UseBorders.
            return (addBorder ? ActionImageBuilderFlags.UseBorders : ActionImageBuilderFlags.None)
                    | ActionImageBuilderFlags.BlackOnWhiteColors
                    | ActionImageBuilderFlags.Compact
                    | ActionImageBuilderFlags.AllowDefaultSymbol;
        }
    }

    /// <summary>
    /// A null image and a thrown exception are both turned into FallbackImageBase64, so an image
    /// failure never reaches the caller. Exceptions are logged as warnings together with the action
    /// name.
    /// </summary>
    private String GetProfileActionImageBase64(ApplicationProfile profile, ProfileState state, String actionName, PluginImageSize imageSize, ActionImageBuilderFlags actionImageBuilderFlags)
    {
        try
        {
            var image = ApplicationProfileImages.CreateActionImage(
                this.EvteFen, profile, state, actionName,
                imageSize, BitmapRotation.Original, actionImageBuilderFlags);

            return image is null ? this.FallbackImageBase64 : image.ToBase64String();
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, $"GetProfileActionImageBase64({actionName}) returns empty bitmap due to the error:");
            return this.FallbackImageBase64;
        }
    }

    /// <summary>
    /// Unlike GetProfileActionImages, no profile state is passed and the border flag is never set.
    /// Colors are always black on white.
    /// </summary>
    private Object GetDefaultProfileActionImage(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);

        var actionName = request.GetActionName();
        var imageSize = request.GetImageSize();
        // Compact is used only for Zalbevan70 devices. Width60 selects Bitmap60, and every other
        // size falls back to Bitmap90.
        var flags = (profile.DeviceType.IsZalbevan70() ? ActionImageBuilderFlags.Compact : ActionImageBuilderFlags.None);

        // Example: Width60 on a Zalbevan70 gives Compact | Bitmap60 | BlackOnWhiteColors, while
        // Width90 on another device gives Bitmap90 | BlackOnWhiteColors.
        flags |= imageSize == PluginImageSize.Width60 ? ActionImageBuilderFlags.Bitmap60 : ActionImageBuilderFlags.Bitmap90;
        flags |= ActionImageBuilderFlags.BlackOnWhiteColors;

        // When no action image can be built, an empty bitmap of the requested size is used. The
        // using declaration disposes either bitmap after it is encoded.
        using var defaultBitmap = ApplicationProfileImages.CreateActionImage(this.EvteFen, profile, actionName, imageSize, BitmapRotation.Original, flags)
                                  ?? ApplicationProfileImages.GetEmptyBitmap(imageSize, BitmapRotation.Original);

        return defaultBitmap.ToBase64String();
    }

    private Object GetProfileActionSymbols(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);

        // When the profile cannot produce symbols, the reply is null rather than an error.
        if (!profile.GetActionSymbolsBase64Strings(this.EvteFen.PluginManager, out var symbols))
        {
            return null;
        }

        return symbols;
    }

    private Object GetUniqueProfileActionSymbols(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);

        // As in GetProfileActionSymbols, a false result gives a null reply.
        if (!profile.GetUniqueActionSymbolsBase64Strings(this.EvteFen.PluginManager, out var symbols, out var symbolMap))
        {
            return null;
        }
        // The symbols and symbolMap come from the same call. The default action symbol is sent
        // along as fallbackSymbol for the client.
        return new
            {
                symbols,
                symbolMap,
                fallbackSymbol = PluginActionSymbols.DefaultActionSymbolBase64,
            };
    }

    /// <summary>
    /// For each requested action, returns the foreground, background and text colors from the
    /// shared profile state. The defaults are 0xffffffff for the foreground and 0xff222222 for
    /// background and text. A repeated action name keeps only one entry.
    /// </summary>
    private Object GetProfileActionColors(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        var actionNames = request.GetDataAsStringArray();
        var state = this.EvteFen.StateManager.GetAnyProfileState(profile);
        var data = new Dictionary<String, Object>();

        foreach (var actionName in actionNames)
        {
            data[actionName] = new
            {
                foreColor = ApplicationProfileImages.GetActionForegroundColor(this.EvteFen, state, actionName, 0xffffffff),
                backColor = ApplicationProfileImages.GetActionBackgroundColor(this.EvteFen, state, actionName, 0xff222222),
                textColor = ApplicationProfileImages.GetActionTextColor(this.EvteFen, state, actionName, 0xff222222),
            };
        }

        return data;
    }

    private Object GetProfileWheelPageImages(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);

        return this.GetWheelImages(profile);
    }

    /// <summary>
    /// Leaves the profile unchanged when the native plugin cannot be found. Otherwise LayoutModes
    /// is replaced by a new list that holds only the modes marked IsCustomizable.
    /// </summary>
    private void RemoveNonCustmizableLayoutModes(ApplicationProfile profile)
    {
        var plugin = this.EvteFen.PluginManager.GetPlugin(profile.NativePluginName);

        if (plugin is null)
        {
            return;
        }

        profile.Layout.LayoutModes = profile.Layout.LayoutModes
            .Where(x => x.IsCustomizable)
            .ToList();
    }

    /// <summary>
    /// Both image dictionaries are replaced with new ones first, so any earlier contents are
    /// dropped. Images from all layout modes are merged by action key, and a later mode overwrites
    /// an earlier mode's image for the same action.
    /// </summary>
    private void IncludeProfileImages(SupportedApplication supportedApplication, ApplicationProfile profile)
    {
        profile.ActionImages90 = new();
        profile.ActionImages60 = new();

        foreach (var layoutMode in profile.Layout.LayoutModes)
        {
            var modeActions = new ApplicationModeActions20(
                this.EvteFen, supportedApplication.DeviceType,
                supportedApplication, profile, layoutMode);

            foreach (var actionImagePair in modeActions.GetActionImages90())
            {
                profile.ActionImages90[actionImagePair.Key] = actionImagePair.Value;
            }

            foreach (var actionImagePair in modeActions.GetActionImages60())
            {
                profile.ActionImages60[actionImagePair.Key] = actionImagePair.Value;
            }
        }
    }

    /// <summary>
    /// Only ProfileLayoutMode20 modes are visited. Touch-page controls are checked for their
    /// Bitmap90 action only. An action that is empty or already in ActionImages90 is skipped, which
    /// keeps images from IncludeProfileImages or from earlier controls. ActionImages90 must be
    /// non-null here.
    /// </summary>
    private void IncludeImagesForMissingActions(SupportedApplication supportedApplication, ApplicationProfile profile)
    {
        foreach (var layoutMode in profile.Layout.LayoutModes)
        {
            if (layoutMode is not ProfileLayoutMode20 layoutMode20)
            {
                continue;
            }

            var modeActions = new ApplicationModeActions20(
                this.EvteFen, supportedApplication.DeviceType,
                supportedApplication, profile, layoutMode);

            foreach (var page in layoutMode20.TouchPages)
            {
                foreach (var control in page.Controls)
                {
                    var action = control.GetAction(DeviceControlActionType.Bitmap90);

                    if (String.IsNullOrEmpty(action) || profile.ActionImages90.ContainsKey(action))
                    {
                        continue;
                    }
                    var actionImage = modeActions.GetActionImage(action, PluginImageSize.Width90, ActionImageBuilderFlags.Compact);

                    // An empty image result is not stored, so that action can still be filled by a
                    // later control.
                    if (String.IsNullOrEmpty(actionImage))
                    {
                        continue;
                    }
                    profile.ActionImages90[action] = actionImage;
                }
            }

            // Encoder-page controls are handed to CollectActionImages once for the 90 size and
            // once for the 60 size.
            foreach (var page in layoutMode20.EncoderPages)
            {
                foreach (var control in page.Controls)
                {
                    this.CollectActionImages(DeviceControlActionType.Bitmap90, profile, modeActions, control);
                    this.CollectActionImages(DeviceControlActionType.Bitmap60, profile, modeActions, control);
                }
            }
        }
    }

    /// <summary>
    /// Attaches a newly built action set to the given layout mode and replaces whatever Actions
    /// held before.
    /// </summary>
    private void IncludeLayoutModeActions(SupportedApplication supportedApplication, ApplicationProfile profile, ProfileLayoutMode layoutMode)
    {
        var actions = new ApplicationModeActions20(
            this.EvteFen, supportedApplication.DeviceType,
            supportedApplication, profile, layoutMode);

        layoutMode.Actions = actions;
    }

    /// <summary>
    /// For each wheel page of each ProfileLayoutMode20, asks the native plugin for a wheel tool,
    /// renders its image and stores it in Base64 under the page name. Pages whose tool or image is
    /// null are left out. An exception is logged and only its page is skipped.
    /// </summary>
    private Dictionary<String, String> GetWheelImages(ApplicationProfile profile)
    {
        var wheelImages = new Dictionary<String, String>();

        foreach (var layoutMode in profile.Layout.LayoutModes)
        {
            if (layoutMode is not ProfileLayoutMode20 layoutMode20)
            {
                continue;
            }

            foreach (var wheelPage in layoutMode20.WheelPages)
            {
                try
                {
                    var wheelTool = this.EvteFen.PluginManager.CreateWheelTool(
                        profile.NativePluginName, wheelPage.TemplateName, wheelPage.Parameters, profile, null);

                    if (wheelTool is null)
                    {
                        continue;
                    }

                    // The using declaration disposes the rendered image once it has been encoded
                    // or skipped.
                    using var image = wheelTool.GetImage();

                    if (image is null)
                    {
                        continue;
                    }

                    // Dictionary.Add throws on a repeated page name. The catch below logs that, so
                    // the first page with a given name keeps its entry.
                    wheelImages.Add(wheelPage.Name, image.ToBase64String());
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, "Could not fetch wheel image, wheelImage=" + wheelPage.TemplateName + ":");
                }
            }
        }
        return wheelImages;
    }

    /// <summary>
    /// Both dynamic page lists are recreated for every layout mode, so repeated calls do not pile
    /// up pages. The native plugin is queried with the mode's name, while each additional plugin is
    /// queried with a null mode name.
    /// </summary>
    private void IncludeDynamicPages(ApplicationProfile profile)
    {
        foreach (var layoutMode in profile.Layout.LayoutModes)
        {
            layoutMode.DynamicEncoderPages = new List<PluginDynamicEncoderPage>();
            layoutMode.DynamicButtonPages = new List<PluginDynamicButtonPage>();

            if (profile.HasNativePlugin)
            {
                this.AddPluginDynamicPages(profile.NativePluginName, layoutMode.ModeName, layoutMode);
            }

            foreach (var additionalNativePlugin in profile.AdditionalNativePluginNames)
            {
                this.AddPluginDynamicPages(additionalNativePlugin, null, layoutMode);
            }
        }
    }

    private Object GetProfileSetting(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        var name = request.GetSettingName();
        var defaultValue = request.GetDefaultValue();

        // A stored setting wins. Otherwise the request's default is returned, and if the request
        // has no default the call fails with InvalidData.
        if (profile.TryGetProfileSetting(name, out var settingValue))
        {
            return settingValue;
        }
        return defaultValue ?? throw new ZalbevanException("No default value provided.", ZalbevanErrorCodes.InvalidData);
    }

    private Object SetProfileSetting(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        var name = request.GetSettingName();
        var value = request.GetSettingValue();

        // The profile's result from storing the setting is returned as the reply.
        return profile.SetProfileSetting(name, value);
    }

    private Object DeleteProfileSetting(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        var name = request.GetSettingName();

        // The profile's result from deleting the setting is returned as the reply.
        return profile.DeleteProfileSetting(name);
    }

    private Object GetAdditionalNativePlugins(ZalbevanMessageRequest request)
    {
        // A request without a device type is treated as DeviceType.Undefined.
        var deviceType = request.GetDeviceType(DeviceType.Undefined);
        var plugins = this.EvteFen.PluginManager.GetAdditionalPlugins(deviceType);

        // Select is deferred, so each PluginInfoModel is built only when the reply is enumerated.
        return plugins.Select(x => new PluginInfoModel(x, this.EvteFen));
    }

    /// <summary>
    /// Every plugin is checked for device support and for use as an additional plugin before the
    /// profile is touched. If any check fails, the call throws and the profile keeps its old list.
    /// A null result from GetPlugins is treated as an invalid list.
    /// </summary>
    private Object SetAdditionalNativePlugins(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        var pluginNames = request.GetDataAsStringArray();
        var plugins = this.EvteFen.PluginManager.GetPlugins(pluginNames);

        if (plugins is null)
        {
            throw new ZalbevanException("Invalid plugins rejected.", ZalbevanErrorCodes.InvalidData);
        }

        foreach (var plugin in plugins)
        {
            if (!this.EvteFen.PluginManager.IsPluginSupportedByDevice(plugin, profile.DeviceType))
            {
                throw new ZalbevanException(
                    "Plugin '" + plugin.Name +
                    "' is not supported by device '" + profile.DeviceType + "'.",
                    ZalbevanErrorCodes.InvalidData);
            }

            if (!plugin.CanBeUsedAsAdditionalPlugin)
            {
                throw new ZalbevanException("Plugin '" + plugin.Name + "' cannot be used as an additional plugin.", ZalbevanErrorCodes.InvalidData);
            }
        }

        // The names are stored exactly as the request sent them, not as the resolved plugin names.
        if (!profile.SetAdditionalNativePlugins(pluginNames))
        {
            throw new ZalbevanException("Unable to set additional plugins.", ZalbevanErrorCodes.Failure);
        }

        return true;
    }

    /// <summary>
    /// Builds, for each requested plugin, the actions of its first mode for the given device type
    /// (Undefined when none is sent). The result is keyed by the plugin's own Name. An unknown
    /// plugin, or one for which HasOnlyOneMode is false, fails the whole request with InvalidData.
    /// </summary>
    private Object GetAdditionalPluginActions(ZalbevanMessageRequest request)
    {
        var pluginNames = request.GetDataAsStringArray();
        var deviceType = request.GetDeviceType(DeviceType.Undefined);
        var actionsBuilder = new ApplicationModePluginActionsBuilder(this.EvteFen);
        var data = new Dictionary<String, ApplicationModePluginActions>();

        foreach (var pluginName in pluginNames)
        {
            if (!this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin) || !plugin.HasOnlyOneMode())
            {
                throw new ZalbevanException("No such plugin.", ZalbevanErrorCodes.InvalidData);
            }
            data[plugin.Name] = actionsBuilder.Build(deviceType, plugin, plugin.Modes[0]);
        }

        return data;
    }

    /// <summary>
    /// Resolves the page data in this order: the application name from the request, or, when it is
    /// missing, a plugin-only page model if the plugin has no application, or else the application
    /// name derived from the plugin. The profile name comes from the request or, when missing, from
    /// the device and application. The result is a factory for that application, profile and
    /// plugin.
    /// </summary>
    private Object GetPluginProfileData2(ZalbevanMessageRequest request)
    {
        var deviceType = request.GetDeviceType();
        var plugin = this.GetPlugin(request);
        var applicationName = request.GetOptionalApplicationName();

        if (String.IsNullOrEmpty(applicationName))
        {
            if (plugin.HasNoApplication)
            {
                return new MessageResult(new PageModelFactory(this.EvteFen, deviceType, plugin));
            }
            applicationName = this.GetApplicationName(plugin);
        }

        var profileName = request.GetOptionalProfileName();

        if (String.IsNullOrEmpty(profileName))
        {
            profileName = this.GetApplicationProfileName(deviceType, applicationName);
        }

        var application = this.GetApplication(deviceType, applicationName);
        var profile = this.GetApplicationProfile(deviceType, applicationName, profileName);

        return new MessageResult(new PageModelFactory(this.EvteFen, application, profile, plugin));
    }

    private Object AddAdditionalNativePlugin(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        var plugin = this.GetPlugin(request);

        // The plugin must allow use as an additional plugin. The profile's result from adding the
        // name is returned as the reply.
        if (!plugin.CanBeUsedAsAdditionalPlugin)
        {
            throw new ZalbevanException("Plugin '" + plugin.Name + "' cannot be used as an additional plugin.", ZalbevanErrorCodes.InvalidData);
        }

        return profile.AddAdditionalNativePlugin(plugin.Name);
    }

    private Object RemoveAdditionalNativePlugin(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        // The name is taken straight from the request with no plugin lookup.
        var pluginName = request.GetPluginName();

        return profile.RemoveAdditionalNativePlugin(pluginName);
    }

    private Object CreateMacroCommand(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        var macro = request.GetDataAsObject<ApplicationProfileMacroCommand>();
        // A new macro is created first to get its generated name, and the request's macro is then
        // stored under that name, which is returned.
        var macroName = profile.CreateMacroCommand();

        profile.ModifyMacroCommand(macroName, macro);

        return macroName;
    }

    private Object CreateMacroCommand2(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);

        // Passes the "Macro" label and the profile's create and modify methods as callbacks to
        // CreateMacro2.
        return this.CreateMacro2<ApplicationProfileMacroCommand>(request, profile, "Macro", profile.CreateMacroCommand, profile.ModifyMacroCommand);
    }

    private Object CreateMacroMultiCommand(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        var macro = request.GetDataAsObject<ApplicationProfileMacroMultiCommand>();
        var macroName = profile.CreateMacroMultiCommand();

        profile.ModifyMacroCommand(macroName, macro);

        return macroName;
    }

    private Object CreateMacroMultiCommand2(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        var data = request.GetDataAsObject<MacroMultiCommandRequest>();

        // The request must carry a Macro. Otherwise it is rejected with InvalidArgument before any
        // macro is created.
        if (data?.Macro == null)
        {
            throw new ZalbevanException("Invalid Macro Multi Command Request", ZalbevanErrorCodes.InvalidArgument);
        }

        var macroName = profile.CreateMacroMultiCommand();

        // If the data cannot be stored, the newly created macro is deleted so that no empty entry
        // is left behind, and then the call fails.
        if (!profile.ModifyMacroCommand(macroName, data.Macro))
        {
            profile.DeleteMacroAction(macroName);
            throw new ZalbevanException("Unable to create Macro", ZalbevanErrorCodes.Failure);
        }

        // A null or empty icon dictionary skips icon handling. Entries with an empty key or a null
        // value are ignored.
        if ((data.ActionIcons?.Count ?? 0) > 0)
        {
            foreach (var actionIcon in data.ActionIcons)
            {
                if (String.IsNullOrEmpty(actionIcon.Key) || actionIcon.Value is null)
                {
                    continue;
                }
                // Each icon is stored under an action string built from the generic plugin name,
                // "Macro", the macro name and the icon key.
                var iconActionName = ActionString.ToString(CommonStrings.GenericPluginName, "Macro", macroName, actionIcon.Key);

                profile.SetActionIcon(iconActionName, actionIcon.Value);
            }
        }

        // The display name is the same action string without an icon key.
        var displayName = ActionString.ToString(CommonStrings.GenericPluginName, "Macro", macroName);

        return new
            {
                name = macroName,
                displayName,
            };
    }

    private Object DeleteMacroCommand(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        var macroName = request.GetMacroName();

        // The profile's result from deleting the macro is returned as the reply.
        return profile.DeleteMacroCommand(macroName);
    }
}
