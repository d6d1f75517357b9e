/*
 * Serves application, profile and action-icon operations as WebSocket request handlers marked with
 * WebSocketServerMethod. Each handler reads its arguments from a WebSocketRequest, and most pass
 * them to the plugin manager, profile manager or state manager of the shared evteFen instance.
 * Icon lookups share one fallback chain: an icon stored in the profile, then an animated profile
 * image, then a default template built from plugin, profile-action or macro sources and recoloured
 * with plugin colours. Four handlers forward application and profile change events to clients
 * through SendEvent. Application data is deep-copied before it is trimmed or extended, so the
 * profile manager's own objects stay unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


using WebSocketSharp;
using WebSocketSharp.Server;

using Zalbevan;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    public partial class ZalbevanWebSocketServer
    {
        private const String AuthenticationKey = "YOUR_AUTHENTICATION_KEY";
        private const String ProtocolName = "zalbevan";

        private readonly INativeApi nativeApi;
        private readonly INativeMethods nativeMethods;
        private readonly EvteFen evteFen;

        private WebSocketServer webSocketServer;
        private String logDirectory;

        private bool isRunning = false;
        private readonly String embeddedResourceBase64;

        private String editedActionName = "";
        private ApplicationProfileInfo copiedMacrosSourceProfileInfo;
        private ApplicationProfileInfo activeProfileInfo;

        #region Websocket WebSocketRequest Methods

        [WebSocketServerMethod]
        private Object GetActionIcon(WebSocketRequest request)
        {
            // Resolves the icon through three sources in order, and the first one that succeeds
            // wins. These are the icon saved in the profile, an animated image from the profile,
            // and a default template. Only when all three fail does the request end in an
            // ActionNotFound exception.
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var actionString = new ActionString(actionName);
            var size = PluginImageSize.Width60;
            ActionIcon icon;
            if (profile.TryGetActionIcon(actionName, out icon))
            {
                return new { ActionName = actionName, Icon = icon };
            }
            else if (this.TryGetAnimatedActionIcon(profile, actionString, out icon))
            {
                return new { ActionName = actionName, Icon = icon };
            }
            else if (this.TryGetDefaultActionIcon(profile, actionString, label: null, size: size, actionIcon: out icon))
            {
                return new { ActionName = actionName, Icon = icon };
            }
            throw new ZalbevanException("Action Icon for actionName: \"" + actionName+ "\" not found!", ZalbevanErrorCodes.ActionNotFound);
        }

        [WebSocketServerMethod]
        private Object GetMultiStateActionIcons(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var actionString = new ActionString(actionName);
            var size = PluginImageSize.Width60;

            // The action must exist in a plugin and be a PluginMultistateDynamicCommand with
            // states. A missing action and a plain single-state action both produce the same
            // ActionNoMultipleStates error.
            if (!this.evteFen.PluginManager.TryGetPluginAction(actionString, out var action))
            {
                throw new ZalbevanException("Multistate action not found for action name: \"" + actionName+ "\"!", ZalbevanErrorCodes.ActionNoMultipleStates);
            }
            var monoAction = action as PluginMultistateDynamicCommand;
            if (monoAction == null || !monoAction.HasStates())
            {
                throw new ZalbevanException("Multistate action not found for action name: \"" + actionName + "\"!", ZalbevanErrorCodes.ActionNoMultipleStates);
            }

            // The result is keyed by state name, so a repeated state name keeps only the icon of
            // its last occurrence.
            var mapping = new Dictionary<String, ActionIcon>();
            foreach (var state in monoAction.States)
            {
                var stateName = state.Name;
                ActionIcon icon;
                // Each state is looked up under its own state-qualified action string, so
                // per-state icons saved in the profile take priority over a shared one.
                var stateActionString = actionString.WithStateName(stateName);
                if (profile.TryGetActionIcon(stateActionString, out icon))
                {
                    mapping[stateName] = icon;
                }
                else if (this.TryGetAnimatedActionIcon(profile, stateActionString, out icon))
                {
                    mapping[stateName] = icon;
                }
                else if (this.TryGetDefaultActionIcon(profile, stateActionString, state.DisplayName, size: size, actionIcon: out icon))
                {
                    mapping[stateName] = icon;
                }
                else
                {
                    // This last fallback never fails. It builds a text icon from the state's
                    // display name and the second and third items of the plugin's colour tuple, so
                    // every state ends up in the mapping.
                    var colors = this.evteFen.PluginManager.GetAllPluginBitmapColors(actionString.PluginName);
                    mapping[stateName] = ActionIcon.Create(state.DisplayName, colors.Item2, colors.Item3);
                }
            }
            return new { ActionName = actionName, Icon = mapping };
        }

        [WebSocketServerMethod]
        private Object SetActionIcon(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            // The icon arrives already normalized, and its original text is recorded with the
            // plugin manager before the profile stores it. The profile's return value becomes the
            // response.
            var icon = this.GetDataAsActionIcon(request);
            this.evteFen.PluginManager.SetActionIconOriginalText(actionName, icon);
            return profile.SetActionIcon(actionName, icon);
        }

        [WebSocketServerMethod]
        private Object SetMultiStateActionIcons(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var iconMapping = request.GetDataAsObject<Dictionary<String, ActionIcon>>();
            // Each icon is normalized in place, so the plugin manager and the profile both receive
            // the normalized objects.
            foreach (var icon in iconMapping.Values)
            {
                icon.Normalize();
            }
            this.evteFen.PluginManager.SetMultiStateActionIconsOriginalText(actionName, iconMapping);
            return profile.SetMultiStateActionIcons(actionName, iconMapping);
        }

        [WebSocketServerMethod]
        private Object DeleteActionIcon(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            // Only the profile's stored icon is removed. The next GetActionIcon then falls back to
            // the animated image or the default template.
            return profile.DeleteActionIcon(actionName);
        }

        [WebSocketServerMethod]
        private Object DeleteMultiStateActionIcons(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            return profile.DeleteMultiStateActionIcons(actionName);
        }

        [WebSocketServerMethod]
        private Object RenderActionIcon(WebSocketRequest request)
        {
            // Both dimensions are required parameters, and the image is rendered with sub-pixmaps
            // included.
            var width = request.GetRequiredParameterInt32("width");
            var height = request.GetRequiredParameterInt32("height");
            var icon = this.GetDataAsActionIcon(request);
            var image = ActionIconBuilder.CreateImage(width, height, icon, ActionImageBuilderFlags.IncludeSubPixmaps);
            if (image != null)
            {
                return new
                {
                    Width = image.Width,
                    Height = image.Height,
                    Data = image.ToBase64String(),
                };
            }
            // When the builder produces no image, the client receives null instead of an error.
            return null;
        }

        [WebSocketServerMethod]
        private Object GetDefaultActionIcon(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var actionString = new ActionString(actionName);
            var size = PluginImageSize.Width60;
            ActionIcon icon;
            // Skips the profile-stored and animated icons and returns only the generated template.
            // This lets a client compare a custom icon with its default.
            if (TryGetDefaultActionIcon(profile, actionString, label: null, size: size, actionIcon: out icon))
            {
                return new { ActionName = actionName, Icon = icon };
            }
            throw new ZalbevanException("Action Icon for actionName: \"" + actionName + "\" not found!", ZalbevanErrorCodes.ActionNotFound);
        }

        [WebSocketServerMethod]
        private Object SaveActionIcon(WebSocketRequest request)
        {
            var fileName = request.GetFileName();
            // The normalized icon is written as JSON to the file name taken from the request. The
            // serializer's result is returned to the client.
            return JsonHelpers.SerializeAnyObjectToFile(this.GetDataAsActionIcon(request), fileName);
        }

        private ActionIcon GetDataAsActionIcon(WebSocketRequest request)
        {
            // Every handler that accepts an icon goes through this helper, so Normalize always
            // runs before the icon is stored, rendered or saved.
            var icon = request.GetDataAsObject<ActionIcon>();
            icon.Normalize();
            return icon;
        }

        private bool TryGetAnimatedActionIcon(ApplicationProfile profile, ActionString actionString, out ActionIcon actionIcon)
        {
            // A profile image with a FrameCount of 0 is treated as absent, and the lookup falls
            // through to the default template.
            if (profile.TryGetActionImage(actionString, out var image) && image.FrameCount > 0)
            {
                actionIcon = ActionIcon.Create(ActionIconType.ActionIconIsAnimated);
                actionIcon.SetImage(image);
                return true;
            }
            actionIcon = null;
            return false;
        }

        private bool TryGetDefaultActionIcon(
            ApplicationProfile profile,
            ActionString actionString,
            String label,
            PluginImageSize size,
            out ActionIcon actionIcon)
        {
            // The four sources are tried left to right with short-circuiting. These are a ready
            // plugin template, the profile action's template action, a macro, and a plugin-created
            // template. The first one to succeed supplies actionIcon.
            if (this.evteFen.PluginManager.TryGetPluginActionIconTemplate(actionString, out actionIcon)
                || this.TryCreateProfileActionIconTemplate(profile, actionString, size, out actionIcon)
                || this.TryCreateMacroActionIconTemplate(profile, actionString, size, out actionIcon)
                || this.evteFen.PluginManager.TryCreatePluginActionIconTemplate(actionString, label, size, out actionIcon))
            {
                // Plugin colours override the template's colours one at a time. Each override
                // happens only if the plugin defines that colour, so a plugin with only a
                // background colour keeps the template's image and text colours.
                if (this.evteFen.PluginManager.TryGetPluginBackgroundColor(actionString, out var backgroundColor))
                {
                    actionIcon.BackgroundColor = new BitmapColor(backgroundColor);
                }
                if (this.evteFen.PluginManager.TryGetPluginForegroundColor(actionString, out var foregroundColor))
                {
                    actionIcon.SetImageColor(new BitmapColor(foregroundColor));
                }
                if (this.evteFen.PluginManager.TryGetPluginTextColor(actionString, out var textColor))
                {
                    actionIcon.SetTextColor(new BitmapColor(textColor));
                }
                return true;
            }
            return false;
        }

        private bool TryCreateProfileActionIconTemplate(
            ApplicationProfile profile,
            ActionString actionString,
            PluginImageSize size,
            out ActionIcon actionIcon)
        {
            // Only actions defined in the profile qualify. All other action strings return false
            // so the next source in the chain is tried.
            if (!profile.TryGetProfileAction(actionString, out var profileAction))
            {
                actionIcon = null;
                return false;
            }
            var templateActionName = new ActionString(profileAction.TemplateActionName);
            // The image comes from the template action, but the label is the profile action's own
            // display name, so a renamed copy shows its new name over the template's picture.
            var image = ApplicationProfileImages.GetActionImage(this.evteFen, profile, null, templateActionName.ToString(), size);
            actionIcon = CreateActionIcon(actionString.PluginName, profileAction.DisplayName, image);
            return true;
        }

        private bool TryCreateMacroActionIconTemplate(
            ApplicationProfile profile,
            ActionString actionString,
            PluginImageSize size,
            out ActionIcon actionIcon)
        {
            // Non-macro action strings are rejected before the profile is searched.
            if (!ServiceStrings.IsMacroAction(actionString))
            {
                actionIcon = null;
                return false;
            }
            // The macro is found by the action parameter, while its image is looked up by the full
            // action string.
            if (!profile.TryGetMacroAction(actionString.ActionParameter, out var macroAction))
            {
                actionIcon = null;
                return false;
            }
            var image = ApplicationProfileImages.GetActionImage(this.evteFen, profile, null, actionString.ToString(), size);
            actionIcon = this.CreateActionIcon(actionString.PluginName, macroAction.DisplayName, image);
            return true;
        }

        private ActionIcon CreateActionIcon(String pluginPackageName, String label, BitmapImage actionImage)
        {
            return this.evteFen.PluginManager.CreateActionIcon(pluginPackageName, label, actionImage);
        }

        [WebSocketServerMethod]
        private Object GetApplicationList(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();

            // The list is materialized before wrapping, and the items are returned sorted by
            // display name.
            var apps = this.evteFen.ProfileManager.GetApplications(deviceType).ToList();
            var applicationItems = new List<ApplicationListItem>();
            foreach (var application in apps)
            {
                applicationItems.Add(new ApplicationListItem(application, this.evteFen));
            }
            return applicationItems.OrderBy(x => x.DisplayName);
        }

        [WebSocketServerMethod]
        private Object GetApplicationProfileList(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var profileInfos = new List<ApplicationProfileInfo>();

            // Collects one ApplicationProfileInfo for every profile of every application for the
            // device, sorted by display name across all applications.
            SupportedApplicationHelpers.ForEachProfile(this.evteFen.ProfileManager.GetApplications(deviceType), 
                (app, profile) =>
                {
                    profileInfos.Add(new ApplicationProfileInfo(profile, app));
                });
            
            return profileInfos.OrderBy(x => x.DisplayName);
        }

        [WebSocketServerMethod]
        private Object GetApplicationData(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            // includeAllLayoutModes defaults to true and includeProfileImages to false when a
            // parameter is missing.
            var includeAllLayoutModes = request.GetParameterBoolean("includeAllLayoutModes", true);
            var includeProfileImages = request.GetParameterBoolean("includeProfileImages", false);

            // Always make a copy of the data so we don't alter it when converting it to JSON
            // (of a list: the filtered sequence itself can't be read back into a copy)
            var apps = this.evteFen.ProfileManager.GetApplications(deviceType).ToList().CreateDeepCopy(true);

            // Hide the non-customizable layout modes (Plus, None) from the client and include the dynamic pages
            SupportedApplicationHelpers.ForEachProfile(apps, (app, profile) =>
            {
                // Runs for every profile before the layout-mode choice below, so non-customizable
                // modes are always removed and dynamic pages always added.
                this.RemoveNonCustmizableLayoutModes(profile);
                this.IncludeDynamicPages(profile);
            });

            if (!includeAllLayoutModes)
            {
                // Without all layout modes, every mode is cleared from the copy. The
                // null-conditional skips profiles that have no Layout.
                SupportedApplicationHelpers.ForEachProfile(apps, (app, profile) => profile.Layout?.LayoutModes.Clear());
            }
            else
            {
                // Actions are attached per remaining layout mode, that is, after the
                // non-customizable modes were removed above.
                SupportedApplicationHelpers.ForEachLayoutMode(apps, (app, profile, mode) => this.IncludeLayoutModeActions(app, profile, mode));
            }

            if (includeProfileImages)
            {
                SupportedApplicationHelpers.ForEachProfile(apps, (app, profile) =>
                {
                    this.IncludeProfileImages(app, profile);
                });
            }

            return apps;
        }

        #region NotifyApplication

        private void OnApplicationListChanged(object sender, ApplicationChangedEventArgs e)
        {
            // Forwards the event arguments unchanged to clients under a fixed event name. The
            // three handlers below follow the same pattern with their own names.
            SendEvent("applicationListChanged", e);
        }

        private void OnApplicationChanged(object sender, ApplicationChangedEventArgs e)
        {
            SendEvent("applicationChanged", e);
        }

        private void OnApplicationDefaultProfileChanged(object sender, ApplicationProfileChangedEventArgs e)
        {
            SendEvent("applicationDefaultProfileChanged", e);
        }

        private void OnApplicationProfileChanged(object sender, ApplicationProfileChangedEventArgs e)
        {
            SendEvent("applicationProfileChanged", e);
        }

        #endregion

        [WebSocketServerMethod]
        private Object ModifyApplication(WebSocketRequest request)
        {
            var applicationName = request.GetApplicationName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();

            return this.evteFen.ProfileManager.ModifyApplication(applicationName, displayName, description);
        }

        [WebSocketServerMethod]
        private Object GetApplicationIcon(WebSocketRequest request)
        {
            var applicationName = request.GetApplicationName();

            // An application without an icon yields an empty string, so the client always receives
            // a string.
            return this.evteFen.ProfileManager.GetApplicationIcon(applicationName)?.ToBase64String() ?? "";
        }

        [WebSocketServerMethod]
        private Object SetApplicationIcon(WebSocketRequest request)
        {
            var applicationName = request.GetApplicationName();
            // The decoded image is disposed once the profile manager call returns.
            using (var bitmapImage = request.GetImage("icon"))
            {
                return this.evteFen.ProfileManager.SetApplicationIcon(applicationName, bitmapImage);
            }
        }

        [WebSocketServerMethod]
        private Object SetDefaultApplicationProfile(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileName = request.GetProfileName();

            return this.evteFen.ProfileManager.SetDefaultApplicationProfile(deviceType, applicationName, profileName);
        }

        // Get/SetFollowActiveApplicationMode: as the left-out edition ConfigurationWindowMessageHandler.2.cs has them.
        [WebSocketServerMethod]
        private Object GetFollowActiveApplicationMode(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            // Echoes the device type next to the mode so the client can match the answer to its
            // request.
            return new { DeviceType = deviceType, FollowActiveApplicationMode = this.evteFen.StateManager.GetFollowActiveApplicationMode(deviceType) };
        }

        [WebSocketServerMethod]
        private Object SetFollowActiveApplicationMode(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var enable = request.GetEnable();
            // Enabling returns true once the mode is set. Disabling must also pin the current
            // application to the required "activeApp" parameter. For example, enable=false with
            // the mode set returns the result of SetCurrentApplicationName, while enable=true
            // skips that call. If the mode cannot be set, the failure is traced and false is
            // returned.
            if (this.evteFen.StateManager.SetFollowActiveApplicationMode(deviceType, enable))
            {
                return enable || this.evteFen.StateManager.SetCurrentApplicationName(deviceType, request.GetRequiredParameterString("activeApp"));
            }

            Tracer.Error($"Failed to set the follow active app mode to {enable} for the {deviceType} device");
            return false;
        }

        // ResetDeviceApplicationProfiles: as the left-out edition ConfigurationWindowMessageHandler.ProfileData.cs has it.
        [WebSocketServerMethod]
        private Object ResetDeviceApplicationProfiles(WebSocketRequest request)
        {
            // All names are converted to device types before the first reset, because ToArray runs
            // the whole conversion first. A null or empty list is rejected with InvalidData.
            var devices = request.GetDataAsStringArray()?.Select(name => name.ToDeviceType()).ToArray();
            if (devices is null || devices.Length < 1)
            {
                throw new ZalbevanException("devices are empty", ZalbevanErrorCodes.InvalidData);
            }

            foreach (var device in devices)
            {
                this.evteFen.ProfileManager.ResetApplications(device);
            }

            return true;
        }

        [WebSocketServerMethod]
        private Object SetCurrentApplication(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();

            return this.evteFen.StateManager.SetCurrentApplicationName(deviceType, applicationName);
        }

        [WebSocketServerMethod]
        private Object LockApplication(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();

            return this.evteFen.StateManager.LockApplication(deviceType, applicationName);
        }

        [WebSocketServerMethod]
        private Object UnlockApplication(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();

            return this.evteFen.StateManager.UnlockApplication(deviceType);
        }

        [WebSocketServerMethod]
        private Object EnableApplication(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var enable = request.GetEnable();

            return this.evteFen.ProfileManager.EnableApplication(deviceType, applicationName, enable);
        }

        [WebSocketServerMethod]
        private Object EnableApplicationList(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var dataItems = request.GetDataAsArray<ApplicationEnableRequest>();

            // The &= operator does not short-circuit, so every item is still applied after a
            // failure. The result is true only if all succeeded, and an empty array returns true.
            Boolean allEnabled = true;
            for (int i = 0; i < dataItems.Length; i++)
            {
                var dataItem = dataItems[i];
                allEnabled &= this.evteFen.ProfileManager.EnableApplication(deviceType, dataItem.ApplicationName, dataItem.Enable);
            }

            return allEnabled;
        }

        [WebSocketServerMethod]
        private Object GetApplicationProfileTemplates(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            // Templates exist only for applications backed by a native plugin. A missing
            // application or an empty plugin name ends in ApplicationProfileNotFound.
            var nativePluginName = this.GetApplication(request)?.NativePluginName;
            if (String.IsNullOrEmpty(nativePluginName))
            {
                throw new RequestException($"SetTouchWheel data. applicationName: {applicationName}, deviceType: {deviceType} not found or not a native plugin.", ZalbevanErrorCodes.ApplicationProfileNotFound);
            }
            GetPlugin(nativePluginName);
            return this.evteFen.PluginManager.GetProfileTemplates(nativePluginName, deviceType);
        }

        [WebSocketServerMethod]
        private Object CreateApplicationProfile(WebSocketRequest request)
        {
            // Need to handle CreateApplicationProfile differently depending on if it's a native plugin or not.
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileDisplayName = request.GetProfileDisplayName();
            var nativePluginName = request.GetParameterString("nativePluginName", null);

            // Creates a plain profile first unless isNativePlugin is set. A null result from the
            // plain path triggers one retry through the native-plugin path. A null result from the
            // native path is returned as it is.
            var isNativePlugin = request.GetParameterBoolean("isNativePlugin", false);
            var profileName = CreateProfile(isNativePlugin);
            if (profileName == null && !isNativePlugin)
            {
                Tracer.Warning("CreateApplicationProfile failed, retrying with the native plugin.");
                profileName = CreateProfile(true);
            }
            return profileName;

            // Inner methods 
            String CreateProfile(bool isNative) {
                // The mappings give each device type one action string. The plain path passes them
                // empty.
                var mappings = new Dictionary<DeviceType, String>();
                if (!isNative)
                {
                    return this.evteFen.ProfileManager.CreateApplicationProfile(deviceType, applicationName, profileDisplayName, mappings);
                }

                var plugin = GetPlugin(nativePluginName);
                var commands = plugin.Commands.OfType<PluginDynamicCommandBase>().ToList();
                // A plugin without dynamic commands only logs a warning, and the profile is still
                // created with empty mappings.
                if (commands.Count == 0)
                {
                    Tracer.Warning($"CreateApplicationProfile error: nativePluginName: {nativePluginName} is not a Dynamic Adjustment Plugin.");
                }
                // Get the Action Bindings 
                foreach (var command in commands)
                {
                    var config = command.GetPluginDynamicActionConfiguration();
                    var actionName = $"{command.Name}";
                    foreach (var pair in config.ActionMappings)
                    {
                        // A null mapping value means the device uses the command's own name. For
                        // example, a command "Zoom" with mapping {X: null} maps device X to the
                        // plugin's "Zoom" action.
                        var deviceActionName = pair.Value == null ? actionName : $"{pair.Value}";
                        // The first command to map a device type wins. A later command mapping the
                        // same type to the same action string is accepted, and one mapping it to a
                        // different action string aborts creation with an exception.
                        if (!mappings.ContainsKey(pair.Key))
                        {
                            mappings[pair.Key] = new ActionString(plugin.PackageName, deviceActionName).ToString();
                        }
                        else if (!mappings[pair.Key].Equals(new ActionString(plugin.PackageName, deviceActionName).ToString()))
                        {
                            throw new ZalbevanException("Action already mapped for: " + pair.Key);
                        }
                    }
                }

                return this.evteFen.ProfileManager.CreateApplicationProfile(deviceType, applicationName, profileDisplayName, mappings);
            }
        }

        [WebSocketServerMethod]
        private Object CreateNewApplicationProfile(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var crossPlatformName = request.GetProcessOrBundleName();
            var applicationDisplayName = request.GetApplicationDisplayName();
            var profileDisplayName = request.GetProfileDisplayName();

            // The application is identified by its process or bundle name, and the profile is
            // created with no flags.
            return this.evteFen.ProfileManager.CreateNewApplicationProfile(deviceType, crossPlatformName, applicationDisplayName, profileDisplayName, Zalbevan.ApplicationProfileFlags.None);
        }

        [WebSocketServerMethod]
        private Object DuplicateApplicationProfile(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileName = request.GetProfileName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();

            // Copies an existing profile under a new display name and description within the same
            // application and device type.
            return this.evteFen.ProfileManager.DuplicateApplicationProfile(deviceType, applicationName, profileName, displayName, description);
        }

        [WebSocketServerMethod]
        private Object DeleteApplicationProfile(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileName = request.GetProfileName();

            return this.evteFen.ProfileManager.DeleteApplicationProfile(deviceType, applicationName, profileName);
        }

        [WebSocketServerMethod]
        private Object ModifyApplicationProfile(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileName = request.GetProfileName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();

            // Changes only the display name and description. The profile is still identified by
            // device type, application name and profile name.
            return this.evteFen.ProfileManager.ModifyApplicationProfile(deviceType, applicationName, profileName, displayName, description);
        }       

        #endregion
    }
}
