/*
 * Serves profile and plugin data requests for a configuration client and applies edits sent back
 * to an application profile. Request handlers resolve the profile from the request, render action
 * images, symbols, colours and wheel images as base64 or colour values, and return plain objects
 * or dictionaries. Helpers such as RemoveNonCustmizableLayoutModes, IncludeProfileImages,
 * IncludeImagesForMissingActions, IncludeLayoutModeActions and IncludeDynamicPages change a
 * profile in place before it is sent. IncludeProfileImages must run before
 * IncludeImagesForMissingActions, because the latter reads the image dictionaries it creates.
 * Setting, plugin-list and macro handlers validate input, call the profile and pass its result
 * through.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Renders one base64 image per requested action name, for the size in the request. The
        /// result is keyed by action name, so a repeated name is rendered twice and the second
        /// result overwrites the first.
        /// </summary>
        private object GetProfileActionImages(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var size = this.GetImageSize(request);
            // The boolean parameter defaults to true only for the Width60 size, so small images
            // force the touch label colour unless the request says otherwise.
            var forceTouchLabelColor = request.GetParameterBoolean(StringResources.GetString(41877), size == PluginImageSize.Width60);
            var actionNames = request.GetDataAsStringArray();
            // Stays null when no live profile state matches the requested profile, and
            // CreateActionImage then receives null for the state.
            ProfileState profileState = null;
            foreach (var deviceState in this.EvteFen.StateManager.GetDeviceStates())
            {
                foreach (var profile in deviceState.GetProfileStates())
                {
                    if (!profile.Profile.IsSameAs(applicationProfile))
                    {
                        continue;
                    }

                    profileState = profile;
                    break;
                }

                break;
            }

            var images = new Dictionary<String, String>();
            foreach (var actionName in actionNames)
            {
                // Rebuilt on each pass so that ForceTouchLabelColor never carries over between
                // actions; symbols, touch button, touch labels and page title are always left out.
                var flags = ActionImageBuilderFlags.SkipSymbols
                            | ActionImageBuilderFlags.SkipTouchButton
                            | ActionImageBuilderFlags.SkipTouchLabels
                            | ActionImageBuilderFlags.SkipTouchPageTitle;
                if (forceTouchLabelColor)
                {
                    flags |= ActionImageBuilderFlags.ForceTouchLabelColor;
                }

                var image = ApplicationProfileImages.CreateActionImage(
                    this.EvteFen,
                    applicationProfile,
                    profileState,
                    actionName,
                    size,
                    BitmapRotation.None,
                    flags);
                // When the builder returns null, the action still gets an entry, using
                // embeddedResourceBase64, so every requested name appears in the result.
                images[actionName] = (image == null)
                                         ? this.embeddedResourceBase64
                                         : image.ToBase64String();
            }

            return images;
        }

        /// <summary>
        /// Unlike GetProfileActionImages, this passes no profile state and adds the default symbol,
        /// so the image shows the action's stored look rather than any live state.
        /// </summary>
        private object GetDefaultProfileActionImage(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var size = this.GetImageSize(request);
            var smallSize = size == PluginImageSize.Width60;
            const ActionImageBuilderFlags CommonFlags = ActionImageBuilderFlags.IncludeDefaultSymbol
                                                        | ActionImageBuilderFlags.SkipTouchPageTitle
                                                        | ActionImageBuilderFlags.SkipTouchButton;
            // If the builder returns null, the ?? falls back to an empty bitmap of the same size,
            // so a base64 string is always returned; the using block disposes whichever bitmap was
            // chosen, after it has been encoded.
            using (var image = ApplicationProfileImages.CreateActionImage(
                    this.EvteFen,
                    applicationProfile,
                    actionName,
                    size,
                    BitmapRotation.None,
                    (smallSize ? ActionImageBuilderFlags.ForceTouchLabelColor : 0) | CommonFlags) ??
                   ApplicationProfileImages.GetEmptyBitmap(size, BitmapRotation.None))
            {
                return image.ToBase64String();
            }
        }

        private object GetProfileActionSymbols(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            // A false return yields null to the caller instead of a partial array.
            if (!applicationProfile.GetActionSymbolsBase64Strings(this.EvteFen.PluginManager, out var base64Strings))
            {
                return null;
            }

            return base64Strings;
        }

        private object GetUniqueProfileActionSymbols(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            if (!applicationProfile.GetUniqueActionSymbolsBase64Strings(
                    this.EvteFen.PluginManager,
                    out var uniqueActionSymbols,
                    out var uniqueActionSymbolsBase64Strings))
            {
                return null;
            }

            // The anonymous object's property names are the keys the caller sees, and the default
            // symbol is sent with them in the same reply.
            return new
            {
                uniqueActionSymbols,
                uniqueActionSymbolsBase64Strings,
                defaultActionSymbolBase64 = PluginActionSymbols.DefaultActionSymbolBase64,
            };
        }

        /// <summary>
        /// Builds a dictionary from action name to an object with foreground, background and text
        /// colour, all taken from one profile state fetched before the loop. Each lookup gets a
        /// fixed last argument, which is the same for every action.
        /// </summary>
        private object GetProfileActionColors(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var actionNames = request.GetDataAsStringArray();
            var profileState = this.EvteFen.StateManager.GetAnyProfileState(applicationProfile);
            var colors = new Dictionary<String, Object>();
            foreach (var actionName in actionNames)
            {
                colors[actionName] = new { foreground = ApplicationProfileImages.GetActionForegroundColor(this.EvteFen, profileState, actionName, 0xFFFFFFFF), background = ApplicationProfileImages.GetActionBackgroundColor(this.EvteFen, profileState, actionName, 0xaa), text = ApplicationProfileImages.GetActionTextColor(this.EvteFen, profileState, actionName, 0xaa) };
            }

            return colors;
        }

        private object GetProfileWheelPageImages(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);

            return this.GetWheelImages(applicationProfile);
        }

        /// <summary>
        /// Changes the profile in place. If the native plugin cannot be found, the layout is left
        /// as it is; otherwise only modes whose name the plugin reports as having the Custmizable
        /// behaviour remain, in a new list.
        /// </summary>
        private void RemoveNonCustmizableLayoutModes(ApplicationProfile profile)
        {
            var plugin = this.EvteFen.PluginManager.GetPlugin(profile.NativePluginName);
            if (plugin == null)
            {
                return;
            }

            profile.Layout.LayoutModes = profile.Layout.LayoutModes.Where(mode => plugin.DefaultApplicationModeSupportsBehavior(mode.ModeName, ApplicationModeBehaviors.Custmizable)).ToList();
        }

        /// <summary>
        /// Replaces both image dictionaries with new ones, then merges the 90 and 60 images of
        /// every layout mode into them. Modes are visited in list order, so when two modes give an
        /// image for the same action, the later mode's image is kept.
        /// </summary>
        private void IncludeProfileImages(SupportedApplication application, ApplicationProfile profile)
        {
            profile.ActionImages90 = new Dictionary<String, String>();
            profile.ActionImages60 = new Dictionary<String, String>();
            foreach (var layoutMode in profile.Layout.LayoutModes)
            {
                var layoutModeActions = new ApplicationModeActions20(this.EvteFen, application.DeviceType, application, profile, layoutMode);
                foreach (var actionImageKeyValue in layoutModeActions.GetActionImages90())
                {
                    profile.ActionImages90[actionImageKeyValue.Key] = actionImageKeyValue.Value;
                }

                foreach (var actionImageKeyValue in layoutModeActions.GetActionImages60())
                {
                    profile.ActionImages60[actionImageKeyValue.Key] = actionImageKeyValue.Value;
                }
            }
        }

        /// <summary>
        /// Adds images for actions assigned on pages that the per-mode image lists do not cover. It
        /// needs ActionImages90 and ActionImages60 to be non-null, as IncludeProfileImages leaves
        /// them; otherwise ContainsKey throws.
        /// </summary>
        private void IncludeImagesForMissingActions(SupportedApplication application, ApplicationProfile profile)
        {
            foreach (var layoutMode in profile.Layout.LayoutModes)
            {
                // Only ProfileLayoutMode20 exposes touch and encoder pages; any other mode type is
                // skipped.
                if (!(layoutMode is ProfileLayoutMode20 concreteLayoutMode))
                {
                    continue;
                }

                var layoutModeActions = new ApplicationModeActions20(this.EvteFen, application.DeviceType, application, profile, layoutMode);
                foreach (var page in concreteLayoutMode.TouchPages)
                {
                    foreach (var control in page.Controls)
                    {
                        // Touch controls are checked only for their Press action, and get Width90
                        // images.
                        var actionName = control.GetAction(DeviceControlActionType.Press);
                        if (String.IsNullOrEmpty(actionName))
                        {
                            continue;
                        }

                        // Existing entries are never replaced, so images from
                        // IncludeProfileImages, and the first image found for a repeated action,
                        // are kept.
                        if (profile.ActionImages90.ContainsKey(actionName))
                        {
                            continue;
                        }

                        var imageBase64 = layoutModeActions.GetActionImage(actionName, PluginImageSize.Width90, ActionImageBuilderFlags.SkipTouchButton);
                        if (String.IsNullOrEmpty(imageBase64))
                        {
                            continue;
                        }

                        profile.ActionImages90[actionName] = imageBase64;
                    }
                }

                // Encoder controls get Width60 images for both their Press and Rotate actions, in
                // that order. If both use the same action name, the Press lookup fills the entry
                // and the Rotate lookup then skips it.
                foreach (var page in concreteLayoutMode.EncoderPages)
                {
                    foreach (var control in page.Controls)
                    {
                        // The local function captures the current control and closes over profile
                        // and layoutModeActions. Any exception from lookup or rendering drops only
                        // that one action. The touch-page loop above has no such guard, so errors
                        // there propagate to the caller.
                        void ResolveActionImage(DeviceControlActionType actionType)
                        {
                            try
                            {
                                var actionName = control.GetAction(actionType);
                                if (String.IsNullOrEmpty(actionName))
                                {
                                    return;
                                }

                                if (profile.ActionImages60.ContainsKey(actionName))
                                {
                                    return;
                                }

                                var imageBase64 = layoutModeActions.GetActionImage(actionName, PluginImageSize.Width60, ActionImageBuilderFlags.SkipTouchButton);
                                if (String.IsNullOrEmpty(imageBase64))
                                {
                                    return;
                                }

                                profile.ActionImages60[actionName] = imageBase64;
                            }
                            catch
                            {
                                // Ignore this action
                            }
                        }

                        ResolveActionImage(DeviceControlActionType.Press);
                        ResolveActionImage(DeviceControlActionType.Rotate);
                    }
                }
            }
        }

        /// <summary>
        /// Attaches a fresh actions object to the given layout mode and replaces whatever Actions
        /// held before.
        /// </summary>
        private void IncludeLayoutModeActions(SupportedApplication application, ApplicationProfile profile, ProfileLayoutMode layoutMode)
        {
            var layoutModeActions = new ApplicationModeActions20(this.EvteFen, application.DeviceType, application, profile, layoutMode);

            layoutMode.Actions = layoutModeActions;
        }

        /// <summary>
        /// Returns wheel page name mapped to a base64 wheel image, for every wheel page of every
        /// ProfileLayoutMode20 in the profile.
        /// </summary>
        private Dictionary<String, String> GetWheelImages(ApplicationProfile profile)
        {
            var images = new Dictionary<String, String>();
            foreach (var layoutMode in profile.Layout.LayoutModes)
            {
                if (!(layoutMode is ProfileLayoutMode20 concreteLayoutMode))
                {
                    continue;
                }

                foreach (var wheelPage in concreteLayoutMode.WheelPages)
                {
                    try
                    {
                        // Create a temporary instance of the wheel tool to extract its image
                        var wheelTool = this.EvteFen.PluginManager.CreateWheelTool(profile.NativePluginName, wheelPage.TemplateName, wheelPage.Parameters, profile);
                        // A template the plugin manager cannot build gives null, and the page is
                        // left out without a warning.
                        if (wheelTool == null)
                        {
                            continue;
                        }

                        // The using block disposes the image even when the null check continues,
                        // and after the image is encoded.
                        using (var wheelImage = wheelTool.GetImage())
                        {
                            if (wheelImage == null)
                            {
                                continue;
                            }

                            // Add throws when a wheel page name repeats anywhere in the profile,
                            // including across layout modes; that exception lands in the catch
                            // below and the later page is left out.
                            images.Add(wheelPage.Name, wheelImage.ToBase64String());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Each failure is logged and skipped, so one bad template does not stop
                        // the images of the other pages.
                        Tracer.Warning(ex, "Failed to create the wheel tool from the " + wheelPage.TemplateName + " wheel template");
                    }
                }
            }

            return images;
        }

        /// <summary>
        /// For each layout mode, replaces both dynamic page lists with empty ones, then fills them
        /// from the native plugin and from each additional plugin. Running it twice gives the same
        /// lists, not doubled ones.
        /// </summary>
        private void IncludeDynamicPages(ApplicationProfile profile)
        {
            foreach (var layoutMode in profile.Layout.LayoutModes)
            {
                void AddDynamicPagesFromPlugin(string pluginName, string modeName)
                {
                    // Pages are fetched again for every layout mode, so each mode receives the
                    // objects returned by its own call.
                    var anyDynamicPages = this.EvteFen.PluginManager.TryGetPluginDynamicPages(pluginName, profile, out var dynamicEncoderPages, out var dynamicButtonPages);
                    // A null list becomes empty and forces anyDynamicPages to true, so the early
                    // return below happens only when the call returned false and gave two non-null
                    // lists.
                    if (dynamicEncoderPages == null)
                    {
                        dynamicEncoderPages = new List<PluginDynamicEncoderPage>();
                        anyDynamicPages = true;
                    }
                    if (dynamicButtonPages == null)
                    {
                        dynamicButtonPages = new List<PluginDynamicButtonPage>();
                        anyDynamicPages = true;
                    }
                    if (!anyDynamicPages)
                    {
                        return;
                    }

                    foreach (var dynamicButtonPage in dynamicButtonPages)
                    {
                        // The display name comes from the plugin manager when the page names a
                        // plugin; a missing name or unknown plugin falls back to the generic
                        // application name. For example, a page from a plugin named Alpha gets
                        // "Alpha PlugIn".
                        var readablePluginName = String.IsNullOrEmpty(dynamicButtonPage.PluginName) ? String.Empty : this.EvteFen.PluginManager.GetPlugin(dynamicButtonPage.PluginName)?.Name;
                        dynamicButtonPage.ApplicationName = String.IsNullOrEmpty(readablePluginName) ? PluginConstants.GenericPluginApplicationName : readablePluginName + " PlugIn";
                    }

                    // A null or empty mode name adds the pages to every layout mode; a given name
                    // adds them only when it matches the current mode. Labels are set before this
                    // check, so pages that are skipped are still relabelled.
                    if (!String.IsNullOrEmpty(modeName) && layoutMode.ModeName != modeName)
                    {
                        return;
                    }

                    layoutMode.DynamicEncoderPages.AddRange(dynamicEncoderPages);
                    layoutMode.DynamicButtonPages.AddRange(dynamicButtonPages);
                }

                layoutMode.DynamicButtonPages = new List<PluginDynamicButtonPage>();
                layoutMode.DynamicEncoderPages = new List<PluginDynamicEncoderPage>();

                if (profile.HasNativePlugin)
                {
                    AddDynamicPagesFromPlugin(profile.NativePluginName, layoutMode.ModeName);
                }

                // Additional plugins pass null as the mode name, so their pages go into every
                // layout mode.
                foreach (var additionalNativePluginName in profile.AdditionalNativePluginNames)
                {
                    AddDynamicPagesFromPlugin(additionalNativePluginName, null);
                }
            }
        }

        /// <summary>
        /// Returns the stored value when the setting exists, otherwise the request's default. If
        /// the setting is missing and no default was sent, the request fails with InvalidRequest.
        /// For example, a missing "zoom" with default 1 returns 1.
        /// </summary>
        private object GetProfileSetting(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var name = request.GetSettingName();
            var defaultValue = request.GetDefaultValue();
            return profile.TryGetProfileSetting(name, out var value)
                ? value
                : (defaultValue ?? throw new ZalbevanException("The requested profile setting is missing", ZalbevanErrorCodes.InvalidRequest));
        }

        /// <summary>
        /// Returns whatever the profile reports for the write, without checking it here.
        /// </summary>
        private object SetProfileSetting(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var name = request.GetSettingName();
            var value = request.GetSettingValue();

            return profile.SetProfileSetting(name, value);
        }

        private object DeleteProfileSetting(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var name = request.GetSettingName();

            return profile.DeleteProfileSetting(name);
        }

        /// <summary>
        /// The device type defaults to All when the request does not give one. Select is deferred,
        /// so the PluginInfoModel objects are built only when the result is enumerated.
        /// </summary>
        private object GetAdditionalNativePlugins(ZalbevanMessageRequest request)
            => this.EvteFen.PluginManager.GetAdditionalPlugins(request.GetDeviceType(DeviceType.All)).Select(plugin => new PluginInfoModel(plugin, this.EvteFen));

        /// <summary>
        /// Checks every named plugin before changing anything, so one unsupported or ineligible
        /// plugin rejects the whole list and the profile keeps its old list.
        /// </summary>
        private object SetAdditionalNativePlugins(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var pluginNames = request.GetDataAsStringArray();
            var plugins = this.EvteFen.PluginManager.GetPlugins(pluginNames);
            // A null result from GetPlugins rejects the request with a resource string as its
            // message.
            if (plugins != null)
            {
                foreach (var plugin in plugins)
                {
                    if (!this.EvteFen.PluginManager.IsPluginSupportedByDevice(plugin, profile.DeviceType))
                    {
                        throw new ZalbevanException($"Plugin '{plugin.Name}' does not support the {profile.DeviceType} device",
                            ZalbevanErrorCodes.InvalidRequest);
                    }
                    if (!plugin.CanBeUsedAsAdditionalPlugin)
                    {
                        throw new ZalbevanException($"Plugin '{plugin.Name}' cannot be used as an additional plugin",
                            ZalbevanErrorCodes.InvalidRequest);
                    }
                }
            }
            else
            {
                throw new ZalbevanException(StringResources.GetString(42183),
                    ZalbevanErrorCodes.InvalidRequest);
            }
            // The names from the request, not the resolved plugin objects, are stored; a false
            // return is reported as InvalidState, not as a bad request.
            if (!profile.SetAdditionalNativePlugins(pluginNames))
            {
                throw new ZalbevanException("Cannot set the plugin list",
                    ZalbevanErrorCodes.InvalidState);
            }
            return true;
        }

        /// <summary>
        /// Builds the action set for each requested plugin's single mode, keyed by the plugin's own
        /// Name. Names that resolve to the same plugin share one entry. The first unknown plugin,
        /// or plugin with more than one mode, aborts the request and returns no partial result.
        /// </summary>
        private object GetAdditionalPluginActions(ZalbevanMessageRequest request)
        {
            var pluginNames = request.GetDataAsStringArray();
            var deviceType = request.GetDeviceType(DeviceType.All);
            var builder = new ApplicationModePluginActionsBuilder(this.EvteFen);
            var result = new Dictionary<String, ApplicationModePluginActions>();
            foreach (var pluginName in pluginNames)
            {
                if (!this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
                {
                    throw new ZalbevanException("The requested plugin does not exist!", ZalbevanErrorCodes.InvalidRequest);
                }

                // Plugins with more than one mode are rejected with the same message as unknown
                // ones, because Modes[0] below must be the only mode.
                if (!plugin.HasOnlyOneMode())
                {
                    throw new ZalbevanException("The requested plugin does not exist!", ZalbevanErrorCodes.InvalidRequest);
                }

                result[plugin.Name] = builder.Build(deviceType, plugin, plugin.Modes[0]);
            }

            return result;
        }

        /// <summary>
        /// Without an application name, a plugin that has no application gets a snapshot built only
        /// from the device type and the plugin; other plugins get their application name resolved
        /// here.
        /// </summary>
        private object GetPluginProfileData2(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var plugin = this.GetPlugin(request);
            var applicationName = request.GetOptionalApplicationName();
            if (String.IsNullOrEmpty(applicationName))
            {
                if (plugin.HasNoApplication)
                {
                    return new ConfigSnapshot(new PageModelFactory(this.EvteFen, deviceType, plugin));
                }

                applicationName = this.GetApplicationName(plugin);
            }

            var optionalProfileName = request.GetOptionalProfileName();
            // An empty or missing profile name falls back to the name resolved for the
            // application. This lookup needs applicationName to be final, which is why it comes
            // after the branch above.
            var profileName = (String.IsNullOrEmpty(optionalProfileName)
                                  ? this.GetApplicationProfileName(deviceType, applicationName)
                                  : optionalProfileName);
            var application = this.GetApplication(deviceType, applicationName);
            var profile = this.GetApplicationProfile(deviceType, applicationName, profileName);

            return new ConfigSnapshot(new PageModelFactory(this.EvteFen, application, profile, plugin));
        }

        /// <summary>
        /// Only the additional-plugin eligibility check is made here; the profile's return value is
        /// passed back as the response.
        /// </summary>
        private object AddAdditionalNativePlugin(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var plugin = this.GetPlugin(request);
            if (!plugin.CanBeUsedAsAdditionalPlugin)
            {
                throw new ZalbevanException($"The plugin '{plugin.Name}' cannot be used as an additional plugin.",
                    ZalbevanErrorCodes.InvalidRequest);
            }
            return profile.AddAdditionalNativePlugin(plugin.Name);
        }

        /// <summary>
        /// The plugin name is passed to the profile unresolved, and the profile's result is
        /// returned as it is.
        /// </summary>
        private object RemoveAdditionalNativePlugin(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var pluginName = request.GetPluginName();
            return profile.RemoveAdditionalNativePlugin(pluginName);
        }

        /// <summary>
        /// The profile creates the command and picks its name; the descriptor is then applied by
        /// name. The return value of ModifyMacroCommand is ignored and the new name is always
        /// returned.
        /// </summary>
        private object CreateMacroCommand(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var macroDescriptor = request.GetDataAsObject<ApplicationProfileMacroCommand>();
            var commandName = profile.CreateMacroCommand();
            profile.ModifyMacroCommand(commandName, macroDescriptor);

            return commandName;
        }

        private object CreateMacroMultiCommand(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var macroDescriptor = request.GetDataAsObject<ApplicationProfileMacroMultiCommand>();
            // The same ModifyMacroCommand call is used as for single commands; the descriptor's
            // type selects the overload.
            var commandName = profile.CreateMacroMultiCommand();
            profile.ModifyMacroCommand(commandName, macroDescriptor);

            return commandName;
        }

        private object DeleteMacroCommand(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var commandName = request.GetMacroName();

            return profile.DeleteMacroCommand(commandName);
        }

        /// <summary>
        /// With copy set, the result of CopyMacroAction is returned as it is. Otherwise the command
        /// name is returned when the move succeeds and null when it fails.
        /// </summary>
        private object MoveMacroCommand(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var commandName = request.GetMacroName();
            var groupName = request.GetGroupName();
            if (request.GetParameterBoolean("copy", false))
            {
                return profile.CopyMacroAction(commandName, groupName);
            }

            return profile.MoveMacroCommand(commandName, groupName) ? commandName : null;
        }

        private object ModifyMacroCommand(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var commandName = request.GetMacroName();
            var macroDescriptor = request.GetDataAsObject<ApplicationProfileMacroCommand>();

            return profile.ModifyMacroCommand(commandName, macroDescriptor);
        }
        private object ModifyMacroMultiCommand(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var commandName = request.GetMacroName();
            var macroDescriptor = request.GetDataAsObject<ApplicationProfileMacroMultiCommand>();

            return profile.ModifyMacroCommand(commandName, macroDescriptor);
        }

        private object CreateMacroAdjustment(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var macroDescriptor = request.GetDataAsObject<ApplicationProfileMacroAdjustment>();
            var commandName = profile.CreateMacroAdjustment();
            profile.ModifyMacroAdjustment(commandName, macroDescriptor);

            return commandName;
        }

        private object DeleteMacroAdjustment(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var commandName = request.GetMacroName();

            return profile.DeleteMacroAdjustment(commandName);
        }

        /// <summary>
        /// Uses the same CopyMacroAction as MoveMacroCommand when copy is set, so commands and
        /// adjustments are copied by one path but moved by separate ones.
        /// </summary>
        private object MoveMacroAdjustment(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var commandName = request.GetMacroName();
            var groupName = request.GetGroupName();
            if (request.GetParameterBoolean("copy", false))
            {
                return profile.CopyMacroAction(commandName, groupName);
            }

            return profile.MoveMacroAdjustment(commandName, groupName) ? commandName : null;
        }

        private object ModifyMacroAdjustment(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var commandName = request.GetMacroName();
            var macroDescriptor = request.GetDataAsObject<ApplicationProfileMacroAdjustment>();

            return profile.ModifyMacroAdjustment(commandName, macroDescriptor);
        }

        /// <summary>
        /// Both names are passed as given, and the profile's result is returned unchanged.
        /// </summary>
        private object RenameMacroGroup(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var oldName = request.GetOldName();
            var newName = request.GetNewName();

            return profile.RenameMacroGroup(oldName, newName);
        }

        private object DeleteMacroGroup(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var name = request.GetGroupName();

            return profile.DeleteMacroGroup(name);
        }
    }
}
