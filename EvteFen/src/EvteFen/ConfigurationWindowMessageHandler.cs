/*
 * Serves configuration-window requests about action icons and applications, with each handler
 * reading the profile, action name and data from a ZalbevanMessageRequest, delegating to the
 * profile, PluginManager or ProfileManager, and returning an object as the reply. Icon lookup runs
 * through a fallback chain. It first looks for a user image for the action as given, then for its
 * adjustment-as-command form, then for the plugin action extracted from a profile action. Only
 * after that does it look for a default template from a profile action, the plugin's stored
 * template, a macro action, or one the PluginManager creates. Incoming icon data is normalized
 * before it is stored, rendered or saved. Application change notifications are forwarded to the
 * client only for devices in the extended family.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using EvteFen.Devices.Zalbevan7Devices;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        private readonly INativeMethods nativeMethods;
        private readonly String FallbackImageBase64;
        private String   clientEventTarget;
        private Boolean  isBusy;
        private String   currentActionName;
        private ApplicationProfileInfo copiedProfileInfo;
        private ApplicationProfileInfo currentProfileInfo;
        
        /// <summary>
        /// Resolves the icon at the Width90 size through the full fallback chain in
        /// TryGetActionIcon; a miss is reported as a ZalbevanException with
        /// ProfileActionIconNotFound rather than a null reply, and the reply pairs the icon with
        /// the action name it belongs to.
        /// </summary>
        private Object GetActionIcon(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var imageSize = PluginImageSize.Width90;
            if (!this.TryGetActionIcon(profile, actionName, imageSize, out var actionIcon))
            {
                throw new ZalbevanException($"Failed to get action icon for action '{actionName}'", ZalbevanErrorCodes.ProfileActionIconNotFound);
            }
            return new { actionName, actionIcon };
        }        
        /// <summary>
        /// Multi-state counterpart of GetActionIcon; it always passes false for isMacroAction, and
        /// failure is reported with MultiStateNotSupported.
        /// </summary>
        private Object GetMultiStateActionIcons(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var imageSize = PluginImageSize.Width90;
            if (!this.TryGetMultiStateActionIcons(profile, actionName, imageSize, false, out var actionIcons))
            {
                throw new ZalbevanException($"Failed to get multi-state action icons for action '{actionName}'", ZalbevanErrorCodes.MultiStateNotSupported);
            }
            return new { actionName, actionIcons };
        }
        /// <summary>
        /// Chooses a branch by whether the action string is a macro action. Macro actions must
        /// resolve through ActionParameter to an ApplicationProfileMacroMultiCommand with states.
        /// Other actions must be a PluginMultistateDynamicCommand whose HasStates is true. A
        /// failure at any level of either branch falls through to an error trace and returns false
        /// with a null dictionary.
        /// </summary>
        private Boolean TryGetMultiStateActionIcons(ApplicationProfile profile, String actionName, PluginImageSize imageSize, Boolean isMacroAction, out Dictionary<String, ActionIcon> actionIcons)
        {
            var commandString = new ActionString(actionName);
            if (ServiceStrings.IsMacroAction(commandString))
            {
                if (profile.TryGetMacroAction(commandString.ActionParameter, out var profileAction))
                {
                    var macroMultiCommand = profileAction as ApplicationProfileMacroMultiCommand;
                    if (macroMultiCommand != null)
                    {
                        // A multi-command with zero states counts as not multi-state, so the
                        // caller gets false instead of an empty dictionary.
                        if (macroMultiCommand.States.Count != 0)
                        {
                            actionIcons = new Dictionary<String, ActionIcon>();
                            foreach (var state in macroMultiCommand.States)
                            {                                
                                // Macro state display names are used exactly as stored; the
                                // dictionary created above is filled by ApplyActionIconForState,
                                // once per state.
                                this.ApplyActionIconForState(state.Name, state.DisplayName, ref profile, ref actionIcons, imageSize, isMacroAction);
                            }
                            return true;
                        }
                    }
                }
                // Reached when the macro is not found, is not a multi-command, or has no states.
                Tracer.Error($"GetMultiStateActionIcons -> action '{actionName}' is not a multi-state command");
            }
            else
            {
                if (this.EvteFen.PluginManager.TryGetPluginAction(commandString, out var pluginAction))
                {
                    if (pluginAction is PluginMultistateDynamicCommand dynamicCommand)
                    {
                        if (dynamicCommand.HasStates())
                        {
                            actionIcons = new Dictionary<String, ActionIcon>();
                            foreach (var state in dynamicCommand.States)
                            {
                                String newActionName;
                                String displayName;
                                // Builds a state-specific action name so the display name is
                                // resolved for that state rather than for the base action, with
                                // the state's own DisplayName passed as the fallback text.
                                newActionName = ActionString.SetStateName(actionName, state.Name);
                                displayName = ApplicationProfileImages.GetActionDisplayName(this.EvteFen, profile, newActionName, imageSize, state.DisplayName);
                                this.ApplyActionIconForState(state.Name, displayName, ref profile, ref actionIcons, imageSize, isMacroAction);
                            }
                            return true;
                        }
                    }
                }
                // Reached when no plugin action matches, it is not a multistate dynamic command,
                // or it has no states.
                Tracer.Error($"GetMultiStateActionIcons -> action '{actionName}' is not a multi-state command");
            }

            // The out parameter must be assigned on every path; null here goes with the false
            // result.
            actionIcons = null;

            return false; 
        }
        /// <summary>
        /// The incoming icon is normalized by GetDataAsActionIcon, and SetProfileActionIcon records
        /// its original text with the PluginManager before the profile stores it.
        /// </summary>
        private Object SetActionIcon(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var actionIcon = this.GetDataAsActionIcon(request);
            return this.SetProfileActionIcon(profile, actionName, actionIcon);
        }
        private Object SetMultiStateActionIcons(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            // Dictionary data does not go through GetDataAsActionIcon, so each value is normalized
            // here before it is stored.
            var actionIcons = request.GetDataAsObject<Dictionary<String, ActionIcon>>();
            foreach(var actionIcon in actionIcons.Values)
            {
                actionIcon.Normalize();
            }
            return this.SetProfileMultiStateActionIcon(profile, actionName, actionIcons);
        }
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
        /// Renders the posted icon at the requested width and height with the given flags, which
        /// default to TargetImage; a null bitmap from the builder becomes a null reply, otherwise
        /// the size and a base64 string are returned.
        /// </summary>
        private Object RenderActionIcon(ZalbevanMessageRequest request)
        {
            var width = request.GetWidth();
            var height = request.GetHeight();
            var ignoreTemplate = request.GetParameterBoolean("ignoreTemplate", false);
            var flags = request.GetParameterFlagsEnum<ActionImageBuilderFlags>("flags", ActionImageBuilderFlags.TargetImage);
            var actionIcon = this.GetDataAsActionIcon(request);
            var bitmapImage = ActionIconBuilder.CreateImage(width, height, actionIcon, flags);
            if (bitmapImage == null)
            {
                return null;
            }
            return new { bitmapImage.Width, bitmapImage.Height, imageBase64 = bitmapImage.ToBase64String() };
        }
        /// <summary>
        /// Skips the user-image stages and passes no display name, so the reply reflects only the
        /// template an action would get without customization.
        /// </summary>
        private Object GetDefaultActionIcon(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var actionString = new ActionString(actionName);
            var imageSize = PluginImageSize.Width90;
            if (!this.TryGetDefaultActionIcon(profile, actionString, null, imageSize, out var actionIcon))
            {
                throw new ZalbevanException($"Failed to render default action icon for action '{actionName}'", ZalbevanErrorCodes.ProfileActionIconNotFound);
            }
            return new { actionName, actionIcon };
        }
        /// <summary>
        /// Writes the normalized icon as JSON to the file named in the request and returns whatever
        /// the serializer returns.
        /// </summary>
        private Object SaveActionIcon(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();
            return JsonHelpers.SerializeAnyObjectToFile(this.GetDataAsActionIcon(request), fileName);
        }
        /// <summary>
        /// Central place where request data becomes an icon; every single-icon handler here goes
        /// through it, so all of them see the same normalized form.
        /// </summary>
        private ActionIcon GetDataAsActionIcon(ZalbevanMessageRequest request)
        {
            var actionIcon = request.GetDataAsObject<ActionIcon>();
            actionIcon.Normalize();
            return actionIcon;
        }

        /// <summary>
        /// Wraps a bitmap stored on the profile for exactly this action string into an Image-type
        /// icon; with no such bitmap the result is false and a null icon.
        /// </summary>
        private Boolean TryCreateActionIconFromUserImage(ApplicationProfile profile, ActionString actionString, out ActionIcon actionIcon)
        {
            if (profile.TryGetActionImage(actionString, out var bitmapImage))
            {
                actionIcon = ActionIcon.Create(ActionIconType.Image);
                actionIcon.SetImage(bitmapImage);
                return true;
            }
            actionIcon = null;
            return false;
        }
        
        /// <summary>
        /// Tries user images in a fixed order before any template is considered, so a custom image
        /// always wins over a default icon.
        /// </summary>
        private Boolean TryGetActionIcon(ApplicationProfile profile, String actionName, PluginImageSize imageSize, out ActionIcon actionIcon)
        {
            var actionString = new ActionString(actionName);
            if (this.TryCreateActionIconFromUserImage(profile, actionString, out actionIcon))
            {
                return true;
            }
            // actionName is passed by ref, so the converted name is the one later used for the
            // display name.
            actionString = ServiceStrings.ExtractAdjustmentAsCommand(actionString, ref actionName);
            if (this.TryCreateActionIconFromUserImage(profile, actionString, out actionIcon))
            {
                return true;
            }
            // When the profile action wraps a plugin command, actionString is replaced by it, so
            // both the user-image check and the default template lookup below use the plugin
            // command.
            if (profile.TryExtractPluginActionFromProfileAction(actionString, out var pluginCommand))
            {
                actionString = new ActionString(pluginCommand);
                if (this.TryCreateActionIconFromUserImage(profile, actionString, out actionIcon))
                {
                    return true;
                }
            }                    
            // The display name is resolved only after every user-image stage has missed.
            var displayName = ApplicationProfileImages.GetActionDisplayName(this.EvteFen, profile, actionName, imageSize);
            return this.TryGetDefaultActionIcon(profile, actionString, displayName, imageSize, out actionIcon);
        }
        /// <summary>
        /// The first source that succeeds wins: profile action template, the plugin's stored
        /// template, macro template, then a template created by the PluginManager from displayName,
        /// which is null when called from GetDefaultActionIcon. The adjustment extraction is
        /// repeated because GetDefaultActionIcon passes the raw action string.
        /// </summary>
        private Boolean TryGetDefaultActionIcon(ApplicationProfile profile, ActionString actionString, String displayName, PluginImageSize imageSize, out ActionIcon actionIcon)
        {
            actionString = ServiceStrings.ExtractAdjustmentAsCommand(actionString);
            if (!this.TryCreateProfileActionIconTemplate(profile, actionString, imageSize, out actionIcon))
            {
                if (!this.EvteFen.PluginManager.TryGetPluginActionIconTemplate(actionString, out actionIcon))
                {
                    if (!this.TryCreateMacroActionIconTemplate(profile, actionString, imageSize, out actionIcon))
                    {
                        return this.EvteFen.PluginManager.TryCreatePluginActionIconTemplate(actionString, displayName, imageSize, out actionIcon);
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// The image comes from the template action named by the profile action, not from the
        /// action itself, while the label is the profile action's display name and the plugin name
        /// comes from the requested action string.
        /// </summary>
        private Boolean TryCreateProfileActionIconTemplate(ApplicationProfile profile, ActionString actionString, PluginImageSize imageSize, out ActionIcon actionIcon)
        {
            if (!profile.TryGetProfileAction(actionString, out var profileActionTemplate))
            {
                actionIcon = null;
                return false;
            }
            var templateActionString = new ActionString(profileActionTemplate.TemplateActionName);
            var templateImage = ApplicationProfileImages.GetActionImage(this.EvteFen, profile, null, templateActionString.ToString(), imageSize);
            actionIcon = this.CreateActionIcon(actionString.PluginName, profileActionTemplate.DisplayName, templateImage);
            return true;
        }
        /// <summary>
        /// Unlike profile actions, a macro's image is looked up under the macro action string
        /// itself.
        /// </summary>
        private Boolean TryCreateMacroActionIconTemplate(ApplicationProfile profile, ActionString actionString, PluginImageSize imageSize, out ActionIcon actionIcon)
        {
            if (ServiceStrings.IsMacroAction(actionString))
            {
                if (profile.TryGetMacroAction(actionString.ActionParameter, out var macroActionTemplate))
                {
                    var templateImage = ApplicationProfileImages.GetActionImage(this.EvteFen, profile, null, actionString.ToString(), imageSize);
                    actionIcon = this.CreateActionIcon(actionString.PluginName, macroActionTemplate.DisplayName, templateImage);
                    return true;
                }
            }
            actionIcon = null;
            return false;
        }
        private ActionIcon CreateActionIcon(String pluginName, String displayName, BitmapImage templateImage)
        {
            return this.EvteFen.PluginManager.CreateActionIcon(pluginName, displayName, templateImage);
        }
        /// <summary>
        /// Applies one template icon to many buttons. With an empty page name it covers every press
        /// page of the first workspace. Otherwise it covers one named press page, and a missing
        /// page throws PageNotFound. The same modifiableFeatures variable is passed by ref to each
        /// page call, so a change made by one call is seen by the next.
        /// </summary>
        private Object ChangeMultipleActionIcons(ZalbevanMessageRequest request)
        {
            this.GetProfileAndLayoutMode70(request, out var profile, out var layoutMode);
            var workspaceName = request.GetWorkspaceName();
            var pageName = request.GetPageName();
            var modifiableFeatures = request.GetRequiredParameterFlagsEnum<ActionIconModifiableFeatures>("modifiableFeatures");
            var actionIconTemplate = this.GetDataAsActionIcon(request);
            var width = PluginImageSize.Width90;
            var pageType = ProfileLayoutWorkspace7PageType.PressPage;
            // The workspaceName from the request is not consulted on this branch; only
            // Workspaces[0] is used.
            if (String.IsNullOrEmpty(pageName))
            {
                foreach (var page in layoutMode.Workspaces[0].PressPages)
                {
                    this.ApplyLayoutPageIcons(page, profile, width, actionIconTemplate, ref modifiableFeatures);
                }
                return true;
            }
            if (!layoutMode.TryGetPage(workspaceName, pageType, pageName, out var pageDefinition))
            {
                throw new ZalbevanException("Failed to change multiple action icons", ZalbevanErrorCodes.PageNotFound);
            }
            this.ApplyLayoutPageIcons(pageDefinition, profile, width, actionIconTemplate, ref modifiableFeatures);
            return true;
        }
        /// <summary>
        /// Clears both the Text and Image flags when the template and the current icon differ in
        /// having text or in having an image. For example, a template with text only against a
        /// current icon with an image only differs on both counts, so Text and Image are removed
        /// and every other flag is kept. A difference on just one of them also removes both flags.
        /// </summary>
        private void FixFeaturesToModify(ActionIcon templateIcon, ActionIcon currentIcon, ref ActionIconModifiableFeatures modifiableFeatures)
        {
            if (templateIcon.HasText() != currentIcon.HasText() || 
                templateIcon.HasImage() != currentIcon.HasImage())
            {
                modifiableFeatures &= ~(ActionIconModifiableFeatures.Text | ActionIconModifiableFeatures.Image);
            }
        }
        /// <summary>
        /// The original text is registered with the PluginManager before the profile stores the
        /// icon; the profile's result is returned.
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
        /// Keeps only applications whose device type is in the extended family, wraps each one in
        /// an ApplicationInfoModel, and sorts by its displayName property.
        /// </summary>
        private Object GetApplicationList(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var apps = this.EvteFen.ProfileManager.GetApplications(deviceType).ToList();
            var applications = new List<ApplicationInfoModel>();
            foreach (var app in apps)
            {
                if (app.DeviceType.IsZalbevanExtendedFamily())
                {
                    applications.Add(new ApplicationInfoModel(app, this.EvteFen));
                }
            }
            return applications.OrderBy(x => (String)x.GetPropertyValue("displayName"));
        }
        /// <summary>
        /// Collects one info entry for every profile of every application for the device type,
        /// sorted by Label.
        /// </summary>
        private Object GetApplicationProfileList(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var profileInfos = new List<ApplicationProfileInfo>();
            SupportedApplicationHelpers.ForEachProfile(this.EvteFen.ProfileManager.GetApplications(deviceType),
                (supportedApp, profile) =>
                {
                    profileInfos.Add(new ApplicationProfileInfo(this.EvteFen, profile));
                });
            return profileInfos.OrderBy(x => x.Label);
        }
        /// <summary>
        /// Works on the result of CreateDeepCopy rather than on the applications returned by
        /// ProfileManager, then trims and enriches each profile. noMigration defaults to true and
        /// adds layout-mode actions. When it is false, each profile's MigrateActions runs instead.
        /// includeActions defaults to false and, when set, adds profile images.
        /// </summary>
        private Object GetApplicationData(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var noMigration = request.GetParameterBoolean("noMigration", true);
            var includeActions = request.GetParameterBoolean("includeActions", false);
            var supportedApps = this.EvteFen.ProfileManager.GetApplications(deviceType).CreateDeepCopy(true);
            SupportedApplicationHelpers.ForEachProfile(supportedApps,
                (supportedApp, profile) =>
                {
                    this.RemoveNonCustmizableLayoutModes(profile);
                    this.IncludeDynamicPages(profile);
                });
            if (noMigration)
            {
                SupportedApplicationHelpers.ForEachLayoutMode(supportedApps,
                    (supportedApp, profile, layoutMode) =>
                    {
                        this.IncludeLayoutModeActions(supportedApp, profile, layoutMode);
                    });
            }
            else
            {
                SupportedApplicationHelpers.ForEachProfile(supportedApps,
                    (supportedApp, profile) =>
                    {
                        profile.MigrateActions();
                    });
            }
            if (includeActions)
            {
                SupportedApplicationHelpers.ForEachProfile(supportedApps,
                    (supportedApp, profile) =>
                    {
                        this.IncludeProfileImages(supportedApp, profile);
                    });
            }
            return supportedApps;
        }
        /// <summary>
        /// Each of the four handlers forwards its args under a fixed event name; the profile-change
        /// handlers pass their args as ApplicationChangedEventArgs.
        /// </summary>
        private void OnApplicationListChanged(Object sender, ApplicationChangedEventArgs e)
        {
            this.SendApplicationChangedEvent("ApplicationListChanged", e);
        }
        private void OnApplicationChanged(Object sender, ApplicationChangedEventArgs e)
        {
            this.SendApplicationChangedEvent("ApplicationChanged", e);
        }
        private void OnApplicationDefaultProfileChanged(Object sender, ApplicationProfileChangedEventArgs e)
        {
            this.SendApplicationChangedEvent("ApplicationDefaultProfileChanged", e);
        }
        private void OnApplicationProfileChanged(Object sender, ApplicationProfileChangedEventArgs e)
        {
            this.SendApplicationChangedEvent("ApplicationProfileChanged", e);
        }
        /// <summary>
        /// Events for devices outside the extended family are dropped without any reply.
        /// </summary>
        private void SendApplicationChangedEvent(String eventName, ApplicationChangedEventArgs args)
        {
            if (args.DeviceType.IsZalbevanExtendedFamily())
            {
                this.SendEvent(eventName, args);
            }
        }
        private Object ModifyApplication(ZalbevanMessageRequest request)
        {
            var applicationName = request.GetApplicationName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            return this.EvteFen.ProfileManager.ModifyApplication(applicationName, displayName, description);
        }
        /// <summary>
        /// Returns an empty string when the application has no icon; otherwise the icon is returned
        /// as base64 at the Width256 size.
        /// </summary>
        private Object GetApplicationIcon(ZalbevanMessageRequest request)
        {
            var applicationName = request.GetApplicationName();
            return this.EvteFen.ProfileManager.GetApplicationIcon(applicationName)?.ToBitmapBase64String(PluginImageSize.Width256) ?? "";
        }
        /// <summary>
        /// The decoded image is disposed by the using block once ProfileManager has returned.
        /// </summary>
        private Object SetApplicationIcon(ZalbevanMessageRequest request)
        {
            var applicationName = request.GetApplicationName();
            using (var bitmapImage = request.GetImage("image"))
            {
                return this.EvteFen.ProfileManager.SetApplicationIcon(applicationName, bitmapImage);
            }
        }
        /// <summary>
        /// The default profile is set per pair of device type and application.
        /// </summary>
        private Object SetDefaultApplicationProfile(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileName = request.GetProfileName();
            return this.EvteFen.ProfileManager.SetDefaultApplicationProfile(deviceType, applicationName, profileName);
        }
        /// <summary>
        /// Echoes the device type so the client can match the mode to the device it asked about.
        /// </summary>
        private Object GetFollowActiveApplicationMode(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            return new
            {
                deviceType,
                followActiveApplicationMode = this.EvteFen.StateManager.GetFollowActiveApplicationMode(deviceType)
            };
        }
    }
}
