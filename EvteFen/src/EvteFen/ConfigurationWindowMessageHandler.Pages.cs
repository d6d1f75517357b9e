/*
 * Handles configuration-window requests that create, delete, rename and rebind touch, encoder
 * (knob) and wheel pages and workspaces in an application profile's layout. Public-facing handlers
 * read the device type from the request and choose a branch: original-family devices use
 * ProfileLayout10, CT-family devices use ProfileLayout20, and extended-family devices use
 * ProfileLayout70 pages typed as Page or Knob; other devices get a not-supported exception. Each
 * branch pulls its names and indexes from the request, asks the layout to make the change, and
 * then reads the page back to build a model for the window. If the change or the read-back fails,
 * the handler returns null. Wheel and workspace handlers do no device check and always use
 * ProfileLayout20.
 */
using System.Linq;

using EvteFen.Devices.Zalbevan7Devices;
using EvteFen.Devices.Zalbevan1Devices;

namespace EvteFen
{
    partial class ConfigurationWindowMessageHandler
    {
        /// <summary>
        /// Turns a virtual plugin adjustment into a concrete profile adjustment and returns its
        /// name, which the caller then binds to the control instead of the raw action string. The
        /// plugin, the action and the action's parameter must all resolve, and the action must not
        /// be a command, or the method throws ActionNotFound.
        /// </summary>
        private string CreateProfileActionFromAdjustment(ApplicationProfile profile, ActionString actionString, int controlIndex)
        {
            if (!this.EvteFen.PluginManager.TryGetPlugin(actionString.PluginName, out var plugin) ||
                !plugin.TryGetAction(actionString.ActionName, out var action) || action.IsCommand ||
                !plugin.TryGetActionParameter(actionString.ActionName, actionString.ActionParameter, out var parameter))
            {
                throw new ZalbevanException($"CreateAdjustment: Could not find virtual action {actionString}", ZalbevanErrorCodes.ActionNotFound);
            }

            // CreateProfileAction may return several profile actions. Only the first
            // ApplicationProfileAdjustment among them is kept, and the method throws if there is
            // none.
            var item = profile.CreateProfileAction(action, actionString.ToString(), parameter.DisplayName, parameter.Description, parameter.GroupName, parameter.SuperGroupName)
                .FirstOrDefault(profileAction => profileAction is ApplicationProfileAdjustment) as ApplicationProfileAdjustment;

            if (item == null)
            {
                throw new ZalbevanException($"CreateAdjustment: Could not find virtual action {actionString}", ZalbevanErrorCodes.ActionNotFound);
            }

            // The click rate limit is read from embedded data rather than from the plugin or the
            // request.
            item.ClickRateLimit = EmbeddedData.GetIntValue(139);
            // Notifies listeners of the new adjustment. The event carries the action string,
            // device type, application name, profile name, the adjustment and the control index,
            // so the window can match it to the control being edited.
            this.SendEvent(ZalbevanConfigurationMessages.ApplicationProfileControlCreated, new ActionBinding2<string, DeviceType, string, string, ApplicationProfileAdjustment, int>(actionString.ToString(), profile.DeviceType, profile.ApplicationName, profile.Name, item, controlIndex));

            return item.Name;
        }

        /// <summary>
        /// Only extended-family devices support swapping touch page controls. All other device
        /// types throw.
        /// </summary>
        private object SwapTouchPageControls(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();

            if (deviceType.IsZalbevanExtendedFamily())
            {
                return this.SwapTouchPageControls70(request);
            }

            throw GetDeviceNotSupportedException(deviceType);
        }

        /// <summary>
        /// Swaps two controls on a Page-type page of the ProfileLayout70, saves the layout, and
        /// returns the refreshed page model.
        /// </summary>
        private object SwapTouchPageControls70(ZalbevanMessageRequest request)
        {
            GetProfileAndLayout70(request, out _, out var layout);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var pageName = request.GetPageName();
            const ProfileLayoutWorkspace7PageType pageType = ProfileLayoutWorkspace7PageType.Page;
            var controlIndex = request.GetRequiredParameterInt32(ZalbevanConfigurationMessages.Parameters.ControlIndex1);
            var destinationControlIndex = request.GetRequiredParameterInt32(ZalbevanConfigurationMessages.Parameters.ControlIndex2);

            // A missing page and a refused swap both surface as ActionNotFound. Because this check
            // throws first, nothing is saved on failure.
            if (!layout.TryGetPage(modeName, workspaceName, pageType, pageName, out var page) ||
                !page.SwapControls(controlIndex, destinationControlIndex))
            {
                throw new ZalbevanException("SwapTouchPageControls: could not swap controls", ZalbevanErrorCodes.ActionNotFound);
            }

            // Saving happens only after a successful swap, and it saves the TouchStrip item for
            // this page name.
            layout.Save(ProfileLayout70ItemTypes.TouchStrip, pageName);
            // The page is looked up again after saving instead of reusing the earlier reference.
            // If that lookup fails, the caller gets null rather than an exception.
            return layout.TryGetPage(modeName, workspaceName, pageType, pageName, out var pageModel) ? new ButtonPageModel(pageModel, layout) : (object)null;
        }

        /// <summary>
        /// For the original family, a touch page model is built from two workspaces with the same
        /// page name. The first lookup passes true and the second passes false, and both use the
        /// custom-mode flag derived from the mode name.
        /// </summary>
        private static ButtonPageModel GetTouchPageModel(ProfileLayout10 layout, string modeName, string pageName)
        {
            var isCustomMode = ProfileLayout10.IsCustomMode(modeName);
            var leftWorkspace = layout.GetWorkspace(pageName, true, isCustomMode);
            var rightWorkspace = layout.GetWorkspace(pageName, false, isCustomMode);

            return ActionCatalog.CreateButtonPageModel(pageName, leftWorkspace, rightWorkspace, isCustomMode);
        }

        private ButtonPageModel GetTouchPageModel(ProfileLayout20 profileLayout, string modeName, string pageName)
        {
            // A null or empty page name gives null straight away, so callers can pass the result
            // of a failed create without checking it.
            if (pageName.IsNullOrEmpty())
            {
                return null;
            }

            var touchPage = profileLayout.GetTouchPage(modeName, pageName);
            return touchPage != null ? new ButtonPageModel(touchPage, profileLayout.DeviceType) : null;
        }

        /// <summary>
        /// Creates a knob page. On the CT family the request's page index decides where the page
        /// goes, and the created page is read back by its returned name. On the extended family the
        /// page index is not used, and the page is created with the Knob page type.
        /// </summary>
        private object CreateEncoderPage(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();

            if (deviceType.IsZalbevanCtFamily())
            {
                var profileLayout = this.GetProfileLayout20(request);
                var modeName = request.GetModeName();
                var workspaceName = request.GetWorkspaceName();
                var displayName = request.GetDisplayName();
                var pageIndex = request.GetPageIndex();
                var pageName = profileLayout.CreateEncoderPage(modeName, workspaceName, displayName, pageIndex);
                return this.GetEncoderPageModel(profileLayout, modeName, pageName);
            }

            if (deviceType.IsZalbevanExtendedFamily())
            {
                var modeName = request.GetModeName();
                var workspaceName = request.GetWorkspaceName();
                var displayName = request.GetDisplayName();
                const ProfileLayoutWorkspace7PageType pageType = ProfileLayoutWorkspace7PageType.Knob;
                var layout = this.GetProfileLayout70(request);
                var page = layout.CreatePage(modeName, workspaceName, pageType, displayName);

                // A null result from CreatePage gives a null response instead of an empty model.
                return page != null ? new EncoderPageModel(page) : null;
            }

            throw GetDeviceNotSupportedException(deviceType);
        }

        /// <summary>
        /// Creates an encoder page tied to a dynamic page and the plugin that supplies it, on a
        /// ProfileLayout20 only. On success it returns the object that GetEncoderPage gives back,
        /// not an EncoderPageModel. It returns null if the returned page name is null or empty.
        /// </summary>
        private object CreateDynamicEncoderPage(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var displayName = request.GetDisplayName();
            var pageIndex = request.GetPageIndex();
            var dynamicPageName = request.GetDynamicPageName();
            var dynamicPagePluginName = request.GetDynamicPagePluginName();
            var encoderPageName = profileLayout.CreateEncoderPage(modeName, workspaceName, displayName, pageIndex, dynamicPageName, dynamicPagePluginName);

            return !encoderPageName.IsNullOrEmpty() ? profileLayout.GetEncoderPage(modeName, encoderPageName) : null;
        }

        /// <summary>
        /// Returns the layout's own delete result for both device families, with no read-back
        /// afterwards.
        /// </summary>
        private object DeleteEncoderPage(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();

            if (deviceType.IsZalbevanCtFamily())
            {
                var modeName = request.GetModeName();
                var workspaceName = request.GetWorkspaceName();
                var pageName = request.GetPageName();

                return this.GetProfileLayout20(request).DeleteEncoderPage(modeName, workspaceName, pageName);
            }

            if (deviceType.IsZalbevanExtendedFamily())
            {
                var modeName = request.GetModeName();
                var workspaceName = request.GetWorkspaceName();
                const ProfileLayoutWorkspace7PageType pageType = ProfileLayoutWorkspace7PageType.Knob;
                var pageName = request.GetPageName();
                var layout = this.GetProfileLayout70(request);

                return layout.DeletePage(modeName, workspaceName, pageType, pageName);
            }

            throw GetDeviceNotSupportedException(deviceType);
        }

        /// <summary>
        /// Renames a knob page and changes its description. On the CT family a successful change
        /// returns a refreshed EncoderPageModel and a failure returns null. On the extended family
        /// the result of ModifyPage is passed back unchanged.
        /// </summary>
        private object ModifyEncoderPage(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();

            if (deviceType.IsZalbevanCtFamily())
            {
                var modeName = request.GetModeName();
                var workspaceName = request.GetWorkspaceName();
                var pageName = request.GetPageName();
                var newDisplayName = request.GetDisplayName();
                var newDescription = request.GetDescription();
                var profileLayout = this.GetProfileLayout20(request);

                return profileLayout.ModifyEncoderPage(modeName, pageName, newDisplayName, newDescription) ?
                    this.GetEncoderPageModel(profileLayout, modeName, pageName) :
                    (object)null;
            }

            if (deviceType.IsZalbevanExtendedFamily())
            {
                var modeName = request.GetModeName();
                var workspaceName = request.GetWorkspaceName();
                const ProfileLayoutWorkspace7PageType pageType = ProfileLayoutWorkspace7PageType.Knob;
                var pageName = request.GetPageName();
                var newDisplayName = request.GetDisplayName();
                var newDescription = request.GetDescription();
                var layout = this.GetProfileLayout70(request);

                return layout.ModifyPage(modeName, workspaceName, pageType, pageName, newDisplayName, newDescription);
            }

            throw GetDeviceNotSupportedException(deviceType);
        }

        /// <summary>
        /// Sends a knob-control rebind to the handler for the device's layout generation: 10, 20 or
        /// 70.
        /// </summary>
        private object ModifyEncoderPageControl(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();

            if (deviceType.IsZalbevanOriginalFamily())
            {
                return ModifyEncoderPageControl10(request);
            }

            if (deviceType.IsZalbevanCtFamily())
            {
                return this.ModifyEncoderPageControl20(request);
            }

            if (deviceType.IsZalbevanExtendedFamily())
            {
                return this.ModifyEncoderPageControl70(request);
            }
            
            throw GetDeviceNotSupportedException(deviceType);
        }

        /// <summary>
        /// Rebinds one encoder control in the ProfileLayout10 workspace given by the request.
        /// </summary>
        private object ModifyEncoderPageControl10(ZalbevanMessageRequest request)
        {
            var profileLayout = GetProfileLayout10(request);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var controlIndex = request.GetControlIndex();
            var actionType = request.GetActionType();
            var actionName = request.GetActionName();
            var modified = profileLayout.ModifyEncoderPageControl(modeName, workspaceName, controlIndex, actionType, actionName);

            // Telemetry is sent whether or not the layout accepted the change. The value -1 is
            // passed as the page number.
            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, controlIndex, actionType.ToString(), actionName, pageNumber: -1);
            // The ProfileLayout10 page model is keyed by workspace, so the workspace name goes
            // into the pageName argument of GetEncoderPageModel.
            return modified ? GetEncoderPageModel(profileLayout, modeName, workspaceName) : (object)null;
        }

        /// <summary>
        /// Builds an encoder page model for ProfileLayout20, or returns null for an empty name or a
        /// page that is not found.
        /// </summary>
        private EncoderPageModel GetEncoderPageModel(ProfileLayout20 profileLayout, string modeName, string pageName)
        {
            if (pageName.IsNullOrEmpty())
            {
                return null;
            }

            var encoderPage = profileLayout.GetEncoderPage(modeName, pageName);
            return encoderPage != null ? new EncoderPageModel(encoderPage) : null;
        }

        /// <summary>
        /// Builds the ProfileLayout10 encoder model the same way as the touch model above: a first
        /// workspace lookup with true, a second with false, and the same custom-mode flag for both.
        /// </summary>
        private static EncoderPageModel GetEncoderPageModel(ProfileLayout10 layout, string modeName, string pageName)
        {
            var isCustomMode = ProfileLayout10.IsCustomMode(modeName);
            var leftWorkspace = layout.GetWorkspace(pageName, true, isCustomMode);
            var rightWorkspace = layout.GetWorkspace(pageName, false, isCustomMode);

            return ActionCatalog.CreateEncoderPageModel(pageName, leftWorkspace, rightWorkspace, isCustomMode);
        }

        /// <summary>
        /// Rebinds one encoder control on a named CT-family page. Telemetry with page number -1 is
        /// sent before the change is tried, so it is recorded even when the change fails.
        /// </summary>
        private object ModifyEncoderPageControl20(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var pageName = request.GetPageName();
            var controlIndex = request.GetControlIndex();
            var actionType = request.GetActionType();
            var actionName = request.GetActionName();

            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, controlIndex, actionType.ToString(), actionName, pageNumber: -1);
            return profileLayout.ModifyEncoderPageControl(modeName, pageName, controlIndex, actionType, actionName) ? this.GetEncoderPageModel(profileLayout, modeName, pageName) : (object)null;
        }

        /// <summary>
        /// Rebinds one control on an extended-family Knob page. Unlike the 10 and 20 handlers, it
        /// reports the real page index and the workspace name to telemetry.
        /// </summary>
        private object ModifyEncoderPageControl70(ZalbevanMessageRequest request)
        {
            GetProfileAndLayout70(request, out var profile, out var layout);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            const ProfileLayoutWorkspace7PageType pageType = ProfileLayoutWorkspace7PageType.Knob;
            var pageName = request.GetPageName();
            var controlIndex = request.GetControlIndex();
            var actionType = request.GetActionType();
            var actionName = request.GetActionName();
            // The page index is looked up before the control is changed, so telemetry uses the
            // page's position as it was when the request came in.
            var pageNumber = layout.GetPageIndex(modeName, workspaceName, pageType, pageName);
            ServiceTelemetrySender.ButtonMap(layout.DeviceType, controlIndex, actionType.ToString(), actionName, workspaceName, pageNumber);
            var actionString = new ActionString(actionName);

            // A virtual plugin adjustment cannot be bound directly. It is first turned into a
            // profile adjustment, and the returned name replaces actionName in the binding below.
            if (actionString.IsVirtualPluginAdjustment())
            {
                actionName = this.CreateProfileActionFromAdjustment(profile, actionString, controlIndex);
            }

            // The knob control is changed through ModifyTouchPageControl with the Knob page type.
            // A model is returned only if both the change and the page lookup afterwards succeed.
            if (layout.ModifyTouchPageControl(modeName, workspaceName, pageType, pageName, controlIndex, actionType, actionName) &&
                layout.TryGetPage(modeName, workspaceName, pageType, pageName, out var page))
            {
                return new EncoderPageModel(page);
            }
            return null;

        }

        /// <summary>
        /// Creates a wheel page from a template. A wheel tool is built from the profile's native
        /// plugin and the template name, and the tool's parameters are stored with the new page.
        /// </summary>
        private object CreateWheelPage(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var templateName = request.GetTemplateName();
            var displayName = request.GetDisplayName();
            var pageIndex = request.GetPageIndex();
            var wheelTool = this.EvteFen.PluginManager.CreateWheelTool(profile.NativePluginName, templateName, null, profile);

            // An unknown template stops the request before the layout is touched, so no empty
            // wheel page is left behind.
            if (wheelTool == null)
            {
                throw new ZalbevanException($"No Wheel Toool found with given templateName '{templateName}'", ZalbevanErrorCodes.ActionNotFound);
            }

            var createdPageName = profileLayout.CreateWheelPage(modeName, workspaceName, templateName, displayName, pageIndex, wheelTool.GetParameters());
            // If the layout returns an empty page name, GetWheelPageModel turns it into a null
            // response.
            return GetWheelPageModel(profileLayout, modeName, createdPageName);
        }

        private object DeleteWheelPage(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var pageName = request.GetPageName();

            // Returns the layout's delete result directly.
            return profileLayout.DeleteWheelPage(modeName, workspaceName, pageName);
        }

        /// <summary>
        /// Renames a wheel page and changes its description. On success it returns the refreshed
        /// model, otherwise null.
        /// </summary>
        private object ModifyWheelPage(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var pageName = request.GetPageName();
            var newDisplayName = request.GetDisplayName();
            var newDescription = request.GetDescription();

            return profileLayout.ModifyWheelPage(modeName, pageName, newDisplayName, newDescription) ?
                GetWheelPageModel(profileLayout, modeName, pageName) :
                (object)null;
        }

        /// <summary>
        /// Changes one named parameter of a wheel page. On success it returns the refreshed model,
        /// otherwise null.
        /// </summary>
        private object ModifyWheelPageParameter(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var pageName = request.GetPageName();
            var parameterName = request.GetParameterName();
            var parameterValue = request.GetParameterValue();

            return profileLayout.ModifyWheelPageParameter(modeName, pageName, parameterName, parameterValue) ?
                GetWheelPageModel(profileLayout, modeName, pageName) :
                (object)null;
        }

        private object GetWheelPageTemplates(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var modeName = request.GetModeName();
            // Templates come from the profile's native plugin together with its additional native
            // plugins, filtered by mode.
            var templates = this.EvteFen.PluginManager.GetWheelToolTemplates(profile.NativePluginName, modeName, profile.AdditionalNativePluginNames);

            return templates;
        }

        /// <summary>
        /// Returns null when the page name is empty or the page is not found. Otherwise it wraps
        /// the page in a WheelPageModel.
        /// </summary>
        private WheelPageModel GetWheelPageModel(ProfileLayout20 profileLayout, string modeName, string pageName)
        {
            if (pageName.IsNullOrEmpty())
            {
                return null;
            }

            var wheelPage = profileLayout.GetWheelPage(modeName, pageName);
            return wheelPage != null ? new WheelPageModel(wheelPage) : null;
        }

        /// <summary>
        /// CreateWorkspace returns a page name, and that name is used to build the pages model for
        /// the mode, so the response includes the new workspace's page.
        /// </summary>
        private object CreateWorkspace(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var workspaceDisplayName = request.GetDisplayName();
            var pageName = profileLayout.CreateWorkspace(modeName, workspaceDisplayName);

            return new ProfilePagesModel(profileLayout, modeName, pageName);
        }

        /// <summary>
        /// Returns the layout's result as is. No pages model is rebuilt after the delete.
        /// </summary>
        private object DeleteWorkspace(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();

            return profileLayout.DeleteWorkspace(modeName, workspaceName);
        }

        /// <summary>
        /// Renames a workspace and changes its description, and returns the layout's result as is.
        /// </summary>
        private object ModifyWorkspace(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var newDisplayName = request.GetDisplayName();
            var newDescription = request.GetDescription();

            return profileLayout.ModifyWorkspace(modeName, workspaceName, newDisplayName, newDescription);
        }
    }
}
