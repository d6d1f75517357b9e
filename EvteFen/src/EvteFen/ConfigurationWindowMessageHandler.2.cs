/*
 * Serves configuration-window requests about action icons and applications. It reads, sets,
 * deletes, renders, saves and bulk-changes icons in application profiles, and it lists, describes
 * and edits applications and their profiles. Each request handler takes the profile, action name
 * and parameters from a ZalbevanMessageRequest and returns a Boolean, an anonymous object or the
 * result of the manager it called. Icon lookup runs as a cascade. It first tries the action's own
 * state, then its adjustment rewritten as a command, then the plugin action behind a profile
 * action, and finally a chain of default templates. Icons sent by the client pass through
 * GetDataAsActionIcon so they are normalized before use. Application and profile events are
 * forwarded to the client as named events.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using EvteFen.Devices.Zalbevan7Devices;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        private readonly INativeMethods nativeMethods;

        private readonly String basePath;

        private String clientEventName;

        private Boolean isApplying;

        private String configurationWindowId;

        private ApplicationProfileInfo previousProfile;

        private ApplicationProfileInfo applicationProfileInfo;

        /// <summary>
        /// Looks the icon up through the full TryGetActionIcon cascade at the fixed 60-pixel width.
        /// A miss raises NotFound instead of returning null. On success the action name is echoed
        /// back with the icon.
        /// </summary>
        private Object GetActionIcon(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var imageSize = PluginImageSize.Width60;
            if (!this.TryGetActionIcon(profile, actionName, imageSize, out var actionIcon))
            {
                throw new ZalbevanException("[GetActionIcon] Error, failed to get the '" + actionName + "' action icon", ZalbevanErrorCodes.NotFound, null);
            }
            return new
            {
                Action = actionName,

                Icon = actionIcon
            };
        }

        /// <summary>
        /// The multi-state counterpart of GetActionIcon. It always passes isFound as false, and a
        /// miss raises ProfileActionIconNotFound rather than NotFound. Icons is a map from state
        /// name to that state's icon.
        /// </summary>
        private Object GetMultiStateActionIcons(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var imageSize = PluginImageSize.Width60;
            if (!this.TryGetMultiStateActionIcons(profile, actionName, imageSize, false, out var actionIcons))
            {
                throw new ZalbevanException("[GetMultiStateActionIcons] Error, failed to get the '" + actionName + "' action icons", ZalbevanErrorCodes.ProfileActionIconNotFound, null);
            }
            return new
            {
                Action = actionName,

                Icons = actionIcons
            };
        }

        /// <summary>
        /// Succeeds only for an action with states: a macro of type
        /// ApplicationProfileMacroMultiCommand, or a plugin action of type
        /// PluginMultistateDynamicCommand. The lookup settings and the output map are held in one
        /// IconLookupContext2 that each ResolveActionIcon call receives by ref. What is returned is
        /// context.IconsByName, so the states are collected through that context and not through
        /// the local dictionary.
        /// </summary>
        private Boolean TryGetMultiStateActionIcons(ApplicationProfile profile, String actionName, PluginImageSize imageSize, Boolean isFound, out Dictionary<String, ActionIcon> actionIcons)
        {
            var context = default(IconLookupContext2);
            context.Profile = profile;
            context.Handler = this;
            context.ImageSize = imageSize;
            context.IsFound = isFound;
            actionIcons = null;
            context.IconsByName = new Dictionary<String, ActionIcon>();
            context.ActionText = new ActionString(actionName);

            // Both outcomes of the macro branch return. A macro-form action that is missing, is
            // not a multi-command, or has zero states logs and fails, and is never looked up as a
            // plugin action.
            if (ServiceStrings.IsMacroAction(context.ActionText))
            {
                if (context.Profile.TryGetMacroAction(context.ActionText.ActionParameter, out var macro))
                {
                    var multiCommand = macro as ApplicationProfileMacroMultiCommand;
                    if (multiCommand != null && multiCommand.States.Count != 0)
                    {
                        actionIcons = new Dictionary<String, ActionIcon>();
                        foreach (var state in multiCommand.States)
                        {
                            // Each state is resolved by its name and display name against the
                            // shared context, so later states see anything earlier states stored
                            // there.
                            ResolveActionIcon(state.Name, state.DisplayName, ref context);
                        }
                        actionIcons = context.IconsByName;
                        return true;
                    }
                }
                Tracer.Error("HandlerGetMultiStateActionIcons: Action " + actionName + " not found");
                return false;
            }

            // Non-macro actions must be known plugin actions that are multistate and report
            // states. A plain plugin action or an unknown name falls through to the error log and
            // returns false.
            if (this.EvteFen.PluginManager.TryGetPluginAction(context.ActionText, out var pluginAction))
            {
                var multistateCommand = pluginAction as PluginMultistateDynamicCommand;
                if (multistateCommand != null && multistateCommand.HasStates())
                {
                    actionIcons = new Dictionary<String, ActionIcon>();
                    foreach (var state in multistateCommand.States)
                    {
                        ResolveActionIcon(state.Name, state.DisplayName, ref context);
                    }
                    actionIcons = context.IconsByName;
                    return true;
                }
            }
            Tracer.Error("HandlerGetMultiStateActionIcons: Action " + actionName + " is not a multistate plugin action");
            return false;
        }

        /// <summary>
        /// The icon from the request data is normalized first. SetProfileActionIcon then records
        /// its original text with the plugin manager before the profile stores it, and the
        /// profile's Boolean is the reply.
        /// </summary>
        private Object SetActionIcon(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var actionIcon = this.GetDataAsActionIcon(request);
            return this.SetProfileActionIcon(profile, actionName, actionIcon);
        }

        /// <summary>
        /// GetDataAsActionIcon handles only a single icon, so each value in the incoming
        /// state-to-icon map is normalized here before the map is stored.
        /// </summary>
        private Object SetMultiStateActionIcons(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var actionIcons = request.GetDataAsObject<Dictionary<String, ActionIcon>>();
            foreach (var icon in actionIcons.Values)
            {
                icon.Normalize();
            }
            return this.SetProfileMultiStateActionIcon(profile, actionName, actionIcons);
        }

        /// <summary>
        /// The profile decides what deletion returns. Nothing is checked or logged here.
        /// </summary>
        private Object DeleteActionIcon(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            return profile.DeleteActionIcon(actionName);
        }

        private Object DeleteMultiStateActionIcons(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            return profile.DeleteMultiStateActionIcons(actionName);
        }

        /// <summary>
        /// Width, height and the icon come from the request. When "__flags_" is absent the builder
        /// gets UseCache and GetFileSize. A null image from the builder yields a null reply.
        /// Otherwise the reply carries the rendered size and the image as base64.
        /// </summary>
        private Object RenderActionIcon(ZalbevanMessageRequest request)
        {
            var width = request.GetWidth();
            var height = request.GetHeight();
            request.GetParameterBoolean("__noCache_", false);
            var flags = request.GetParameterFlagsEnum<ActionImageBuilderFlags>("__flags_", ActionImageBuilderFlags.UseCache | ActionImageBuilderFlags.GetFileSize);
            var actionIcon = this.GetDataAsActionIcon(request);
            var image = ActionIconBuilder.CreateImage(width, height, actionIcon, flags);
            if (!(image is null))
            {
                return new
                {
                    Width = image.Width,

                    Height = image.Height,

                    DataBase64 = image.ToBase64String()
                };
            }
            return null;
        }

        /// <summary>
        /// Skips the profile-specific resolution in TryGetActionIcon and goes straight to the
        /// template chain. The display name is null, so the last-resort plugin template gets no
        /// label from here.
        /// </summary>
        private Object GetDefaultActionIcon(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var actionString = new ActionString(actionName);
            var imageSize = PluginImageSize.Width60;
            if (!this.TryGetDefaultActionIcon(profile, actionString, null, imageSize, out var actionIcon))
            {
                throw new ZalbevanException("[GetDefaultActionIcon] Error, failed to get the '" + actionName + "' action icon", ZalbevanErrorCodes.NotFound, null);
            }
            return new
            {
                Action = actionName,

                Icon = actionIcon
            };
        }

        /// <summary>
        /// Writes the normalized icon from the request as JSON to the requested file name, and
        /// returns the serializer's result.
        /// </summary>
        private Object SaveActionIcon(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();
            return JsonHelpers.SerializeAnyObjectToFile(this.GetDataAsActionIcon(request), fileName);
        }

        /// <summary>
        /// Every handler that accepts an icon from the client goes through here. Storing,
        /// rendering, saving and bulk changes therefore all see an icon that has already been
        /// normalized.
        /// </summary>
        private ActionIcon GetDataAsActionIcon(ZalbevanMessageRequest request)
        {
            var actionIcon = request.GetDataAsObject<ActionIcon>();
            actionIcon.Normalize();
            return actionIcon;
        }

        /// <summary>
        /// Wraps the profile's stored image for the action in a new UserImage icon. If the profile
        /// has no image, it fails with a null icon.
        /// </summary>
        private Boolean TryCreateActionIconFromUserImage(ApplicationProfile profile, ActionString actionString, out ActionIcon actionIcon)
        {
            if (profile.TryGetActionImage(actionString, out var image))
            {
                actionIcon = ActionIcon.Create(ActionIconType.UserImage);
                actionIcon.SetImage(image);
                return true;
            }
            actionIcon = null;
            return false;
        }

        /// <summary>
        /// All attempts share one IconLookupContext passed by ref, and each attempt only swaps
        /// context.actionString before ResolveIconState runs again. The first attempt that succeeds
        /// wins. If none succeeds, a display name is built and the default template chain decides.
        /// </summary>
        private Boolean TryGetActionIcon(ApplicationProfile profile, String actionName, PluginImageSize imageSize, out ActionIcon actionIcon)
        {
            var context = default(IconLookupContext);
            context.profile = profile;
            context.name = actionName;
            context.handler = this;
            context.icon = null;
            context.actionString = new ActionString(context.name);

            if (ResolveIconState(ref context))
            {
                actionIcon = context.icon;
                return true;
            }

            // The adjustment is rewritten in command form. context.name goes in by ref, so the
            // later display-name lookup uses whatever name this call leaves there.
            context.actionString = ServiceStrings.ExtractAdjustmentAsCommand(context.actionString, ref context.name);
            if (ResolveIconState(ref context))
            {
                actionIcon = context.icon;
                return true;
            }

            // A profile action that maps to a plugin action gets one more try under the plugin
            // action's name. If that also fails, the mapped name is what the template chain
            // receives.
            if (context.profile.TryExtractPluginActionFromProfileAction(context.actionString, out var pluginActionName))
            {
                context.actionString = new ActionString(pluginActionName);
                if (ResolveIconState(ref context))
                {
                    actionIcon = context.icon;
                    return true;
                }
            }

            // The display name is computed only after every resolve attempt has failed. It is
            // passed on so that a template created by the plugin manager can carry a label.
            var displayName = ApplicationProfileImages.GetActionDisplayName(this.EvteFen, context.profile, context.name, imageSize, null);
            return this.TryGetDefaultActionIcon(context.profile, context.actionString, displayName, imageSize, out actionIcon);
        }

        /// <summary>
        /// Tries four sources in order: a stored plugin template, a profile-action template, a
        /// macro template, and a template created by the plugin manager. The first success is
        /// returned. The adjustment is extracted again here because GetDefaultActionIcon calls this
        /// method directly with the raw action string.
        /// </summary>
        private Boolean TryGetDefaultActionIcon(ApplicationProfile profile, ActionString actionString, String displayName, PluginImageSize imageSize, out ActionIcon actionIcon)
        {
            actionString = ServiceStrings.ExtractAdjustmentAsCommand(actionString);
            if (this.EvteFen.PluginManager.TryGetPluginActionIconTemplate(actionString, out actionIcon))
            {
                return true;
            }
            if (this.TryCreateProfileActionIconTemplate(profile, actionString, imageSize, out actionIcon))
            {
                return true;
            }
            if (this.TryCreateMacroActionIconTemplate(profile, actionString, imageSize, out actionIcon))
            {
                return true;
            }
            return this.EvteFen.PluginManager.TryCreatePluginActionIconTemplate(actionString, displayName, imageSize, out actionIcon);
        }

        /// <summary>
        /// The image comes from the profile action's template action, while the label is the
        /// profile action's own display name and the plugin name comes from the requested action
        /// string.
        /// </summary>
        private Boolean TryCreateProfileActionIconTemplate(ApplicationProfile profile, ActionString actionString, PluginImageSize imageSize, out ActionIcon actionIcon)
        {
            if (profile.TryGetProfileAction(actionString, out var profileAction) == false)
            {
                actionIcon = null;
                return false;
            }
            var templateAction = new ActionString(profileAction.TemplateActionName);
            var image = ApplicationProfileImages.GetActionImage(this.EvteFen, profile, null, templateAction.ToString(), imageSize);
            actionIcon = this.CreateActionIcon(actionString.PluginName, profileAction.DisplayName, image);
            return true;
        }

        /// <summary>
        /// Needs both the macro form and a macro the profile knows. The image is looked up under
        /// the macro action string itself.
        /// </summary>
        private Boolean TryCreateMacroActionIconTemplate(ApplicationProfile profile, ActionString actionString, PluginImageSize imageSize, out ActionIcon actionIcon)
        {
            if (ServiceStrings.IsMacroAction(actionString) && profile.TryGetMacroAction(actionString.ActionParameter, out var macro))
            {
                var image = ApplicationProfileImages.GetActionImage(this.EvteFen, profile, null, actionString.ToString(), imageSize);
                actionIcon = this.CreateActionIcon(actionString.PluginName, macro.DisplayName, image);
                return true;
            }
            actionIcon = null;
            return false;
        }

        private ActionIcon CreateActionIcon(String pluginName, String displayName, BitmapImage image)
        {
            return this.EvteFen.PluginManager.CreateActionIcon(pluginName, displayName, image);
        }

        /// <summary>
        /// The feature flags are required, and the icon is normalized before use. All pages are
        /// looked up as Press pages. With a page name, only that page in the named workspace
        /// changes, and a missing page raises NotFound. The reply is true whenever no exception is
        /// thrown.
        /// </summary>
        private Object ChangeMultipleActionIcons(ZalbevanMessageRequest request)
        {
            var context = default(ActionIconChangeContext);
            context.handler = this;
            this.GetProfileAndLayoutMode70(request, out context.profile, out var layoutMode);
            var workspaceName = request.GetWorkspaceName();
            var pageName = request.GetPageName();
            context.modifiableFeatures = request.GetRequiredParameterFlagsEnum<ActionIconModifiableFeatures>("features");
            context.icon = this.GetDataAsActionIcon(request);
            context.imageSize = PluginImageSize.Width60;
            var pageType = ProfileLayoutWorkspace7PageType.Press;

            if (!String.IsNullOrEmpty(pageName))
            {
                if (!layoutMode.TryGetPage(workspaceName, pageType, pageName, out var page))
                {
                    throw new ZalbevanException("[ChangeMultipleActionIcons] No corresponding pages found on the selected layout mode.", ZalbevanErrorCodes.NotFound, null);
                }
                ApplyMultiStateIcons(page, ref context);
            }
            else
            {
                // Without a page name the first workspace is used, whatever the workspace name
                // says, and every Press page in it is changed.
                foreach (var profileLayoutPage7 in layoutMode.Workspaces[0].PressPages)
                {
                    ApplyMultiStateIcons(profileLayoutPage7, ref context);
                }
            }
            return true;
        }

        /// <summary>
        /// Because ^ binds tighter than ||, TextIcon is cleared when the two icons differ in having
        /// text or differ in having an image. For example, an old icon with text only and a new
        /// icon with an image only differ on both checks, so TextIcon is removed from the flags.
        /// </summary>
        private void FixFeaturesToModify(ActionIcon newIcon, ActionIcon oldIcon, ref ActionIconModifiableFeatures features)
        {
            if (oldIcon.HasText() ^ newIcon.HasText() || oldIcon.HasImage() ^ newIcon.HasImage())
            {
                features &= ~ActionIconModifiableFeatures.TextIcon;
            }
        }

        /// <summary>
        /// The original text is registered with the plugin manager before the profile stores the
        /// icon. The profile's Boolean is returned.
        /// </summary>
        private Boolean SetProfileActionIcon(ApplicationProfile profile, String actionName, ActionIcon actionIcon)
        {
            this.EvteFen.PluginManager.SetActionIconOriginalText(actionName, actionIcon);
            return profile.SetActionIcon(actionName, actionIcon);
        }

        private Boolean SetProfileMultiStateActionIcon(ApplicationProfile profile, String actionName, Dictionary<String, ActionIcon> actionIcons)
        {
            this.EvteFen.PluginManager.SetMultiStateActionIconsOriginalText(actionName, actionIcons);
            return profile.SetMultiStateActionIcons(actionName, actionIcons);
        }

        /// <summary>
        /// Returns one ApplicationInfoModel per application for the device type, sorted by Name.
        /// </summary>
        private Object GetApplicationList(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applications = this.EvteFen.ProfileManager.GetApplications(deviceType).ToList();
            var applicationInfos = new List<ApplicationInfoModel>();
            foreach (var application in applications)
            {
                applicationInfos.Add(new ApplicationInfoModel(application, this.EvteFen));
            }
            return applicationInfos.OrderBy(app => app.Name);
        }

        /// <summary>
        /// Returns one entry per application-and-profile pair for the device type, sorted by
        /// profile display name.
        /// </summary>
        private Object GetApplicationProfileList(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var profileInfos = new List<ApplicationProfileInfo>();
            SupportedApplicationHelpers.ForEachProfile(this.EvteFen.ProfileManager.GetApplications(deviceType), delegate (SupportedApplication x, ApplicationProfile p)
            {
                profileInfos.Add(new ApplicationProfileInfo(x, p));
            });
            return profileInfos.OrderBy(p => p.ProfileDisplayName);
        }

        /// <summary>
        /// Both parameters are optional: images defaults to true and fastMode to false. Per-profile
        /// cleanup runs first. Then images are either removed from every profile or layout-mode
        /// actions are added. fastMode is checked independently afterwards, so it adds profile
        /// images even when images is false.
        /// </summary>
        private Object GetApplicationData(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var includeImages = request.GetParameterBoolean("images", true);
            var fastMode = request.GetParameterBoolean("fastMode", false);
            // The edits below are applied to the result of CreateDeepCopy, not to the collection
            // GetApplications returned.
            var applications = ObjectExtensions.CreateDeepCopy(this.EvteFen.ProfileManager.GetApplications(deviceType), true);
            SupportedApplicationHelpers.ForEachProfile(applications, delegate (SupportedApplication x, ApplicationProfile p)
            {
                this.RemoveNonCustmizableLayoutModes(p);
                this.IncludeDynamicPages(p);
            });
            if (!includeImages)
            {
                SupportedApplicationHelpers.ForEachProfile(applications, (x, p) => p.RemoveProfileImages());
            }
            else
            {
                SupportedApplicationHelpers.ForEachLayoutMode(applications, delegate (SupportedApplication x, ApplicationProfile p, ProfileLayoutMode l)
                {
                    this.IncludeLayoutModeActions(x, p, l);
                });
            }
            if (fastMode)
            {
                SupportedApplicationHelpers.ForEachProfile(applications, delegate (SupportedApplication x, ApplicationProfile p)
                {
                    this.IncludeProfileImages(x, p);
                });
            }
            return applications;
        }

        /// <summary>
        /// These four handlers forward their event arguments unchanged to the client under fixed
        /// event names.
        /// </summary>
        private void OnApplicationListChanged(Object sender, ApplicationChangedEventArgs e)
        {
            this.SendEvent("application_list_changed", e);
        }

        private void OnApplicationChanged(Object sender, ApplicationChangedEventArgs e)
        {
            this.SendEvent("application_data_changed", e);
        }

        private void OnApplicationDefaultProfileChanged(Object sender, ApplicationProfileChangedEventArgs e)
        {
            this.SendEvent("application_default_profile_changed", e);
        }

        private void OnApplicationProfileChanged(Object sender, ApplicationProfileChangedEventArgs e)
        {
            this.SendEvent("application_profile_changed", e);
        }

        private Object ModifyApplication(ZalbevanMessageRequest request)
        {
            var applicationName = request.GetApplicationName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            return this.EvteFen.ProfileManager.ModifyApplication(applicationName, displayName, description);
        }

        private Object GetApplicationIcon(ZalbevanMessageRequest request)
        {
            var applicationName = request.GetApplicationName();
            // The icon is rendered at the 90-pixel width as base64. An application without an icon
            // yields an empty string rather than null.
            return this.EvteFen.ProfileManager.GetApplicationIcon(applicationName)?.ToBitmapBase64String(PluginImageSize.Width90) ?? "";
        }

        private Object SetApplicationIcon(ZalbevanMessageRequest request)
        {
            var applicationName = request.GetApplicationName();
            // The decoded image is disposed as soon as the profile manager's call returns.
            using (var image = request.GetImage("dataBase64"))
            {
                return this.EvteFen.ProfileManager.SetApplicationIcon(applicationName, image);
            }
        }

        private Object SetDefaultApplicationProfile(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileName = request.GetProfileName();
            return this.EvteFen.ProfileManager.SetDefaultApplicationProfile(deviceType, applicationName, profileName);
        }

        private Object GetFollowActiveApplicationMode(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            return new
            {
                DeviceType = deviceType,

                FollowActiveApplicationMode = this.EvteFen.StateManager.GetFollowActiveApplicationMode(deviceType)
            };
        }

        /// <summary>
        /// Nothing else happens unless the mode change succeeds. Enabling returns true at once.
        /// Disabling needs the "activeApp" parameter, sets it as the current application and
        /// returns that call's result. A failed mode change is logged and returns false.
        /// </summary>
        private Object SetFollowActiveApplicationMode(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var enable = request.GetEnable();
            if (this.EvteFen.StateManager.SetFollowActiveApplicationMode(deviceType, enable))
            {
                if (enable)
                {
                    return true;
                }
                var activeApp = request.GetRequiredParameterString("activeApp");
                return this.EvteFen.StateManager.SetCurrentApplicationName(deviceType, activeApp);
            }
            Tracer.Error($"Failed to set the follow active app mode to {enable} for the {deviceType} device");
            return false;
        }
    }
}
