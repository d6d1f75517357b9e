/*
 * Serves WebSocket methods that create, modify and delete touch pages and remap their controls
 * inside application profiles, for three device families. Each handler reads its parameters from
 * the WebSocketRequest and resolves the profile through the profile manager. It then casts the
 * profile's layout to that family's layout type and hands the change to the layout. The result is
 * a page model, a bool, or null when the layout reports failure. Device-type checks choose the
 * family branch, and an unmatched type throws the exception built by
 * GetDeviceNotSupportedException. Lookup helpers turn a missing profile, plugin, device or state
 * into an exception carrying an error code.
 */
#nullable disable

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace EvteFen
{
    using System;
    using System.Linq;
    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen.Devices.Zalbevan7Devices;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ZalbevanWebSocketServer
    {

        /// <summary>
        /// Resolves the application from the request's device type and application name. A null
        /// result from the profile manager becomes a BadRequest RequestException, so callers never
        /// receive null.
        /// </summary>
        private SupportedApplication GetApplication(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var application = this.evteFen.ProfileManager.GetApplication(deviceType, applicationName);
            if (application is null)
            {
                throw new RequestException($"Device type '{deviceType}' has no application named '{applicationName}'.", ZalbevanErrorCodes.BadRequest);
            }

            return application;
        }

        /// <summary>
        /// Needs all three request values: device type, application name and profile name. A failed
        /// TryGetApplicationProfile is reported as BadRequest with all three names in the message.
        /// </summary>
        private ApplicationProfile GetApplicationProfile(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileName = request.GetProfileName();
            if (!this.evteFen.ProfileManager.TryGetApplicationProfile(deviceType, applicationName, profileName, out var profile))
            {
                throw new RequestException($"Device type '{deviceType}' with application '{applicationName}' has no profile named '{profileName}'.", ZalbevanErrorCodes.BadRequest);
            }

            return profile;
        }

        /// <summary>
        /// A profile that exists but whose layout is not a ProfileLayout10, including a null
        /// Layout, is rejected as BadRequest saying it has no touch page. GetProfileLayout20 and
        /// GetProfileLayout70 apply the same check for their own layout types.
        /// </summary>
        private ProfileLayout10 GetProfileLayout10(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            if (profile.Layout is not ProfileLayout10 profileLayout)
            {
                throw new RequestException($"Device type '{profile.DeviceType}' for application '{profile.ApplicationName}' with name '{profile.Name}' does not have a touch page.", ZalbevanErrorCodes.BadRequest);
            }

            return profileLayout;
        }

        private ProfileLayout20 GetProfileLayout20(WebSocketRequest request)
        {
            // The profile lookup can already throw here, before the layout type is checked.
            var profile = this.GetApplicationProfile(request);
            if (profile.Layout is not ProfileLayout20 profileLayout)
            {
                throw new RequestException($"Device type '{profile.DeviceType}' with application '{profile.ApplicationName}' and profile name '{profile.Name}' does not have a touch page.", ZalbevanErrorCodes.BadRequest);
            }

            return profileLayout;
        }

        private ProfileLayout7 GetProfileLayout70(WebSocketRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            if (profile.Layout is not ProfileLayout7 profileLayout)
            {
                throw new RequestException($"Device type '{profile.DeviceType}' with application '{profile.ApplicationName}' and profile name '{profile.Name}' does not have a touch page.", ZalbevanErrorCodes.BadRequest);
            }

            return profileLayout;
        }

        /// <summary>
        /// Unknown plugin names surface as ZalbevanException with BadRequest, not RequestException.
        /// </summary>
        private Plugin GetPlugin(string name)
        {
            if (!this.evteFen.PluginManager.TryGetPlugin(name, out var plugin))
            {
                throw new ZalbevanException($"Plugin with name '{name}' not found.", ZalbevanErrorCodes.BadRequest);
            }

            return plugin;
        }

        /// <summary>
        /// Takes the plugin name from the request, so an unknown name surfaces through the string
        /// overload's exception.
        /// </summary>
        private Plugin GetPlugin(WebSocketRequest request)
        {
            var name = request.GetPluginName();
            return this.GetPlugin(name);
        }

        /// <summary>
        /// The EvteFen2 device manager signals a missing device with null. throwIfNotFound chooses
        /// between throwing a ZalbevanException with no explicit error code and returning false.
        /// </summary>
        private bool TryGetDevice(WebSocketRequest request, bool throwIfNotFound, out Zalbevan2Device device)
        {
            var deviceId = request.GetDeviceId();
            device = this.evteFen.EvteFen2.DeviceManager.GetDevice(deviceId);
            if (device is null)
            {
                if (throwIfNotFound)
                {
                    throw new ZalbevanException($"Device with device ID '{deviceId}' not found or not connected.");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Passes true, so a missing device surfaces as the exception from TryGetDevice rather than
        /// as a null return.
        /// </summary>
        private Zalbevan2Device GetDevice(WebSocketRequest request)
        {
            if (!this.TryGetDevice(request, true, out var device))
            {
                return null;
            }
            return device;
        }

        /// <summary>
        /// Extended-family counterpart of TryGetDevice, looked up through the separate Zalbevan7
        /// device manager.
        /// </summary>
        private bool TryGetDevice71(WebSocketRequest request, bool throwIfNotFound, out Zalbevan71Device device)
        {
            var deviceId = request.GetDeviceId();
            // Unlike TryGetDevice, the Zalbevan7 manager uses the Try pattern, and its false
            // result drives the same throw-or-false choice.
            if (!this.evteFen.Zalbevan7DeviceManager.TryGetDevice71(deviceId, out device))
            {
                if (throwIfNotFound)
                {
                    throw new ZalbevanException($"Device with device ID '{deviceId}' not found or not connected.");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// A device with no entry in the state manager is a BadRequest RequestException rather than
        /// a null result.
        /// </summary>
        private DeviceState GetDeviceState(WebSocketRequest request)
        {
            var deviceId = request.GetDeviceId();
            var deviceState = this.evteFen.StateManager.GetDeviceState(deviceId);
            if (deviceState is null)
            {
                throw new RequestException($"Device with device ID '{deviceId}' does not have state.", ZalbevanErrorCodes.BadRequest);
            }
            return deviceState;
        }

        /// <summary>
        /// Works only on CT-family layouts, because GetProfileLayout20 rejects any other layout.
        /// The layout's return value is passed back unchanged. ModifySquarePageControl differs only
        /// in the layout method it calls.
        /// </summary>
        [WebSocketServerMethod]
        private object ModifyRoundPageControl(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var controlIndex = request.GetControlIndex();
            var actionType = request.GetActionType();
            var action = request.GetActionName();
            return profileLayout.ModifyRoundPageControl(controlIndex, actionType, action);
        }

        [WebSocketServerMethod]
        private object ModifySquarePageControl(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var controlIndex = request.GetControlIndex();
            var actionType = request.GetActionType();
            var action = request.GetActionName();
            return profileLayout.ModifySquarePageControl(controlIndex, actionType, action);
        }

        [WebSocketServerMethod]
        private object CreateTouchPage(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var displayName = request.GetDisplayName();
            // The request's device type only chooses the branch. GetProfileLayout20 or
            // GetProfileLayout70 still checks the stored layout type, so a device type that
            // disagrees with the profile's layout ends in BadRequest. Original-family types match
            // neither branch and throw.
            if (deviceType.IsZalbevanCtFamily())
            {
                var profileLayout = this.GetProfileLayout20(request);
                // The value returned by CreateTouchPage is passed to GetTouchPageModel as the page
                // identifier.
                var page = profileLayout.CreateTouchPage(modeName, workspaceName, displayName);
                return this.GetTouchPageModel(profileLayout, modeName, page);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                var profileLayout = this.GetProfileLayout70(request);
                // Extended-family pages are always created in the LandscapeKeyAndControls
                // workspace page type. A null page means creation failed and yields a null
                // response.
                var page = profileLayout.CreatePage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.LandscapeKeyAndControls, displayName);
                if (page is null)
                {
                    return null;
                }
                return new TouchPageModel(page);
            }
            throw this.GetDeviceNotSupportedException(deviceType);
        }

        [WebSocketServerMethod]
        private object CreateDynamicTouchPage(WebSocketRequest request)
        {
            // Dynamic pages exist only for CT-family layouts. Any other layout is rejected as
            // BadRequest before the plugin lookup runs.
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var displayName = request.GetDisplayName();
            var dynamicPageName = request.GetDynamicPageName();
            var dynamicPagePluginName = request.GetDynamicPagePluginName();
            var hidePageButton = this.evteFen.PluginManager.TryGetDynamicButtonPage(dynamicPagePluginName, dynamicPageName, out var dynamicButtonPage) && dynamicButtonPage.HidePageButton == false;
            var pageName = profileLayout.CreateTouchPage(modeName, workspaceName, displayName, dynamicPageName, dynamicPagePluginName, hidePageButton);
            // A null or empty name means the layout created nothing, so no page is read back.
            if (String.IsNullOrEmpty(pageName))
            {
                return null;
            }
            // Returns the layout's stored page object rather than a TouchPageModel, unlike
            // CreateTouchPage.
            return profileLayout.GetTouchPage(modeName, pageName);
        }

        [WebSocketServerMethod]
        private object DeleteTouchPage(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var pageName = request.GetPageName();
            if (deviceType.IsZalbevanCtFamily())
            {
                var profileLayout = this.GetProfileLayout20(request);
                // Returns the layout's bool directly, so the caller sees false for a page that was
                // not deleted.
                var success = profileLayout.DeleteTouchPage(modeName, workspaceName, pageName);
                return success;
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                var profileLayout = this.GetProfileLayout70(request);
                var success = profileLayout.DeletePage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.LandscapeKeyAndControls, pageName);
                return success;
            }
            throw this.GetDeviceNotSupportedException(deviceType);
        }

        [WebSocketServerMethod]
        private object ModifyTouchPage(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var pageName = request.GetPageName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            if (deviceType.IsZalbevanCtFamily())
            {
                var profileLayout = this.GetProfileLayout20(request);
                // The CT branch addresses the page by mode and page name only. The workspace name
                // read above is used only by the extended branch.
                var success = profileLayout.ModifyTouchPage(modeName, pageName, displayName, description);
                if (!success)
                {
                    return null;
                }
                // On success the page is read again so the response reflects the stored display
                // name and description.
                return this.GetTouchPageModel(profileLayout, modeName, pageName);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                var profileLayout = this.GetProfileLayout70(request);
                var success = profileLayout.ModifyPage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.LandscapeKeyAndControls, pageName, displayName, description);
                if (!success)
                {
                    return null;
                }
                // After a successful modify, the page is fetched again by the same keys. A failed
                // fetch returns null instead of a stale model.
                if (!profileLayout.TryGetPage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.LandscapeKeyAndControls, pageName, out var page))
                {
                    return null;
                }
                return new TouchPageModel(page);
            }
            throw this.GetDeviceNotSupportedException(deviceType);
        }

        [WebSocketServerMethod]
        private object ModifyTouchPageControl(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();
            // Each family handler is also registered as its own WebSocketServerMethod, so clients
            // can call one directly and skip this dispatch.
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
            throw this.GetDeviceNotSupportedException(deviceType);
        }

        [WebSocketServerMethod]
        private object ModifyTouchPageControl10(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout10(request);

            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var controlIndex = request.GetControlIndex();
            var actionType = request.GetActionType();
            var action = request.GetActionName();
            // Original-family pages are keyed by workspace name. The same workspaceName is later
            // passed to GetTouchPageModel as the page to report.
            var success = profileLayout.ModifyTouchPageControl(modeName, workspaceName, controlIndex, actionType, action);
            // Telemetry is sent before success is checked, so a failed modification is still
            // reported.
            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, controlIndex, actionType.ToString(), action, workspaceName);
            if (!success)
            {
                return null;
            }
            return GetTouchPageModel(profileLayout, modeName, workspaceName);
        }

        [WebSocketServerMethod]
        private object ModifyTouchPageControl20(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var pageName = request.GetPageName();
            var controlIndex = request.GetControlIndex();
            var actionType = request.GetActionType();
            var action = request.GetActionName();
            // Read-only controls are refused with ForbiddenOperation before any telemetry is sent
            // or anything is changed.
            if (PageNavigationHelper.IsTouchPageControlReadOnly(profileLayout, modeName, pageName, controlIndex))
            {
                throw new ZalbevanException($"The touch control is read only.", ZalbevanErrorCodes.ForbiddenOperation);
            }
            // Telemetry goes out before the modification, so it is sent even when
            // ModifyTouchPageControl then returns false.
            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, controlIndex, pageName, action, null);
            if (!profileLayout.ModifyTouchPageControl(modeName, pageName, controlIndex, actionType, action))
            {
                return null;
            }
            return this.GetTouchPageModel(profileLayout, modeName, pageName);
        }

        [WebSocketServerMethod]
        private object ModifyTouchPageControl70(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout70(request);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var pageName = request.GetPageName();
            var controlIndex = request.GetControlIndex();
            var actionType = request.GetActionType();
            var actionName = request.GetActionName();
            var workspaceType = ProfileLayoutWorkspace7PageType.LandscapeKeyAndControls;
            // The page must exist and the index must lie in [0, Count). With 8 controls, indexes 0
            // through 7 pass and 8 or -1 give BadRequest. A missing page gives the same error
            // because of the short-circuit.
            if (!profileLayout.TryGetPage(modeName, workspaceName, workspaceType, pageName, out var page) || controlIndex < 0 || controlIndex >= page.Controls.Count)
            {
                throw new ZalbevanException($"Invalid control index.", ZalbevanErrorCodes.BadRequest);
            }
            // Normalizes an empty action to null, so both reach SetActionName and the Zalbevan72
            // branch as the same value.
            if (string.IsNullOrEmpty(actionName))
            {
                actionName = null;
            }

            // Only the PressRelease slot is set from the request. A failure returns null before
            // Save runs.
            if (!page.SetActionName(controlIndex, DeviceControlActionType.PressRelease, actionName))
            {
                return null;
            }

            // Only Zalbevan72 devices also get a LongPress mapping. An adjustment-as-command
            // action puts its parameter on long press. Any other action, or none, writes null, so
            // no earlier long-press mapping remains beside the new press action.
            if (profileLayout.DeviceType.IsZalbevan72())
            {
                if (!string.IsNullOrEmpty(actionName))
                {
                    // Special mapping for Adjustment As Command => Long Press
                    if (this.TryGetAdjustmentAsCommandActionName(actionName, out string longPressCommand))
                    {
                        page.SetActionName(controlIndex, DeviceControlActionType.LongPress, longPressCommand);
                    }
                    else
                    {
                        page.SetActionName(controlIndex, DeviceControlActionType.LongPress, null);
                    }
                }
                else
                {
                    page.SetActionName(controlIndex, DeviceControlActionType.LongPress, null);
                }
            }

            // Saves after both action slots are written, so the press and long-press changes are
            // saved together under the page name.
            profileLayout.Save(ProfileLayout70ItemTypes.Document, pageName);

            // The page index is computed only for the telemetry call. Unlike the other two
            // families, telemetry here is sent only after a successful change and save.
            var pageIndex = profileLayout.GetPageIndex(modeName, workspaceName, workspaceType, pageName);
            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, controlIndex, pageName, actionName, workspaceName, pageIndex);
            // The page is fetched again after saving, and the model is built from that result.
            if (!profileLayout.TryGetPage(modeName, workspaceName, workspaceType, pageName, out page))
            {
                return null;
            }
            return new TouchPageModel(page);
        }

        /// <summary>
        /// Parses the action into an ActionString. When ServiceStrings classifies it as an
        /// adjustment-as-command, the action's parameter becomes the long-press action name.
        /// Otherwise the out value is null and the result false.
        /// </summary>
        private bool TryGetAdjustmentAsCommandActionName(string action, out string longPressActionName)
        {
            var actionString = new Zalbevan.ActionString(action);
            if (ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                longPressActionName = actionString.ActionParameter;
                return true;
            }
            longPressActionName = null;
            return false;
        }
    }
}
