/*
 * Handles configuration-window requests that create, delete, modify and read touch, encoder and
 * wheel pages and workspaces inside device profile layouts. Most handlers read names and indexes
 * from the request and choose a layout by device family: original (ProfileLayout10), CT
 * (ProfileLayout20) or extended (ProfileLayout7). They call into that layout, then rebuild a page
 * model for the reply, or return null when the layout reports failure. On extended devices, an
 * encoder control set to a virtual plugin adjustment first creates a profile action, which raises
 * ProfileActionCreated before the control is reassigned. Wheel-page and workspace handlers always
 * go through the CT layout, whatever the device type.
 */
using System;
using System.Linq;

using Zalbevan.Devices.Zalbevan2Devices;
using EvteFen.Devices.Zalbevan1Devices;
using EvteFen.Devices.Zalbevan7Devices;

namespace EvteFen
{
    public partial class ConfigurationWindowMessageHandler
    {
        /// <summary>
        /// Resolves the plugin, then the action, then the action parameter, and asks the profile to
        /// create actions from them. It returns the name of the first ApplicationProfileAdjustment
        /// produced. Every failed step falls through to the RequestFail exception: plugin or action
        /// not found, a command action, parameter not found, or no adjustment among the created
        /// actions. Callers therefore get a name or an exception, never null. index is only
        /// forwarded in the event payload.
        /// </summary>
        private String CreateProfileActionFromAdjustment(ApplicationProfile profile, ActionString actionString, Int32 index)
        {
            if (this.EvteFen.PluginManager.TryGetPlugin(actionString.PluginName, out Plugin plugin))
            {
                if (plugin.TryGetAction(actionString.ActionName, out PluginAction action))
                {
                    PluginActionParameter parameter = default;
                    // Command actions are rejected before the parameter lookup, and the
                    // short-circuit means TryGetActionParameter is not called for them; parameter
                    // starts as default and is filled through ref.
                    if (!action.IsCommand && plugin.TryGetActionParameter(actionString.ActionName, actionString.ActionParameter, ref parameter))
                    {
                        // CreateProfileAction can return several actions; any non-adjustment
                        // actions are skipped and only the first adjustment is used.
                        if (profile.CreateProfileAction(action, actionString.ToString(), parameter.DisplayName, parameter.Description, parameter.GroupName, parameter.SuperGroupName, null).FirstOrDefault(profileAction => profileAction is ApplicationProfileAdjustment) is ApplicationProfileAdjustment adjustment)
                        {
                            // ClickRateLimit is set to Int32.MaxValue before the event is sent, so
                            // listeners see the adjustment with this limit already applied.
                            adjustment.ClickRateLimit = Int32.MaxValue;

                            this.SendEvent(DeviceEvents.ProfileActionCreated, new AdjustmentEventPayload<String, DeviceType, String, String, ApplicationProfileAdjustment, Int32>(actionString.ToString(), profile.DeviceType, profile.ApplicationName, profile.Name, adjustment, index));
                            return adjustment.Name;
                        }
                    }
                }
            }
            throw new ZalbevanException("Could not create the adjustment.", ZalbevanErrorCodes.RequestFail);
        }

        /// <summary>
        /// Only extended-family devices can swap touch controls; every other device type gets the
        /// not-supported exception.
        /// </summary>
        private Object SwapTouchPageControls(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = request.GetDeviceType();
            if (deviceType.IsZalbevanExtendedFamily())
            {
                return this.SwapTouchPageControls70(request);
            }
            throw GetDeviceNotSupportedException(deviceType);
        }

        /// <summary>
        /// The page type is fixed to Toolbar, so only toolbar pages of the given mode and workspace
        /// can be swapped, whatever page the request names.
        /// </summary>
        private Object SwapTouchPageControls70(ZalbevanMessageRequest request)
        {
            this.GetProfileAndLayout70(request, out _, out ProfileLayout7 layout);

            ProfileLayoutWorkspace7PageType type = ProfileLayoutWorkspace7PageType.Toolbar;
            String modeName = request.GetModeName();
            String workspaceName = request.GetWorkspaceName();

            String pageName = request.GetPageName();
            Int32 indexA = request.GetRequiredParameterInt32("indexA");
            Int32 indexB = request.GetRequiredParameterInt32("indexB");

            // SwapControls only runs when the page exists; a missing page and a refused swap both
            // end in the same RequestFail exception, so nothing is saved in either case.
            if (!layout.TryGetPage(modeName, workspaceName, type, pageName, out ProfileLayoutPage7 page) || !page.SwapControls(indexA, indexB))
            {
                throw new ZalbevanException("Could not swap the Touch Controls.", ZalbevanErrorCodes.RequestFail);
            }

            // The ControlIndexes item for this page is saved only after a successful swap, which
            // keeps the stored layout from recording a half-done change.
            layout.Save(ProfileLayout70ItemTypes.ControlIndexes, pageName);

            // The page is fetched again after saving rather than reusing page, so the model is
            // built from the layout's state as it stands after the save.
            if (layout.TryGetPage(modeName, workspaceName, type, pageName, out ProfileLayoutPage7 returnPage)) //If all is ok, the page is returned.
            {
                return new TouchPageModel(returnPage, layout);
            }

            return null; //Returning null to flag that something has gone wrong.
        }

        /// <summary>
        /// Builds a touch page model for the original family. workspaceName only decides custom
        /// mode; both workspaces of the mode are fetched, one with the flag false and one with it
        /// true, and handed to the factory.
        /// </summary>
        private static TouchPageModel GetTouchPageModel(ProfileLayout10 profileLayout, String modeName, String workspaceName)
        {
            Boolean isCustomMode = ProfileLayout10.IsCustomMode(workspaceName);
            ProfileLayoutWorkspace10 workspace = profileLayout.GetWorkspace(modeName, false, isCustomMode);
            ProfileLayoutWorkspace10 activeWorkspace = profileLayout.GetWorkspace(modeName, true, isCustomMode);

            return PageModelFactory.CreateButtonPageModel(modeName, workspace, activeWorkspace, isCustomMode);
        }

        /// <summary>
        /// Returns null for a null or empty page name, and also when the layout's touch page is
        /// missing or is not a ProfileLayoutButtonPage.
        /// </summary>
        private TouchPageModel GetTouchPageModel(ProfileLayout20 profileLayout, String workspaceName, String pageName)
        {
            if (pageName.IsNullOrEmpty())
            {
                return null;
            }

            if (profileLayout.GetTouchPage(workspaceName, pageName) is ProfileLayoutButtonPage page)
            {
                return new TouchPageModel(page, profileLayout.DeviceType);
            }

            return null;
        }

        /// <summary>
        /// CT devices insert the new encoder page at the requested index. Extended devices ignore
        /// the index and add an Encoder-type page through CreatePage, replying null if no page was
        /// created.
        /// </summary>
        private Object CreateEncoderPage(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = request.GetDeviceType();
            String modeName = request.GetModeName();
            String workspaceName = request.GetWorkspaceName();
            String displayName = request.GetDisplayName();

            if (deviceType.IsZalbevanCtFamily())
            {
                ProfileLayout20 profileLayout = GetProfileLayout20(request);
                Int32 index = request.GetPageIndex();
                String pageName = profileLayout.CreateEncoderPage(modeName, workspaceName, displayName, index);
                // The lookup uses modeName and the name CreateEncoderPage returned; an empty
                // returned name makes GetEncoderPageModel return null.
                return this.GetEncoderPageModel(profileLayout, modeName, pageName);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                ProfileLayoutPage7 page = GetProfileLayout70(request).CreatePage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.Encoder, displayName);
                return page != null ? new EncoderPageModel(page) : null;
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        /// <summary>
        /// Always uses the CT layout. The inline assignments read the request in argument order:
        /// mode, workspace, display name, index, dynamic page name, plugin name. modeName stays set
        /// for the later lookup.
        /// </summary>
        private Object CreateDynamicEncoderPage(ZalbevanMessageRequest request)
        {
            String modeName;
            String workspaceName;
            String displayName;
            Int32 index;
            String dynamicPageName;
            String dynamicPagePluginName;
            ProfileLayout20 profileLayout = GetProfileLayout20(request);
            String dynamicPageId = profileLayout.CreateEncoderPage(modeName = request.GetModeName(),
                                                                workspaceName = request.GetWorkspaceName(),
                                                                displayName = request.GetDisplayName(),
                                                                index = request.GetPageIndex(),
                                                                dynamicPageName = request.GetDynamicPageName(),
                                                                dynamicPagePluginName = request.GetDynamicPagePluginName());
            // Unlike CreateEncoderPage, the reply is the layout's encoder page object itself
            // rather than an EncoderPageModel, or null when no page id came back.
            return dynamicPageId.IsNullOrEmpty() ? null : profileLayout.GetEncoderPage(modeName, dynamicPageId);
        }

        /// <summary>
        /// The layout's delete result is returned as is; extended devices delete by page type
        /// Encoder, and other families throw.
        /// </summary>
        private Object DeleteEncoderPage(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = request.GetDeviceType();
            String modeName = request.GetModeName();
            String workspaceName = request.GetWorkspaceName();
            String pageName = request.GetPageName();

            if (deviceType.IsZalbevanCtFamily())
            {
                return GetProfileLayout20(request).DeleteEncoderPage(modeName, workspaceName, pageName);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                return GetProfileLayout70(request).DeletePage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.Encoder, pageName);
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        private Object ModifyEncoderPage(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = request.GetDeviceType();
            String modeName = request.GetModeName();
            String workspaceName = request.GetWorkspaceName();
            String pageName = request.GetPageName();
            String displayName = request.GetDisplayName();
            String description = request.GetDescription();

            // The CT path replies with a rebuilt model on success or null on failure, and does not
            // pass workspaceName to the layout. The extended path returns ModifyPage's result
            // directly.
            if (deviceType.IsZalbevanCtFamily())
            {
                ProfileLayout20 profileLayout = GetProfileLayout20(request);
                if (profileLayout.ModifyEncoderPage(modeName, pageName, displayName, description))
                {
                    return this.GetEncoderPageModel(profileLayout, modeName, pageName);
                }
                return null;
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                return GetProfileLayout70(request).ModifyPage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.Encoder, pageName, displayName, description);
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        /// <summary>
        /// Routes to the layout-specific handler for the original, CT or extended family; any other
        /// device type throws.
        /// </summary>
        private Object ModifyEncoderPageControl(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = request.GetDeviceType();
            if (deviceType.IsZalbevanOriginalFamily())
            {
                return this.ModifyEncoderPageControl10(request);
            }
            else if (deviceType.IsZalbevanCtFamily())
            {
                return this.ModifyEncoderPageControl20(request);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                return this.ModifyEncoderPageControl70(request);
            }
            else
            {
                throw GetDeviceNotSupportedException(request.GetDeviceType());
            }
        }

        /// <summary>
        /// For the original family, the control is addressed by mode, workspace and control index,
        /// with no page name.
        /// </summary>
        private Object ModifyEncoderPageControl10(ZalbevanMessageRequest request)
        {
            ProfileLayout10 profileLayout = GetProfileLayout10(request);
            String modeName = request.GetModeName();
            String workspaceName = request.GetWorkspaceName();
            Int32 controlIndex = request.GetControlIndex();
            DeviceControlActionType actionType = request.GetActionType();
            String actionName = request.GetActionName();

            Boolean success = profileLayout.ModifyEncoderPageControl(modeName, workspaceName, controlIndex, actionType, actionName);

            // Telemetry is sent after the change attempt, whether it succeeded or not.
            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, controlIndex, actionType.ToString(), actionName);

            if (success)
            {
                // The model is rebuilt from the whole mode rather than a single page, because
                // original-family layouts are organised as workspaces of one mode.
                return GetEncoderPageModel(profileLayout, modeName, workspaceName);
            }
            return null;
        }

        /// <summary>
        /// Returns null for a null or empty page name, or when the layout's encoder page is missing
        /// or not a ProfileLayoutEncoderPage.
        /// </summary>
        private EncoderPageModel GetEncoderPageModel(ProfileLayout20 profileLayout, String workspaceName, String pageName)
        {
            if (pageName.IsNullOrEmpty())
            {
                return null;
            }

            if (profileLayout.GetEncoderPage(workspaceName, pageName) is ProfileLayoutEncoderPage page)
            {
                return new EncoderPageModel(page);
            }

            return null;
        }

        /// <summary>
        /// The flag false gives the encoder workspace and true the button workspace; both come from
        /// the same mode and custom-mode choice.
        /// </summary>
        private static EncoderPageModel GetEncoderPageModel(ProfileLayout10 profileLayout, String modeName, String workspaceName)
        {
            Boolean isCustomMode = ProfileLayout10.IsCustomMode(workspaceName);
            ProfileLayoutWorkspace10 encoderWorkspace = profileLayout.GetWorkspace(modeName, false, isCustomMode);
            ProfileLayoutWorkspace10 buttonWorkspace = profileLayout.GetWorkspace(modeName, true, isCustomMode);

            return PageModelFactory.CreateEncoderPageModel(modeName, encoderWorkspace, buttonWorkspace, isCustomMode);
        }

        private Object ModifyEncoderPageControl20(ZalbevanMessageRequest request)
        {
            ProfileLayout20 profileLayout = GetProfileLayout20(request);

            String modeName = request.GetModeName();
            String pageName = request.GetPageName();
            Int32 controlIndex = request.GetControlIndex();
            DeviceControlActionType actionType = request.GetActionType();
            String actionName = request.GetActionName();

            // Here telemetry goes out before the change, so it is sent even when
            // ModifyEncoderPageControl then fails.
            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, controlIndex, actionType.ToString(), actionName);

            if (profileLayout.ModifyEncoderPageControl(modeName, pageName, controlIndex, actionType, actionName))
            {
                return this.GetEncoderPageModel(profileLayout, modeName, pageName);
            }
            return null;
        }

        /// <summary>
        /// The page index is computed only for telemetry. Virtual plugin adjustments are turned
        /// into profile actions before the control is changed, and the control stores the created
        /// adjustment's name instead of the requested action string.
        /// </summary>
        private Object ModifyEncoderPageControl70(ZalbevanMessageRequest request)
        {
            this.GetProfileAndLayout70(request, out ApplicationProfile profile, out ProfileLayout7 layout);

            String modeName = request.GetModeName();
            String workspaceName = request.GetWorkspaceName();
            String pageName = request.GetPageName();
            Int32 controlIndex = request.GetControlIndex();
            DeviceControlActionType actionType = request.GetActionType();
            String actionName = request.GetActionName();

            ProfileLayoutWorkspace7PageType pageType = ProfileLayoutWorkspace7PageType.Encoder;
            Int32 pageIndex = layout.GetPageIndex(modeName, workspaceName, pageType, pageName);

            ServiceTelemetrySender.ButtonMap(layout.DeviceType, controlIndex, actionType.ToString(), actionName, workspaceName, pageIndex);

            ActionString adjustment = new(actionName);

            // CreateProfileActionFromAdjustment throws on failure, so in that case the control is
            // left unmodified and no page model is returned.
            if (adjustment.IsVirtualPluginAdjustment())
            {
                actionName = this.CreateProfileActionFromAdjustment(profile, adjustment, controlIndex);
            }

            // The page is re-read only after a successful modification; a failed change or a page
            // that cannot be found again both return null.
            if (layout.ModifyTouchPageControl(modeName, workspaceName, pageType, pageName, controlIndex, actionType, actionName) && layout.TryGetPage(modeName, workspaceName, pageType, pageName, out ProfileLayoutPage7 result))
            {
                return new EncoderPageModel(result);
            }

            return null;
        }

        /// <summary>
        /// Wheel pages exist only on the CT layout. The template name selects a wheel tool in the
        /// profile's native plugin, and that tool's parameters seed the new page.
        /// </summary>
        private Object CreateWheelPage(ZalbevanMessageRequest request)
        {
            ApplicationProfile profile = GetApplicationProfile(request);

            ProfileLayout20 profile20 = GetProfileLayout20(request);

            String modeName = request.GetModeName();
            String workspaceName = request.GetWorkspaceName();
            String pageTemplateName = request.GetTemplateName();
            String displayName = request.GetDisplayName();
            Int32 index = request.GetPageIndex();

            WheelTool wheelTool = this.EvteFen.PluginManager.CreateWheelTool(profile.NativePluginName, pageTemplateName, null, profile, null);
            // A missing template is reported with its name in the message instead of creating an
            // empty page.
            if (wheelTool == null)
            {
                throw new ZalbevanException($"Internal plugin does not have the wheel tool '{pageTemplateName}'", ZalbevanErrorCodes.RequestFail);
            }

            String pageName = profile20.CreateWheelPage(modeName, workspaceName, pageTemplateName, displayName, index, wheelTool.GetParameters());
            // The page model is fetched by the name CreateWheelPage returned; an empty name yields
            // null.
            return this.GetWheelPageModel(profile20, modeName, pageName);
        }

        private Object DeleteWheelPage(ZalbevanMessageRequest request)
        {
            ProfileLayout20 profileLayout = GetProfileLayout20(request);
            String modeName = request.GetModeName();
            String workspaceName = request.GetWorkspaceName();
            String pageName = request.GetPageName();
            // The layout's delete result is returned without building a model.
            return profileLayout.DeleteWheelPage(modeName, workspaceName, pageName);
        }

        private Object ModifyWheelPage(ZalbevanMessageRequest request)
        {
            ProfileLayout20 profileLayout = GetProfileLayout20(request);
            String modeName = request.GetModeName();
            String pageName = request.GetPageName();
            String displayName = request.GetDisplayName();
            String description = request.GetDescription();

            // On success the reply is the refreshed wheel page model; a failed modification
            // returns null.
            if (profileLayout.ModifyWheelPage(modeName, pageName, displayName, description))
            {
                return this.GetWheelPageModel(profileLayout, modeName, pageName);
            }
            return null;
        }

        private Object ModifyWheelPageParameter(ZalbevanMessageRequest request)
        {
            ProfileLayout20 profileLayout = GetProfileLayout20(request);
            String modeName = request.GetModeName();
            String pageName = request.GetPageName();
            String parameterName = request.GetParameterName();
            String parameterValue = request.GetParameterValue();

            // Parameter name and value are passed as strings; the page model is returned only when
            // the layout accepts the change.
            if (profileLayout.ModifyWheelPageParameter(modeName, pageName, parameterName, parameterValue))
            {
                return this.GetWheelPageModel(profileLayout, modeName, pageName);
            }
            return null;
        }

        private Object GetWheelPageTemplates(ZalbevanMessageRequest request)
        {
            ApplicationProfile profile = GetApplicationProfile(request);
            String modeName = request.GetModeName();
            // Templates come from the profile's native plugin plus its additional native plugins,
            // filtered by the requested mode.
            return this.EvteFen.PluginManager.GetWheelToolTemplates(profile.NativePluginName, modeName, profile.AdditionalNativePluginNames);
        }

        /// <summary>
        /// Returns null for a null or empty page name, or when the page is missing or not a
        /// ProfileLayoutWheelPage.
        /// </summary>
        private WheelPageModel GetWheelPageModel(ProfileLayout20 profileLayout, String modeName, String pageName)
        {
            if (pageName.IsNullOrEmpty())
            {
                return null;
            }

            if (profileLayout.GetWheelPage(modeName, pageName) is ProfileLayoutWheelPage page)
            {
                return new WheelPageModel(page);
            }

            return null;
        }

        private Object CreateWorkspace(ZalbevanMessageRequest request)
        {
            ProfileLayout20 profile = GetProfileLayout20(request);
            String modeName = request.GetModeName();
            String displayName = request.GetDisplayName();
            // The layout generates the workspace name from the display name, and the reply model
            // is built from that generated name.
            String workspaceName = profile.CreateWorkspace(modeName, displayName);
            return new PageLayoutModel(profile, modeName, workspaceName);
        }

        private Object DeleteWorkspace(ZalbevanMessageRequest request)
        {
            ProfileLayout20 profile = GetProfileLayout20(request);
            String modeName = request.GetModeName();
            String workspaceName = request.GetWorkspaceName();
            // The layout's delete result is returned directly.
            return profile.DeleteWorkspace(modeName, workspaceName);
        }

        private Object ModifyWorkspace(ZalbevanMessageRequest request)
        {
            ProfileLayout20 profile = GetProfileLayout20(request);
            String modeName = request.GetModeName();
            String workspaceName = request.GetWorkspaceName();
            String displayName = request.GetDisplayName();
            String description = request.GetDescription();
            // The layout's modify result is returned directly, without rebuilding a model.
            return profile.ModifyWorkspace(modeName, workspaceName, displayName, description);
        }
    }
}
