/*
 * Handles configuration-window requests that create, delete and edit touch pages and the controls
 * on them. Each handler reads mode, workspace, page and control values from the request and passes
 * them to the layout object of the request's application profile. The device type picks the path:
 * the Ct family works on a ProfileLayout20, the extended family on a ProfileLayout7, and control
 * edits also send the original family to a ProfileLayout10. The helpers near the top resolve a
 * layout, plugin, device or device state from a request and turn a missing or mismatched item into
 * a ZalbevanException, so a handler stops before it changes any layout. Several handlers return a
 * touch page model that is rebuilt from the updated layout, or null when the layout call reports
 * failure.
 */
namespace EvteFen;

    using System;

    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen.Devices.Zalbevan7Devices;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Never returns null. A profile whose layout is not ProfileLayout20 throws an
        /// ZalbevanException that names the device type, application and profile.
        /// </summary>
        private ProfileLayout20 GetProfileLayout20(ZalbevanMessageRequest request)
        {
            ApplicationProfile applicationProfile;
            
            applicationProfile = this.GetApplicationProfile(request);

            var foo = applicationProfile.Layout as ProfileLayout20;

            if (foo == null)
            {
                throw new ZalbevanException($"{applicationProfile.DeviceType} profile {applicationProfile.ApplicationName}/{applicationProfile.Name} does not support this feature.");
            }
            return foo;
        }

        /// <summary>
        /// Works like GetProfileLayout20 but expects a ProfileLayout7. The `as` cast gives null for
        /// any other layout type, and that case throws the same "does not support this feature"
        /// exception naming the device type, application and profile.
        /// </summary>
        private ProfileLayout7 GetProfileLayout70(ZalbevanMessageRequest request)
        {
            ApplicationProfile applicationProfile;
            
            applicationProfile = this.GetApplicationProfile(request);

            var foo = applicationProfile.Layout as ProfileLayout7;

            if (foo == null)
            {
                throw new ZalbevanException($"{applicationProfile.DeviceType} profile {applicationProfile.ApplicationName}/{applicationProfile.Name} does not support this feature.");
            }
            return foo;
        }

        /// <summary>
        /// Looks the name up through the plugin manager. An unknown name throws, with the requested
        /// name in the message, so callers never get a null plugin.
        /// </summary>
        private Plugin GetPlugin(string name)
        {
            if (!this.EvteFen.PluginManager.TryGetPlugin(name, out var plugin))
            {
                throw new ZalbevanException("No such plugin: " + name + ".");
            }

            return plugin;
        }

        /// <summary>
        /// Reads the plugin name from the request and resolves it through the name overload, so a
        /// missing plugin throws the same "No such plugin" error.
        /// </summary>
        private Plugin GetPlugin(ZalbevanMessageRequest request)
        {
            var pluginName = ZalbevanMessageRequestExtensions.GetPluginName(request);

            return this.GetPlugin(pluginName);
        }

        /// <summary>
        /// Looks the request's device id up in the EvteFen2 device manager and treats a null result
        /// as not found. When throwOnNotFound is true a missing device throws, so a false return
        /// only reaches callers that pass false. The out parameter holds the manager's result in
        /// both cases.
        /// </summary>
        private Boolean TryGetDevice(ZalbevanMessageRequest request, Boolean throwOnNotFound, out Zalbevan2Device device)
        {
            var deviceId = ZalbevanMessageRequestExtensions.GetDeviceId(request);
            
            device = this.EvteFen.EvteFen2.DeviceManager.GetDevice(deviceId);

            if (throwOnNotFound && device == null)
            {
                throw new ZalbevanException($"No such device: {deviceId}.");
            }

            return device != null;
        }

        private Zalbevan2Device GetDevice(ZalbevanMessageRequest request)
        {
            // Passes true for throwOnNotFound, so a missing device ends in the "No such device"
            // exception from TryGetDevice.
            return this.TryGetDevice(request, true, out var device) ? device : null;
        }

        /// <summary>
        /// Resolves the device through the Zalbevan7 device manager instead of the EvteFen2 one.
        /// The out value on failure is whatever that manager's TryGetDevice71 leaves in it. The
        /// method throws only when throwOnNotFound is set, and otherwise returns false.
        /// </summary>
        private Boolean TryGetDevice71(ZalbevanMessageRequest request, Boolean throwOnNotFound, out Zalbevan71Device device)
        {
            var deviceId = ZalbevanMessageRequestExtensions.GetDeviceId(request);

            if (!this.EvteFen.Zalbevan7DeviceManager.TryGetDevice71(deviceId, out device))
            {
                if (throwOnNotFound)
                {
                    throw new ZalbevanException($"No such device: {deviceId}.");
                }

                return false;
            }

            return true;
        }

        private DeviceState GetDeviceState(ZalbevanMessageRequest request)
        {
            var deviceId = ZalbevanMessageRequestExtensions.GetDeviceId(request);
            var state = this.EvteFen.StateManager.GetDeviceState(deviceId);
            // A null state from the state manager becomes an exception that names the device id,
            // so callers can use the result without a null check.
            return state ?? throw new ZalbevanException("Unable to get device state for device: " + deviceId + ".");
        }

        /// <summary>
        /// Valid only for profiles with a ProfileLayout20. Any other layout throws before the
        /// index, action type or action name is read. The return value is whatever the layout's
        /// ModifyRoundPageControl returns, passed on unchanged.
        /// </summary>
        private Object ModifyRoundPageControl(ZalbevanMessageRequest request)
        {
            ProfileLayout20 profileLayout20 = this.GetProfileLayout20(request);
            Int32 index = ZalbevanMessageRequestExtensions.GetControlIndex(request);
            DeviceControlActionType actionType = ZalbevanMessageRequestExtensions.GetActionType(request);
            String actionName = ZalbevanMessageRequestExtensions.GetActionName(request);

            return profileLayout20.ModifyRoundPageControl(index, actionType, actionName);
        }

        /// <summary>
        /// Mirrors ModifyRoundPageControl but targets the square page control of the same
        /// ProfileLayout20, with the same request fields and the same exception for other layouts.
        /// </summary>
        private Object ModifySquarePageControl(ZalbevanMessageRequest request)
        {
            ProfileLayout20 profileLayout20 = this.GetProfileLayout20(request);
            Int32 index = ZalbevanMessageRequestExtensions.GetControlIndex(request);
            DeviceControlActionType actionType = ZalbevanMessageRequestExtensions.GetActionType(request);
            String actionName = ZalbevanMessageRequestExtensions.GetActionName(request);

            return profileLayout20.ModifySquarePageControl(index, actionType, actionName);
        }

        private Object CreateTouchPage(ZalbevanMessageRequest request)
        {
            String text1, text2, text3;
            ProfileLayout20 profileLayout20;
            String text4;
            ProfileLayoutPage7 profileLayoutPage71;
            
            var deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            
            text1 = ZalbevanMessageRequestExtensions.GetModeName(request);

            text2 = ZalbevanMessageRequestExtensions.GetWorkspaceName(request);

            text3 = ZalbevanMessageRequestExtensions.GetDisplayName(request);

            // The Ct-family check comes first. On that path the layout creates the page and
            // returns its name, and the response model is built from the mode name and that
            // returned name rather than from the display name.
            if (deviceType.IsZalbevanCtFamily())
            {
                profileLayout20 = this.GetProfileLayout20(request);
                
                text4 = profileLayout20.CreateTouchPage(text1, text2, text3);
                
                return this.GetTouchPageModel(profileLayout20, text1, text4);
            }

            // A device type that is in neither the Ct nor the extended family is rejected here,
            // before any layout is looked up.
            if (!deviceType.IsZalbevanExtendedFamily())
            {
                throw GetDeviceNotSupportedException(deviceType);
            }

            // On extended devices the page is created as a Touch page in the named mode and
            // workspace of the ProfileLayout7, with the display name passed last.
            profileLayoutPage71 = this
                .GetProfileLayout70(request)
                .CreatePage(text1, text2, ProfileLayoutWorkspace7PageType.Touch, text3);

            // A null page from CreatePage means creation failed, and the handler returns null. A
            // created page is wrapped with a null layout argument.
            return profileLayoutPage71 != null ? new TouchPageModel(profileLayoutPage71, null) : null;
        }

        /// <summary>
        /// Creates a plugin-backed touch page on a ProfileLayout20 only. No device-type check is
        /// made, so a profile with any other layout fails in GetProfileLayout20.
        /// </summary>
        private Object CreateDynamicTouchPage(ZalbevanMessageRequest request)
        {
            var text1 = ZalbevanMessageRequestExtensions.GetModeName(request);

            var text2 = ZalbevanMessageRequestExtensions.GetWorkspaceName(request);

            var text3 = ZalbevanMessageRequestExtensions.GetDisplayName(request);

            var text4 = ZalbevanMessageRequestExtensions.GetDynamicPageName(request);

            var text5 = ZalbevanMessageRequestExtensions.GetDynamicPagePluginName(request);

            // The page button is hidden when the plugin manager finds no dynamic button page for
            // this plugin and page name, or when the one it finds has HidePageButton set. For
            // example, an unknown plugin name gives true, and a found page with HidePageButton
            // false gives false.
            var hidePageButton = !this.EvteFen.PluginManager.TryGetDynamicButtonPage(text5, text4, out var button) || button.HidePageButton;

            var profileLayout20 = this.GetProfileLayout20(request);

            var text6 = profileLayout20.CreateTouchPage(text1, text2, text3, text4, text5, hidePageButton);

            // The layout returns the new page's name. A null or empty name means nothing was
            // created, so the handler returns null instead of looking the page up.
            return !text6.IsNullOrEmpty() ? profileLayout20.GetTouchPage(text1, text6) : null;
        }

        /// <summary>
        /// Deletes a touch page chosen by mode, workspace and page name. The layout's return value
        /// is passed through unchanged on both the Ct and the extended path.
        /// </summary>
        private Object DeleteTouchPage(ZalbevanMessageRequest request)
        {
            var deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);

            var text1 = ZalbevanMessageRequestExtensions.GetModeName(request);

            var text2 = ZalbevanMessageRequestExtensions.GetWorkspaceName(request);

            var text3 = ZalbevanMessageRequestExtensions.GetPageName(request);
            
            if (deviceType.IsZalbevanCtFamily())
            {
                var profileLayout20 = this.GetProfileLayout20(request);

                return profileLayout20.DeleteTouchPage(text1, text2, text3);
            }

            if (!deviceType.IsZalbevanExtendedFamily())
            {
                throw GetDeviceNotSupportedException(deviceType);
            }

            ProfileLayout7 profileLayout70 = this.GetProfileLayout70(request);

            return profileLayout70.DeletePage(text1, text2, ProfileLayoutWorkspace7PageType.Touch, text3);
        }

        /// <summary>
        /// The workspace name is used only on the extended path; the Ct-family layout finds the
        /// page by mode and page name alone. Both paths apply the display name and description.
        /// </summary>
        private Object ModifyTouchPage(ZalbevanMessageRequest request)
        {
            var deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            
            var text1 = ZalbevanMessageRequestExtensions.GetModeName(request);

            var text5 = ZalbevanMessageRequestExtensions.GetWorkspaceName(request);

            var text2 = ZalbevanMessageRequestExtensions.GetPageName(request);

            var text3 = ZalbevanMessageRequestExtensions.GetDisplayName(request);

            var text4 = ZalbevanMessageRequestExtensions.GetDescription(request);

            if (deviceType.IsZalbevanCtFamily())
            {
                var profileLayout20 = this.GetProfileLayout20(request);

                // The model is rebuilt only when the layout reports a change; otherwise the
                // handler returns null.
                return profileLayout20.ModifyTouchPage(text1, text2, text3, text4) ? this.GetTouchPageModel(profileLayout20, text1, text2) : null;
            }

            if (!deviceType.IsZalbevanExtendedFamily())
            {
                throw GetDeviceNotSupportedException(deviceType);
            }

            var profileLayout70 = this.GetProfileLayout70(request);
            
            // Returns null when the page cannot be modified, before the page is looked up again.
            if (!profileLayout70.ModifyPage(text1, text5, ProfileLayoutWorkspace7PageType.Touch, text2, text3, text4))
            {
                return null;
            }

            // The page is read back after the change, so the returned model reflects the new
            // display name and description. If the read-back fails, the handler returns null.
            if (!profileLayout70.TryGetPage(text1, text5, ProfileLayoutWorkspace7PageType.Touch, text2, out var profileLayoutPage71))
            {
                return null;
            }
            return new TouchPageModel(profileLayoutPage71, profileLayout70);
        }

        /// <summary>
        /// Sends the request to one handler per device family, checked in this order: original, Ct,
        /// extended. Any other device type throws.
        /// </summary>
        private Object ModifyTouchPageControl(ZalbevanMessageRequest request)
        {
            var deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            
            if (deviceType.IsZalbevanOriginalFamily())
            {
                return this.ModifyTouchPageControl10(request);
            }

            if (deviceType.IsZalbevanCtFamily())
            {
                return this.ModifyTouchPageControl20(request);
            }

            if (deviceType.IsZalbevanExtendedFamily())
            {
                return this.ModifyTouchPageControl70(request);
            }

            throw GetDeviceNotSupportedException(deviceType);
        }

        /// <summary>
        /// Uses the workspace name as the key for the touch page model. The button-map telemetry is
        /// sent before `modified` is checked, so it goes out even when the layout reports no
        /// change.
        /// </summary>
        private Object ModifyTouchPageControl10(ZalbevanMessageRequest request)
        {
            ProfileLayout10 profileLayout10 = this.GetProfileLayout10(request);
            var text1 = ZalbevanMessageRequestExtensions.GetModeName(request);
            var text2 = ZalbevanMessageRequestExtensions.GetWorkspaceName(request);
            var index = ZalbevanMessageRequestExtensions.GetControlIndex(request);
            var actionType = ZalbevanMessageRequestExtensions.GetActionType(request);
            var actionName = ZalbevanMessageRequestExtensions.GetActionName(request);

            var modified = profileLayout10.ModifyTouchPageControl(text1, text2, index, actionType, actionName);

            ServiceTelemetrySender.ButtonMap(profileLayout10.DeviceType, index, actionType.ToString(), actionName, text2);

            if (!modified)
            {
                return null;
            }

            return this.GetTouchPageModel(profileLayout10, text1, text2);
        }

        private Object ModifyTouchPageControl20(ZalbevanMessageRequest request)
        {
            ProfileLayout20 profileLayout20 = this.GetProfileLayout20(request);
            var text1 = ZalbevanMessageRequestExtensions.GetModeName(request);
            var text2 = ZalbevanMessageRequestExtensions.GetPageName(request);
            var index = ZalbevanMessageRequestExtensions.GetControlIndex(request);
            var actionType = ZalbevanMessageRequestExtensions.GetActionType(request);
            var actionName = ZalbevanMessageRequestExtensions.GetActionName(request);
            
            // The read-only check comes before telemetry and before any change, so a read-only
            // control leaves the layout untouched and the error carries
            // ZalbevanErrorCodes.ReadOnly.
            if (PageNavigationHelper.IsTouchPageControlReadOnly(profileLayout20, text1, text2, index))
            {
                throw new ZalbevanException("The control is read only.", ZalbevanErrorCodes.ReadOnly, null);
            }

            // Sent after the read-only check but before the change is applied, so telemetry
            // records the mapping whether or not the layout accepts it.
            ServiceTelemetrySender.ButtonMap(profileLayout20.DeviceType, index, text2, actionName);
            
            return profileLayout20.ModifyTouchPageControl(text1, text2, index, actionType, actionName) ? this.GetTouchPageModel(profileLayout20, text1, text2) : null;
        }

        /// <summary>
        /// Returns both the profile and its ProfileLayout7, because the control handler needs the
        /// profile to build adjustment actions and folder pages. Any other layout type throws the
        /// same exception as GetProfileLayout70.
        /// </summary>
        private void GetProfileAndLayout70(ZalbevanMessageRequest request, out ApplicationProfile foo, out ProfileLayout7 bar)
        {
            ApplicationProfile applicationProfile;
            
            applicationProfile = this.GetApplicationProfile(request);

            var foobar = applicationProfile.Layout as ProfileLayout7;

            if (foobar == null)
            {
                throw new ZalbevanException($"{applicationProfile.DeviceType} profile {applicationProfile.ApplicationName}/{applicationProfile.Name} does not support this feature.");
            }
            foo = applicationProfile;
            bar = foobar;
        }
        
        /// <summary>
        /// Extends GetProfileAndLayout70 by also resolving the request's mode inside the layout. An
        /// unknown mode throws with the device type, application, profile and the quoted mode name.
        /// </summary>
        private void GetProfileAndLayoutMode70(ZalbevanMessageRequest request, out ApplicationProfile profile, out ProfileLayoutMode7 mode7)
        {
            GetProfileAndLayout70(request, out profile, out var layout);

            var modeName = ZalbevanMessageRequestExtensions.GetModeName(request);
                
            if (!layout.TryGetLayoutMode(modeName, out mode7))
            {
                throw new ZalbevanException($"Unable to locate mode in profile {profile.DeviceType}/{profile.ApplicationName}/{profile.Name}: '{modeName}'.");
            }
        }

        /// <summary>
        /// Sets the press action of one control on an extended-family touch page. The action name
        /// may be rewritten first, or a folder page may be created as a side effect. After a
        /// successful set, the page is saved, telemetry is sent, and a model of the page as read
        /// back is returned.
        /// </summary>
        private Object ModifyTouchPageControl70(ZalbevanMessageRequest request)
        {
            string actionName;
            Int32 controlIndex;
            ApplicationProfile applicationProfile;
            ProfileLayout7 profilelayout;
            ProfileLayoutPage7 page7;
            
            GetProfileAndLayout70(request, out applicationProfile, out profilelayout);

            var text1 = ZalbevanMessageRequestExtensions.GetModeName(request);
            var text2 = ZalbevanMessageRequestExtensions.GetWorkspaceName(request);
            var text3 = ZalbevanMessageRequestExtensions.GetPageName(request);
            controlIndex = ZalbevanMessageRequestExtensions.GetControlIndex(request);
            ZalbevanMessageRequestExtensions.GetActionType(request);
            actionName = ZalbevanMessageRequestExtensions.GetActionName(request);
            // A missing page and an out-of-range index both throw the same "Unable to locate
            // control" message.
            if (!profilelayout.TryGetPage(text1, text2, ProfileLayoutWorkspace7PageType.Touch, text3, out page7))
            {
                throw new ZalbevanException("Unable to locate control.");
            }
            // Valid indexes run from 0 to Controls.Count - 1. For a page with 8 controls, index 7
            // is accepted, while 8 or -1 throws.
            if (controlIndex < 0 || controlIndex >= page7.Controls.Count)
            {
                throw new ZalbevanException("Unable to locate control.");
            }

            // If the action name wraps an adjustment as a command and that adjustment belongs to a
            // virtual plugin, the name is replaced by a command name built from a profile action.
            // That profile action is created for this profile and control index.
            if (ServiceStrings.TryGetAdjustmentAsCommandActionName(new ActionString(actionName), out var name1))
            {
                var adjustmentName = new ActionString(name1);

                if (VirtualPluginExtensions.IsVirtualPluginAdjustment(adjustmentName))
                {
                    actionName = ServiceHelpers.CreateAdjustmentAsCommandActionName(this.CreateProfileActionFromAdjustment(applicationProfile, adjustmentName, controlIndex));
                }
            }
            else if (profilelayout.DeviceType.IsZalbevan72()
                && page7.TryGetControl(controlIndex, out var control)
                && ProfileLayout7Extensions.TryGetOpenFolderProfileAction(applicationProfile, actionName, out var name2)
                && !ProfileLayout7Extensions.HasFolderPage(profilelayout, ProfileLayout7Extensions.GetFolderName(name2)))
            {
                // The folder page is created only on Zalbevan72 devices, when the action opens a
                // folder profile action whose folder page does not exist yet. The page is created
                // before the response object is built, and the event is sent after that.
                ProfileLayout7Extensions.CreateFolderPage(applicationProfile, profilelayout, control, name2);
                Object folderResponseObject = this.CreateFolderResponseObject(applicationProfile, profilelayout, page7, control, name2);
                this.SendFolderCreatedEvent(folderResponseObject);
            }
            // The action is set with the layout's device type. When this fails the handler returns
            // null, and the layout is neither saved nor reported to telemetry.
            if (!page7.SetPressActionName(controlIndex, actionName, profilelayout.DeviceType))
            {
                return null;
            }
            
            // Only the Pages item for this page name is saved, and only after the press action has
            // been set.
            profilelayout.Save(ProfileLayout70ItemTypes.Pages, text3);
            
            // This overload also passes the workspace and the page's index within the mode and
            // workspace, looked up after the save.
            ServiceTelemetrySender.ButtonMap(profilelayout.DeviceType, controlIndex, text3, actionName, text2, profilelayout.GetPageIndex(text1, text2, ProfileLayoutWorkspace7PageType.Touch, text3));
            
            // The page is fetched again rather than reusing page7, and a failed lookup returns
            // null.
            return profilelayout.TryGetPage(text1, text2, ProfileLayoutWorkspace7PageType.Touch, text3, out var page100) ? new TouchPageModel(page100, profilelayout) : null;
        }
    }
