/*
 * Handles touch-page and encoder-page configuration requests for this partial message handler.
 * Each request method reads mode, workspace, page, display and control values from the
 * ZalbevanMessageRequest, then uses the device type to pick a profile layout: 10 for the original
 * family, 20 for the Ct family and 70 for the extended family. It applies the change and returns a
 * page model, the profile's own result, or null. A device type in none of these families throws
 * the exception that GetDeviceNotSupportedException builds. The device and device-state lookups
 * turn a not-found result into a ZalbevanException with InvalidArgument.
 */
namespace EvteFen
{
    using System;
    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen.Devices.Zalbevan7Devices;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Takes the plugin name carried in the request and hands it to the name-based GetPlugin
        /// overload, which decides what happens when the name is unknown.
        /// </summary>
        private Plugin GetPlugin(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();

            return this.GetPlugin(pluginName);
        }

        /// <summary>
        /// When throwExceptionIfNotFound is false, a missing device yields false with a null
        /// device. When it is true, a missing device throws ZalbevanException with InvalidArgument.
        /// </summary>
        private Boolean TryGetDevice(ZalbevanMessageRequest request, Boolean throwExceptionIfNotFound, out Zalbevan2Device device)
        {
            var deviceSerialNumber = request.GetDeviceId();

            // The original Zalbevan is a Zalbevan1Device so only look for a Zalbevan2Device.
            device = this.EvteFen.EvteFen2.DeviceManager.GetDevice(deviceSerialNumber);

            // A null from the Zalbevan2 device manager is the only not-found signal here. The out
            // parameter is already null on that path, so returning false needs no extra
            // assignment.
            if (device == null)
            {
                if (throwExceptionIfNotFound)
                {
                    throw new ZalbevanException($"{nameof(Zalbevan2Device)} with serial number '{deviceSerialNumber}' could not be found", ZalbevanErrorCodes.InvalidArgument);
                }

                return false;
            }

            return true;
        }

        private Zalbevan2Device GetDevice(ZalbevanMessageRequest request)
        {
            // The Boolean result can be ignored because passing true makes every not-found case
            // throw. If this line returns, the device is non-null.
            this.TryGetDevice(request, true, out var device);

            return device;
        }

        /// <summary>
        /// This has the same contract as TryGetDevice, but the lookup goes to the Zalbevan7 device
        /// manager.
        /// </summary>
        private Boolean TryGetDevice71(ZalbevanMessageRequest request, Boolean throwExceptionIfNotFound, out Zalbevan71Device device)
        {
            var deviceSerialNumber = request.GetDeviceId();

            // Unlike TryGetDevice, not-found is reported by the manager's Boolean result rather
            // than by a null device. On failure the out value is whatever the manager assigned.
            if (!this.EvteFen.Zalbevan7DeviceManager.TryGetDevice71(deviceSerialNumber, out device))
            {
                if (throwExceptionIfNotFound)
                {
                    throw new ZalbevanException($"{nameof(Zalbevan71Device)} with serial number '{deviceSerialNumber}' could not be found", ZalbevanErrorCodes.InvalidArgument);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the same request device id as the device lookups. A null from the state manager
        /// becomes an InvalidArgument ZalbevanException, so callers never receive a null state.
        /// </summary>
        private DeviceState GetDeviceState(ZalbevanMessageRequest request)
        {
            var deviceId = request.GetDeviceId();

            var deviceState = this.EvteFen.StateManager.GetDeviceState(deviceId);
            if (deviceState == null)
            {
                throw new ZalbevanException($"GetDeviceState: DeviceState with serial number '{deviceId}' could not be found", ZalbevanErrorCodes.InvalidArgument);
            }

            return deviceState;
        }

        /// <summary>
        /// Always uses the 20 layout, with no device-family branch. The control index addresses an
        /// encoder, and the profile's result is returned unchanged.
        /// </summary>
        private Object ModifyRoundPageControl(ZalbevanMessageRequest request)
        {
            var profile = this.GetProfileLayout20(request);

            var encoderIndex = request.GetControlIndex();

            var actionType = this.GetActionType(request);

            var actionName = request.GetActionName();

            return profile.ModifyRoundPageControl(encoderIndex, actionType, actionName);
        }

        /// <summary>
        /// Same flow as ModifyRoundPageControl, except that the control index addresses a square
        /// button on the 20 layout.
        /// </summary>
        private Object ModifySquarePageControl(ZalbevanMessageRequest request)
        {
            var profile = this.GetProfileLayout20(request);

            var buttonIndex = request.GetControlIndex();

            var actionType = this.GetActionType(request);

            var actionName = request.GetActionName();

            return profile.ModifySquarePageControl(buttonIndex, actionType, actionName);
        }

        /// <summary>
        /// In the Ct branch, the profile returns a page id, and the page is then read back through
        /// GetTouchPageModel. If that id is null or empty, the response is null. In the extended
        /// branch, the 70 layout returns a Touch page object directly, which is wrapped in a
        /// PageModel or returns null when creation yields nothing.
        /// </summary>
        private Object CreateTouchPage(ZalbevanMessageRequest request)
        {
            var modeName = default(String);
            var workspaceName = default(String);
            var displayName = default(String);
            var profile = default(ProfileLayout20);
            var pageId = default(String);

            // The device type and the three name fields are read before branching, so the Ct and
            // extended branches see the same request values.
            var deviceType = request.GetDeviceType();

            modeName = request.GetModeName();

            workspaceName = request.GetWorkspaceName();

            displayName = request.GetDisplayName();

            if (deviceType.IsZalbevanCtFamily())
            {
                profile = this.GetProfileLayout20(request);

                pageId = profile.CreateTouchPage(modeName, workspaceName, displayName);

                return this.GetTouchPageModel(profile, modeName, pageId);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                var page = this.GetProfileLayout70(request).CreatePage(modeName,
                                                                       workspaceName,
                                                                       ProfileLayoutWorkspace7PageType.Touch,
                                                                       displayName);

                if (page == null)
                {
                    return null;
                }

                return new PageModel(page);
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        /// <summary>
        /// Always uses the 20 layout. The page is created with its dynamic page name, plugin name
        /// and a derived transient flag. The response is the stored touch page object itself rather
        /// than a PageModel wrapper.
        /// </summary>
        private Object CreateDynamicTouchPage(ZalbevanMessageRequest request)
        {
            var modeName = default(String);
            var workspaceName = default(String);
            var displayName = default(String);
            var dynamicPageName = default(String);
            var dynamicPagePluginName = default(String);
            var dynamicPageTransient = default(Boolean);

            var profile = this.GetProfileLayout20(request);

            modeName = request.GetModeName();

            workspaceName = request.GetWorkspaceName();

            displayName = request.GetDisplayName();

            dynamicPageName = request.GetDynamicPageName();

            dynamicPagePluginName = request.GetDynamicPagePluginName();

            // The transient flag is the inverse of the plugin page's HidePageButton when the
            // plugin manager knows that page, and true otherwise. For example, HidePageButton true
            // gives transient false, while an unknown plugin or page name gives true.
            if (this.EvteFen.PluginManager.TryGetDynamicButtonPage(dynamicPagePluginName, dynamicPageName, out var buttonPage))
            {
                dynamicPageTransient = !buttonPage.HidePageButton;
            }
            else
            {
                dynamicPageTransient = true;
            }

            var touchPageId = profile.CreateTouchPage(modeName, workspaceName, displayName, dynamicPageName, dynamicPagePluginName, dynamicPageTransient);

            // A null or empty id means no page was created, so null is returned instead of
            // attempting a lookup with an empty id.
            if (touchPageId.IsNullOrEmpty())
            {
                return null;
            }

            return profile.GetTouchPage(modeName, touchPageId);
        }

        /// <summary>
        /// Deletes by mode, workspace and page name. The extended branch also fixes the page type
        /// to Touch so that an AuxiliaryDisplay page with the same name is not targeted. The
        /// profile's result is returned as is.
        /// </summary>
        private Object DeleteTouchPage(ZalbevanMessageRequest request)
        {
            var modeName = default(String);
            var workspaceName = default(String);
            var pageName = default(String);

            var deviceType = request.GetDeviceType();

            modeName = request.GetModeName();

            workspaceName = request.GetWorkspaceName();

            pageName = request.GetPageName();

            if (deviceType.IsZalbevanCtFamily())
            {
                return this.GetProfileLayout20(request).DeleteTouchPage(modeName, workspaceName, pageName);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                return this.GetProfileLayout70(request)
                           .DeletePage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.Touch, pageName);
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        /// <summary>
        /// The Ct branch passes no workspace name to the profile, because its ModifyTouchPage takes
        /// only mode and page name. The extended branch needs the workspace and the Touch page type
        /// to find the page. Both branches return null when the profile rejects the change.
        /// </summary>
        private Object ModifyTouchPage(ZalbevanMessageRequest request)
        {
            var modeName = default(String);
            var workspaceName = default(String);
            var pageName = default(String);
            var displayName = default(String);
            var description = default(String);

            var deviceType = request.GetDeviceType();

            modeName = request.GetModeName();

            workspaceName = request.GetWorkspaceName();

            pageName = request.GetPageName();

            displayName = request.GetDisplayName();

            description = request.GetDescription();

            if (deviceType.IsZalbevanCtFamily())
            {
                var profile = this.GetProfileLayout20(request);

                // On success the page is looked up again by mode and page name, so the response
                // carries the stored display name and description, not just the request values.
                return profile.ModifyTouchPage(modeName, pageName, displayName, description) ?
                           this.GetTouchPageModel(profile, modeName, pageName) :
                           null;
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                var profile = this.GetProfileLayout70(request);

                if (!profile.ModifyPage(modeName,
                                        workspaceName,
                                        ProfileLayoutWorkspace7PageType.Touch,
                                        pageName,
                                        displayName,
                                        description))
                {
                    return null;
                }

                // The page is fetched again after a successful modify. If that fetch fails, the
                // response is null even though the change was applied.
                return profile.TryGetPage(modeName,
                                          workspaceName,
                                          ProfileLayoutWorkspace7PageType.Touch,
                                          pageName,
                                          out var page) ?
                           new PageModel(page) :
                           null;
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        /// <summary>
        /// Dispatches on device family. The checks run in order original, Ct, extended, so the
        /// first predicate that matches decides which layout-specific handler runs.
        /// </summary>
        private Object ModifyTouchPageControl(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();

            if (deviceType.IsZalbevanOriginalFamily())
            {
                return this.ModifyTouchPageControl10(request);
            }
            else if (deviceType.IsZalbevanCtFamily())
            {
                return this.ModifyTouchPageControl20(request);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                return this.ModifyTouchPageControl70(request);
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        /// <summary>
        /// The original layout addresses controls by workspace rather than by page name. Telemetry
        /// is sent after the modify call whatever its outcome and includes the action type and
        /// workspace. The response is built only when the modify succeeded.
        /// </summary>
        private Object ModifyTouchPageControl10(ZalbevanMessageRequest request)
        {
            var modeName = default(String);
            var workspaceName = default(String);
            var buttonIndex = default(Int32);
            var actionType = default(DeviceControlActionType);
            var actionName = default(String);

            var profile = this.GetProfileLayout10(request);

            modeName = request.GetModeName();

            workspaceName = request.GetWorkspaceName();

            buttonIndex = request.GetControlIndex();

            actionType = this.GetActionType(request);

            actionName = request.GetActionName();

            var modified = profile.ModifyTouchPageControl(modeName, workspaceName, buttonIndex, actionType, actionName);

            ServiceTelemetrySender.ButtonMap(
                profile.DeviceType, buttonIndex, actionType.ToString(), actionName, workspaceName);

            // The static GetTouchPageModel overload takes workspace name before mode name, which
            // is the reverse of the 20 overload's mode-then-page order.
            return modified ? GetTouchPageModel(profile, workspaceName, modeName) : null;
        }

        private Object ModifyTouchPageControl20(ZalbevanMessageRequest request)
        {
            var modeName = default(String);
            var pageName = default(String);
            var buttonIndex = default(Int32);
            var actionType = default(DeviceControlActionType);
            var actionName = default(String);

            // The action type and the other fields are all read before the read-only check below,
            // so a malformed request field can fail before the read-only error is reported.
            var profile = this.GetProfileLayout20(request);

            modeName = request.GetModeName();

            pageName = request.GetPageName();

            buttonIndex = request.GetControlIndex();

            actionType = this.GetActionType(request);

            actionName = request.GetActionName();

            // The read-only check comes before telemetry and before the change. A rejected request
            // is therefore neither recorded nor applied, and the client receives an
            // ZalbevanErrorCodes.ReadOnly error.
            if (PageNavigationHelper.IsTouchPageControlReadOnly(profile, modeName, pageName, buttonIndex))
            {
                throw new ZalbevanException(ResourceStrings.Get("TouchPageControlIsReadOnly"), ZalbevanErrorCodes.ReadOnly);
            }

            // Telemetry is sent before the modify call. A change that passes the read-only check
            // but is then refused by the profile, which returns false, is still recorded.
            ServiceTelemetrySender.ButtonMap(
                profile.DeviceType, buttonIndex, pageName, actionName);

            if (!profile.ModifyTouchPageControl(modeName, pageName, buttonIndex, actionType, actionName))
            {
                return null;
            }
            // After a successful change the page is read back through GetTouchPageModel. That
            // lookup returns null if the page name is empty or the page no longer exists.
            return this.GetTouchPageModel(profile, modeName, pageName);
        }

        /// <summary>
        /// Checks run in a fixed order: the page must exist, then the index must lie within
        /// page.Controls, then an empty action name is normalized. For example, a page with 15
        /// controls accepts indexes 0 to 14, and index 15 or -1 throws InvalidArgument before
        /// anything is written.
        /// </summary>
        private Object ModifyTouchPageControl70(ZalbevanMessageRequest request)
        {
            var modeName = default(String);
            var workspaceName = default(String);
            var pageName = default(String);
            var buttonIndex = default(Int32);
            var actionName = default(String);
            var workspacePageType = ProfileLayoutWorkspace7PageType.Touch;
            var page = default(ProfileLayoutPage7);

            var profile = this.GetProfileLayout70(request);

            modeName = request.GetModeName();

            workspaceName = request.GetWorkspaceName();

            pageName = request.GetPageName();

            buttonIndex = request.GetControlIndex();

            this.GetActionType(request);

            actionName = request.GetActionName();

            if (!profile.TryGetPage(modeName, workspaceName, workspacePageType, pageName, out page))
            {
                throw new ZalbevanException($"ModifyTouchPageControl70: page[{pageName}] not found", ZalbevanErrorCodes.InvalidArgument);
            }

            if ((buttonIndex < 0) || (buttonIndex >= page.Controls.Count))
            {
                throw new ZalbevanException($"ModifyTouchPageControl70: invalid button index for actionName '{actionName}'", ZalbevanErrorCodes.InvalidArgument);
            }

            // Turning an empty string into null makes "" and null clear the slot the same way. It
            // also lets the Zalbevan72 branch below treat both as a cleared command.
            if (actionName.IsNullOrEmpty())
            {
                actionName = null;
            }

            // This first write always targets the ExecuteCommand slot. If it reports false, null
            // is returned before the adjustment slot is touched, and before anything is saved or
            // recorded in telemetry.
            if (page.SetActionName(buttonIndex, DeviceControlActionType.ExecuteCommand, actionName) is false)
            {
                return null;
            }

            // On Zalbevan72 the SetAdjustment slot of the same button is written as well. It gets
            // the action parameter only when the action is an adjustment-as-command, and is
            // cleared otherwise. So an earlier adjustment never outlives a new command, and
            // clearing the command clears both slots. The results of these writes are not checked.
            if (profile.DeviceType.IsZalbevan72())
            {
                if (actionName.IsNullOrEmpty())
                {
                    page.SetActionName(buttonIndex, DeviceControlActionType.SetAdjustment, null);
                }
                else
                {
                    if (this.TryGetAdjustmentAsCommandActionName(actionName, out var commandActionName))
                    {
                        page.SetActionName(buttonIndex, DeviceControlActionType.SetAdjustment, commandActionName);
                    }
                    else
                    {
                        page.SetActionName(buttonIndex, DeviceControlActionType.SetAdjustment, null);
                    }
                }
            }

            // The save happens only after both slot writes, so a single save stores the command
            // together with its adjustment counterpart. The page name is passed along with the
            // SelectedLayout item type.
            profile.Save(ProfileLayout70ItemTypes.SelectedLayout, pageName);

            // Unlike the other telemetry calls, this one also sends the page's index within its
            // mode, workspace and Touch page type. That index is computed after the save.
            ServiceTelemetrySender.ButtonMap(
                profile.DeviceType,
                buttonIndex,
                pageName,
                actionName,
                workspaceName,
                profile.GetPageIndex(modeName, workspaceName, workspacePageType, pageName));

            // The page is fetched again after saving, so the response reflects the saved layout. A
            // failed fetch gives null.
            if (!profile.TryGetPage(modeName, workspaceName, workspacePageType, pageName, out page))
            {
                return null;
            }

            return new PageModel(page);
        }

        /// <summary>
        /// Parses the action name into an ActionString. Only actions that ServiceStrings classes as
        /// adjustment-as-command yield a value, which is their ActionParameter. Any other action
        /// returns false with a null name, and the Zalbevan72 caller then clears the adjustment
        /// slot.
        /// </summary>
        private Boolean TryGetAdjustmentAsCommandActionName(String actionName, out String commandActionName)
        {
            var actionString = new ActionString(actionName);

            if (!ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                commandActionName = null;
                return false;
            }

            commandActionName = actionString.ActionParameter;

            return true;
        }

        /// <summary>
        /// The original layout keeps two halves for each workspace, selected by the Boolean
        /// argument: false for workspaceABC and true for workspaceXYZ. Both halves are fetched with
        /// the same custom-mode flag and combined by the factory into one button page model.
        /// </summary>
        private static PageModel GetTouchPageModel(ProfileLayout10 profile, String workspaceName, String modeName)
        {
            // Custom mode is decided from the mode name alone. The same flag is passed to both
            // workspace lookups and to the factory so that all three agree.
            var isCustomMode = ProfileLayout10.IsCustomMode(modeName);

            var workspaceABC = profile.GetWorkspace(workspaceName, false, isCustomMode);
            var workspaceXYZ = profile.GetWorkspace(workspaceName, true, isCustomMode);

            return PageModelFactory.CreateButtonPageModel(workspaceName, workspaceABC, workspaceXYZ, isCustomMode);
        }

        /// <summary>
        /// A null or empty page name returns null without calling the profile, which covers a
        /// failed create that produced no id. A page the profile cannot find also gives null. The
        /// resulting model carries the profile's device type.
        /// </summary>
        private PageModel GetTouchPageModel(ProfileLayout20 profile, String modeName, String pageName)
        {
            if (pageName.IsNullOrEmpty())
            {
                return null;
            }

            var page = profile.GetTouchPage(modeName, pageName);

            if (page == null)
            {
                return null;
            }

            return new PageModel(page, profile.DeviceType);
        }

        /// <summary>
        /// Mirrors CreateTouchPage for encoder pages. The Ct branch additionally takes a page index
        /// from the request when creating the page. The extended branch uses the AuxiliaryDisplay
        /// page type and wraps the result in an EncoderPageModel.
        /// </summary>
        private Object CreateEncoderPage(ZalbevanMessageRequest request)
        {
            var modeName = default(String);
            var workspaceName = default(String);
            var displayName = default(String);
            var profile = default(ProfileLayout20);
            var pageIndex = default(Int32);
            var pageId = default(String);

            var deviceType = request.GetDeviceType();

            modeName = request.GetModeName();

            workspaceName = request.GetWorkspaceName();

            displayName = request.GetDisplayName();

            if (deviceType.IsZalbevanCtFamily())
            {
                profile = this.GetProfileLayout20(request);

                // The page index is read only in the Ct branch, so extended-family requests never
                // need to carry one.
                pageIndex = request.GetPageIndex();

                pageId = profile.CreateEncoderPage(modeName, workspaceName, displayName, pageIndex);

                return this.GetEncoderPageModel(profile, modeName, pageId);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                var page = this.GetProfileLayout70(request).CreatePage(modeName,
                                                                       workspaceName,
                                                                       ProfileLayoutWorkspace7PageType.AuxiliaryDisplay,
                                                                       displayName);

                if (page == null)
                {
                    return null;
                }

                return new EncoderPageModel(page);
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        /// <summary>
        /// Always uses the 20 layout. Unlike CreateDynamicTouchPage, it derives no transient flag
        /// and does not query the plugin manager, but it does pass the request's page index. The
        /// response is the stored encoder page object, or null when no id comes back.
        /// </summary>
        private Object CreateDynamicEncoderPage(ZalbevanMessageRequest request)
        {
            var modeName = default(String);
            var workspaceName = default(String);
            var displayName = default(String);
            var pageIndex = default(Int32);
            var dynamicPageName = default(String);
            var dynamicPagePluginName = default(String);

            var profile = this.GetProfileLayout20(request);

            modeName = request.GetModeName();

            workspaceName = request.GetWorkspaceName();

            displayName = request.GetDisplayName();

            pageIndex = request.GetPageIndex();

            dynamicPageName = request.GetDynamicPageName();

            dynamicPagePluginName = request.GetDynamicPagePluginName();

            var encoderPageId = profile.CreateEncoderPage(modeName, workspaceName, displayName, pageIndex, dynamicPageName, dynamicPagePluginName);

            if (encoderPageId.IsNullOrEmpty())
            {
                return null;
            }

            return profile.GetEncoderPage(modeName, encoderPageId);
        }

        /// <summary>
        /// Mirrors DeleteTouchPage with encoder pages. The extended branch targets the
        /// AuxiliaryDisplay page type, and the profile's result is returned unchanged.
        /// </summary>
        private Object DeleteEncoderPage(ZalbevanMessageRequest request)
        {
            var modeName = default(String);
            var workspaceName = default(String);
            var pageName = default(String);

            var deviceType = request.GetDeviceType();

            modeName = request.GetModeName();

            workspaceName = request.GetWorkspaceName();

            pageName = request.GetPageName();

            if (deviceType.IsZalbevanCtFamily())
            {
                return this.GetProfileLayout20(request).DeleteEncoderPage(modeName, workspaceName, pageName);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                return this.GetProfileLayout70(request)
                           .DeletePage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.AuxiliaryDisplay, pageName);
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        /// <summary>
        /// The Ct branch reads the page back through GetEncoderPageModel after a successful change
        /// and returns null on failure.
        /// </summary>
        private Object ModifyEncoderPage(ZalbevanMessageRequest request)
        {
            var modeName = default(String);
            var workspaceName = default(String);
            var pageName = default(String);
            var displayName = default(String);
            var description = default(String);

            var deviceType = request.GetDeviceType();

            modeName = request.GetModeName();

            workspaceName = request.GetWorkspaceName();

            pageName = request.GetPageName();

            displayName = request.GetDisplayName();

            description = request.GetDescription();

            if (deviceType.IsZalbevanCtFamily())
            {
                var profile = this.GetProfileLayout20(request);

                return profile.ModifyEncoderPage(modeName, pageName, displayName, description) ?
                           this.GetEncoderPageModel(profile, modeName, pageName) :
                           null;
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                // The extended branch returns ModifyPage's own result directly rather than
                // fetching the page and building an encoder page model.
                return this.GetProfileLayout70(request)
                           .ModifyPage(modeName,
                                       workspaceName,
                                       ProfileLayoutWorkspace7PageType.AuxiliaryDisplay,
                                       pageName,
                                       displayName,
                                       description);
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        /// <summary>
        /// Dispatches encoder-control changes in the same family order as ModifyTouchPageControl.
        /// Device types outside the three families get the not-supported exception.
        /// </summary>
        private Object ModifyEncoderPageControl(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();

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
                throw GetDeviceNotSupportedException(deviceType);
            }
        }
    }
}
