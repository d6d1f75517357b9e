/*
 * Serves profile-related WebSocket requests: it reads profile data, previews, action images,
 * symbols and colors, edits profile settings, manages additional native plugins, and creates,
 * edits, moves and deletes macros. Every handler here except GetDefaultProfilePreview,
 * GetAdditionalNativePlugins and GetAdditionalPluginActions first resolves the target profile
 * through GetApplicationProfile(request), then hands the work to the profile, the plugin manager
 * or the image helpers. GetProfileData edits only a deep copy, so its pruning and enrichment never
 * reach the profile it was copied from. The edit handlers call the resolved profile directly, with
 * no copy made here. GetProfileData2 also stores activeProfileInfo, state that is shared across
 * the class.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Web;

using Zalbevan.Devices.Zalbevan2Devices;

using Newtonsoft.Json.Linq;

using WebSocketSharp;
using WebSocketSharp.Server;

namespace EvteFen
{
    public partial class ZalbevanWebSocketServer
    {
        #region Requests  

        /// <summary>
        /// Builds the full profile payload on a deep copy. Modes are pruned first, so dynamic
        /// pages, wheel images, actions and images are only produced for the modes that are kept.
        /// Images are resolved only when the request asks for them.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetProfileData(WebSocketRequest request)
        {
            var app = this.GetApplication(request);
            var srcProfile = this.GetApplicationProfile(request);
            // The copy is required because later steps replace LayoutModes, attach Actions and
            // fill image dictionaries; without it these edits would land on the profile returned
            // by GetApplicationProfile.
            var profile = srcProfile.CreateDeepCopy(true);

            this.RemoveNonCustmizableLayoutModes(profile);

            if (request.GetParameterBoolean(ParameterResolveDynamicPages, false))
            {
                this.IncludeDynamicPages(profile);
            }

            profile.WheelImages = this.GetWheelImages(profile);

            foreach (var layoutMode in profile.Layout.LayoutModes)
            {
                this.IncludeLayoutModeActions(app, profile, layoutMode);
            }

            // Colors come from the source profile, not from the copy, and are deep-copied as well,
            // so the payload shares no color objects with it.
            profile.ActionColors = srcProfile.GetActionColors().CreateDeepCopy(true);

            if (request.GetParameterBoolean(ParameterResolveImages, false))
            {
                // This call must run before IncludeImagesForMissingActions, because it creates
                // ActionImages90, which the next step reads and extends.
                this.IncludeProfileImages(app, profile);
                this.IncludeImagesForMissingActions(app, profile);
            }

            return profile;
        }

        /// <summary>
        /// Unlike GetProfileData, this records side effects. It sets activeProfileInfo to this
        /// profile and app and remembers the profile's device type as the last seen device. It then
        /// returns a page model factory for the same pair.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetProfileData2(WebSocketRequest request)
        {
            var app = this.GetApplication(request);
            var profile = this.GetApplicationProfile(request);

            this.activeProfileInfo = new ApplicationProfileInfo(profile, app);

            // Remember that this profile belonged to this device
            ZalbevanSettings.Instance.SetLastSeenDevice(profile.DeviceType);

            return new PageModelFactory(evteFen, app, profile);
        }

        /// <summary>
        /// The layout name is optional and defaults to null. A preview the profile manager cannot
        /// supply becomes a NotFound error, not a null result.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetDefaultProfilePreview(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var layoutName = request.GetParameterString(ParameterLayoutName, null);

            if (!evteFen.ProfileManager.TryGetApplicationProfilePreview(
                deviceType, applicationName, layoutName, out var preview))
            {
                throw new ZalbevanException("The default profile preview is not available.", ZalbevanErrorCodes.NotFound, null);
            }

            return preview;
        }

        /// <summary>
        /// Asks the resolved profile for its own preview and reports NotFound when none can be
        /// produced.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetProfilePreview(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);

            if (!profile.TryGetPreview(evteFen, out var preview))
            {
                throw new ZalbevanException("Profile preview is not available.", ZalbevanErrorCodes.NotFound, null);
            }

            return preview;
        }

        /// <summary>
        /// Renders one base64 image per requested action name, keyed by that name. Duplicate names
        /// overwrite the same key, and an empty name list gives an empty dictionary.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetProfileActionImages(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);

            var imageSize = request.GetImageSize();
            // Touch button sides default to on only for Width90 images. An explicit request
            // parameter overrides this either way.
            var appendSidesForTouchButtons = request.GetParameterBoolean(ParameterAppendSides, imageSize == PluginImageSize.Width90);
            ProfileState profileState = null;

            var actionImages = new Dictionary<String, String>();
            // Searches every device state for the first profile state whose profile IsSameAs the
            // requested one. The outer break stops the search at that first match. If nothing
            // matches, profileState stays null and the images are built without live state.
            foreach (var deviceState in evteFen.StateManager.GetDeviceStates())
            {
                foreach (var state in deviceState.GetProfileStates())
                {
                    if (state.Profile.IsSameAs(profile))
                    {
                        profileState = state;
                        break;
                    }
                }

                if (profileState != null)
                {
                    break;
                }
            }

            var actionNames = request.GetDataAsStringArray();
            foreach (var actionName in actionNames)
            {
                var flags = ActionImageBuilderFlags.IncludeActionColor
                          | ActionImageBuilderFlags.IncludeControlType
                          | ActionImageBuilderFlags.IncludeSymbol
                          | ActionImageBuilderFlags.IncludeDisplayName
                          | ActionImageBuilderFlags.IncludeAdjustmentDisplay
                          | ActionImageBuilderFlags.IncludeCompleteAdjustment
                          ;
                if (appendSidesForTouchButtons)
                {
                    flags |= ActionImageBuilderFlags.IncludeTouchButtonSides;
                }

                using (var image = ApplicationProfileImages.CreateActionImage(evteFen, profile, profileState, actionName, imageSize, 0, flags))
                {
                    // A null image falls back to embeddedResourceBase64, so every requested name
                    // always gets a value.
                    actionImages[actionName] = image?.ToBase64String() ?? embeddedResourceBase64;
                }
            }

            return actionImages;
        }

        /// <summary>
        /// Builds the image without a profile state, unlike GetProfileActionImages. Sides are added
        /// only for Width90, with no parameter to override this.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetDefaultProfileActionImage(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);

            var actionName = request.GetActionName();
            var imageSize = request.GetImageSize();

            var flags = (imageSize == PluginImageSize.Width90 ? ActionImageBuilderFlags.IncludeTouchButtonSides : 0)
                      | ActionImageBuilderFlags.IncludeActionColor
                      | ActionImageBuilderFlags.IncludeControlType
                      | ActionImageBuilderFlags.IncludeSymbol
                      | ActionImageBuilderFlags.IncludeDisplayName
                      | ActionImageBuilderFlags.IncludeAdjustmentDisplay
                      | ActionImageBuilderFlags.IncludeCompleteAdjustment
                      ;

            // If no action image can be built, an empty bitmap of the same size is used instead.
            // The using block disposes whichever bitmap was chosen.
            using (var image = ApplicationProfileImages.CreateActionImage(evteFen, profile, actionName, imageSize, 0, flags)
                            ?? ApplicationProfileImages.GetEmptyBitmap(imageSize, 0)
            )
            {
                return image.ToBase64String();
            }
        }

        /// <summary>
        /// Returns null, not an error, when the profile cannot produce its symbols.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetProfileActionSymbols(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            if (!profile.GetActionSymbolsBase64Strings(evteFen.PluginManager, out var symbols))
            {
                return null;
            }

            return symbols;
        }

        /// <summary>
        /// Returns the unique symbols together with actionIndices, which map actions to them, plus
        /// the default symbol. Null is returned when they cannot be produced.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetUniqueProfileActionSymbols(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            if (!profile.GetUniqueActionSymbolsBase64Strings(evteFen.PluginManager,
                out var actionIndices,
                out var symbols))
            {
                return null;
            }

            return new {
                actionIndices = actionIndices,
                symbols       = symbols,
                defaultSymbol = PluginActionSymbols.DefaultActionSymbolBase64
            };
        }

        /// <summary>
        /// Uses GetAnyProfileState for the profile, so the colors may reflect whichever state the
        /// state manager returns. Each action name maps to an object with foreground, background
        /// and text values. The foreground call passes UInt32.MaxValue as its last argument, while
        /// the background and text calls pass UInt32.MaxValue - 100.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetProfileActionColors(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var profileState = evteFen.StateManager.GetAnyProfileState(profile);
            var actionNames = request.GetDataAsStringArray();
            var actionColors = new Dictionary<String, Object>();
            foreach (var actionName in actionNames)
            {
                actionColors[actionName] = new
                {
                    foreground = ApplicationProfileImages.GetActionForegroundColor(evteFen, profileState, actionName, UInt32.MaxValue),
                    background = ApplicationProfileImages.GetActionBackgroundColor(evteFen, profileState, actionName, UInt32.MaxValue - 100),
                    text = ApplicationProfileImages.GetActionTextColor(evteFen, profileState, actionName, UInt32.MaxValue - 100)
                };
            }
            return actionColors;
        }

        /// <summary>
        /// Runs on the resolved profile without the pruning done in GetProfileData, so wheel pages
        /// of non-customizable modes are included too.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetProfileWheelPageImages(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            return this.GetWheelImages(profile);
        }

        private void RemoveNonCustmizableLayoutModes(ApplicationProfile profile)
        {
            // Remove non-configurable layout modes.
            var plugin = this.evteFen.PluginManager.GetPlugin(profile.NativePluginName);
            // Without the native plugin, or with one that declares no modes (such as the default
            // plugin), there is no way to tell which modes are customisable, so all of them are kept.
            if (plugin == null || plugin.Modes.Length == 0)
            {
                return;
            }

            // Replaces the list with a new filtered one, keeping only the modes the native plugin
            // reports as customizable.
            profile.Layout.LayoutModes = profile.Layout.LayoutModes.Where(m => plugin.IsModeCustomizable(m.ModeName)).ToList();
        }

        /// <summary>
        /// Merges the 90 and 60 image maps of every layout mode into fresh dictionaries. When two
        /// modes share an action name, the later mode's image overwrites the earlier one.
        /// </summary>
        private void IncludeProfileImages(SupportedApplication app, ApplicationProfile profile)
        {
            profile.ActionImages90 = new Dictionary<String, String>();
            profile.ActionImages60 = new Dictionary<String, String>();

            foreach (var layoutMode in profile.Layout.LayoutModes)
            {
                var actions = new ApplicationModeActions20(this.evteFen, app.DeviceType, app, profile, layoutMode);
                foreach (var kvp in actions.GetActionImages90())
                {
                    profile.ActionImages90[kvp.Key] = kvp.Value;
                }
                foreach (var kvp in actions.GetActionImages60())
                {
                    profile.ActionImages60[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Fills gaps left by IncludeProfileImages, and only for ProfileLayoutMode20 modes. Touch
        /// page press actions get a Width90 image with sides, unless one already exists or the
        /// result is empty. Encoder controls are handed to CopyActionImage once for press and once
        /// for rotate.
        /// </summary>
        private void IncludeImagesForMissingActions(SupportedApplication app, ApplicationProfile profile)
        {
            foreach (var layoutMode in profile.Layout.LayoutModes)
            {
                if (!(layoutMode is ProfileLayoutMode20 profile20))
                {
                    continue;
                }

                var actions = new ApplicationModeActions20(this.evteFen, app.DeviceType, app, profile, layoutMode);

                foreach (var page in profile20.TouchPages)
                {
                    foreach (var control in page.Controls)
                    {
                        var actionName = control.GetAction(DeviceControlActionType.Press);
                        if (String.IsNullOrEmpty(actionName)) continue;
                        if (profile.ActionImages90.ContainsKey(actionName)) continue;
                        var image = actions.GetActionImage(actionName, PluginImageSize.Width90, ActionImageBuilderFlags.IncludeTouchButtonSides);
                        if (String.IsNullOrEmpty(image)) continue;
                        profile.ActionImages90[actionName] = image;
                    }
                }

                foreach (var page in profile20.EncoderPages)
                {
                    foreach (var control in page.Controls)
                    {
                        this.CopyActionImage(DeviceControlActionType.Press, profile, actions, control);
                        this.CopyActionImage(DeviceControlActionType.Rotate, profile, actions, control);
                    }
                }
            }
        }

        /// <summary>
        /// Attaches a per-mode actions model to the layout mode itself, so the serialized profile
        /// carries the actions next to each mode.
        /// </summary>
        private void IncludeLayoutModeActions(SupportedApplication app, ApplicationProfile profile, ProfileLayoutMode layoutMode)
        {
            var actions = new ApplicationModeActions20(this.evteFen, app.DeviceType, app, profile, layoutMode);
            layoutMode.Actions = actions;
        }

        /// <summary>
        /// Collects one base64 image per wheel page of each ProfileLayoutMode20 mode, keyed by page
        /// name. A null tool or null bitmap is skipped.
        /// </summary>
        private Dictionary<String, String> GetWheelImages(ApplicationProfile profile)
        {
            var wheelImages = new Dictionary<String, String>();

            foreach (var layoutMode in profile.Layout.LayoutModes)
            {
                if (!(layoutMode is ProfileLayoutMode20 layoutMode20))
                {
                    continue;
                }

                foreach (var wheelPage in layoutMode20.WheelPages)
                {
                    // Any exception for one page is logged and skipped, so one failing template
                    // does not fail the whole request.
                    try
                    {
                        if (this.evteFen.PluginManager
                                                  .CreateWheelTool(profile.NativePluginName, wheelPage.TemplateName, wheelPage.Parameters, profile, null) is { } wheelTool)
                        {
                            using (var bitmap = wheelTool.GetImage())
                            {
                                if (!(bitmap is null))
                                {
                                    // A duplicate page name makes Add throw. That exception lands
                                    // in the catch below and is logged, and the first image for
                                    // the name is kept.
                                    wheelImages.Add(wheelPage.Name, bitmap.ToBase64String());
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warning(ex, "CreateWheelTool() for '" + wheelPage.TemplateName + "' failed");
                    }
                }
            }

            return wheelImages;
        }

        /// <summary>
        /// Resets both dynamic page lists for each mode before filling them, so a second call does
        /// not stack pages.
        /// </summary>
        private void IncludeDynamicPages(ApplicationProfile profile)
        {
            foreach (var layoutMode in profile.Layout.LayoutModes)
            {
                layoutMode.DynamicEncoderPages = new List<PluginDynamicEncoderPage>();
                layoutMode.DynamicButtonPages = new List<PluginDynamicButtonPage>();

                if (profile.HasNativePlugin)
                {
                    // The native plugin receives the mode's name, while the additional plugins
                    // below receive null as the mode.
                    this.AddPluginPages(profile.NativePluginName, layoutMode.ModeName, layoutMode);
                }

                foreach (var audName in profile.AdditionalNativePluginNames)
                {
                    this.AddPluginPages(audName, null, layoutMode);
                }
            }
        }

        /// <summary>
        /// A stored setting is returned even when a default is supplied. The default is used only
        /// when the setting is missing. If there is no default either, the request fails with
        /// NotFound.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetProfileSetting(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var settingName = request.GetSettingName();
            var defaultValue = request.GetDefaultValue();

            if (!profile.TryGetProfileSetting(settingName, out var value))
            {
                return defaultValue ?? throw new RequestException("Profile does not contain the requested setting", ZalbevanErrorCodes.NotFound);
            }

            return value;
        }

        /// <summary>
        /// Returns whatever SetProfileSetting reports.
        /// </summary>
        [WebSocketServerMethod]
        private Object SetProfileSetting(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var settingName = request.GetSettingName();
            var value = request.GetSettingValue();
            return profile.SetProfileSetting(settingName, value);
        }

        [WebSocketServerMethod]
        private Object DeleteProfileSetting(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var settingName = request.GetSettingName();
            return profile.DeleteProfileSetting(settingName);
        }

        /// <summary>
        /// The device type defaults to Unknown. The Select is deferred, so the plugin models are
        /// only built when the result is enumerated.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetAdditionalNativePlugins(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType(DeviceType.Unknown);
            var plugins = this.evteFen.PluginManager.GetAdditionalPlugins(deviceType)
                            .Select(p => new PluginInfoModel(p, this.evteFen));
            return plugins;
        }

        /// <summary>
        /// Every named plugin is checked before anything changes. Any unknown plugin, unsupported
        /// device type or plugin not usable as an additional plugin throws, and the profile stays
        /// untouched.
        /// </summary>
        [WebSocketServerMethod]
        private Object SetAdditionalNativePlugins(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var pluginNames = request.GetDataAsStringArray();

            var plugins = this.evteFen.PluginManager.GetPlugins(pluginNames);
            if (plugins is null)
            {
                throw new RequestException("Called with unknown plugin.", ZalbevanErrorCodes.NotSupported);
            }

            foreach (var p in plugins)
            {
                if (!this.evteFen.PluginManager.IsPluginSupportedByDevice(p, profile.DeviceType))
                {
                    throw new RequestException($"Plugin '{p.Name}' is not supported on device type {profile.DeviceType}.", ZalbevanErrorCodes.NotSupported);
                }

                if (!p.CanBeUsedAsAdditionalPlugin)
                {
                    throw new RequestException($"Plugin '{p.Name}' cannot be added as an additional plugin.", ZalbevanErrorCodes.NotSupported);
                }
            }

            // A false result from the profile is turned into an Unknown error, so success is only
            // ever reported as true.
            if (!profile.SetAdditionalNativePlugins(pluginNames))
            {
                throw new RequestException("Failed to set additional plugins.", ZalbevanErrorCodes.Unknown);
            }

            return true;
        }


        /// <summary>
        /// Builds the actions for each named plugin from its first and only mode, keyed by the
        /// plugin's own Name. The first plugin that is missing or does not have exactly one mode
        /// aborts the whole request.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetAdditionalPluginActions(WebSocketRequest request)
        {
            var pluginNames = request.GetDataAsStringArray();
            var deviceType = request.GetDeviceType(DeviceType.Unknown);
            var apmb = new ApplicationModePluginActionsBuilder(this.evteFen);
            var actions = new Dictionary<String, ApplicationModePluginActions>();

            foreach (var pluginName in pluginNames)
            {
                if (!this.evteFen.PluginManager.TryGetPlugin(pluginName, out var plugin) || !plugin.HasOnlyOneMode())
                {
                    throw new RequestException("Called with unknown or invalid plugin.", ZalbevanErrorCodes.NotFound);
                }

                actions[plugin.Name] = apmb.Build(deviceType, plugin, plugin.Modes[0]);
            }
            return actions;
        }

        /// <summary>
        /// Fails with NotFound when the named plugin is not loaded. Otherwise it returns a
        /// plugin-specific page model wrapped in a ProfileContextWrapper.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetPluginProfileData2(WebSocketRequest request)
        {
            var app = this.GetApplication(request);
            var profile = this.GetApplicationProfile(request);
            var pluginName = request.GetPluginName();
            if (!this.evteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
            {
                throw new RequestException("Plugin '" + pluginName + "' not loaded.", ZalbevanErrorCodes.NotFound);
            }

            var profileData = new PageModelFactory(this.evteFen, app, profile, plugin);
            var aopd = new ProfileContextWrapper(profileData);
            return aopd;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Rejects plugins that cannot serve as additional plugins, then returns the profile's own
        /// result for the add.
        /// </summary>
        [WebSocketServerMethod]
        private Object AddAdditionalNativePlugin(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var plugin = this.GetPlugin(request);

            if (!plugin.CanBeUsedAsAdditionalPlugin)
            {
                throw new RequestException($"Plugin '{plugin.Name}' cannot be added as an additional plugin.", ZalbevanErrorCodes.NotSupported);
            }

            return profile.AddAdditionalNativePlugin(plugin.Name);
        }

        /// <summary>
        /// Removes the plugin by name and returns the profile's result.
        /// </summary>
        [WebSocketServerMethod]
        private Object RemoveAdditionalNativePlugin(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var pluginName = request.GetPluginName();
            return profile.RemoveAdditionalNativePlugin(pluginName);
        }

        /// <summary>
        /// Creates an empty macro to get its generated name, then fills it from the request data.
        /// The name is returned, and the result of the modify call is not checked.
        /// </summary>
        [WebSocketServerMethod]
        private Object CreateMacroCommand(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var commandDescr = request.GetDataAsObject<ApplicationProfileMacroCommand>();
            var macroName = profile.CreateMacroCommand();
            profile.ModifyMacroCommand(macroName, commandDescr);
            return macroName;
        }

        /// <summary>
        /// Same create-then-fill sequence as CreateMacroCommand, using the multi-command
        /// description.
        /// </summary>
        [WebSocketServerMethod]
        private Object CreateMacroMultiCommand(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var macroDescr = request.GetDataAsObject<ApplicationProfileMacroMultiCommand>();
            var macroName = profile.CreateMacroMultiCommand();
            profile.ModifyMacroCommand(macroName, macroDescr);
            return macroName;
        }

        /// <summary>
        /// Returns the profile's result for the delete.
        /// </summary>
        [WebSocketServerMethod]
        private Object DeleteMacroCommand(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            return profile.DeleteMacroCommand(macroName);
        }
        /// <summary>
        /// With the copy flag set, CopyMacroAction's result is returned as is. Otherwise a
        /// successful move returns the unchanged macro name, and a failed move returns null.
        /// </summary>
        [WebSocketServerMethod]
        private Object MoveMacroCommand(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var groupName = request.GetGroupName();
            if (request.GetParameterBoolean(ParameterGroupCopy, false))
            {
                return profile.CopyMacroAction(macroName, groupName);
            }

            return profile.MoveMacroCommand(macroName, groupName) ? macroName : null;
        }

        /// <summary>
        /// Overwrites the named macro with the request data and returns the profile's result.
        /// </summary>
        [WebSocketServerMethod]
        private Object ModifyMacroCommand(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var commandDescr = request.GetDataAsObject<ApplicationProfileMacroCommand>();
            return profile.ModifyMacroCommand(macroName, commandDescr);
        }

        /// <summary>
        /// Uses the same ModifyMacroCommand call as ModifyMacroCommand, passing a multi-command
        /// description.
        /// </summary>
        [WebSocketServerMethod]
        private Object ModifyMacroMultiCommand(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var macroDescr = request.GetDataAsObject<ApplicationProfileMacroMultiCommand>();
            return profile.ModifyMacroCommand(macroName, macroDescr);
        }

        /// <summary>
        /// Creates an empty adjustment macro for its name, fills it from the request data and
        /// returns the name. The result of the modify call is not checked.
        /// </summary>
        [WebSocketServerMethod]
        private Object CreateMacroAdjustment(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var adjustmentDescr = request.GetDataAsObject<ApplicationProfileMacroAdjustment>();
            var macroName = profile.CreateMacroAdjustment();
            profile.ModifyMacroAdjustment(macroName, adjustmentDescr);
            return macroName;
        }

        /// <summary>
        /// Returns the profile's result for the delete.
        /// </summary>
        [WebSocketServerMethod]
        private Object DeleteMacroAdjustment(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            return profile.DeleteMacroAdjustment(macroName);
        }

        /// <summary>
        /// Copying goes through the same CopyMacroAction call as commands. A move returns the name
        /// on success and null on failure.
        /// </summary>
        [WebSocketServerMethod]
        private Object MoveMacroAdjustment(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var groupName = request.GetGroupName();
            if (request.GetParameterBoolean(ParameterGroupCopy, false))
            {
                return profile.CopyMacroAction(macroName, groupName);
            }

            return profile.MoveMacroAdjustment(macroName, groupName) ? macroName : null;
        }

        #endregion
    }
}
