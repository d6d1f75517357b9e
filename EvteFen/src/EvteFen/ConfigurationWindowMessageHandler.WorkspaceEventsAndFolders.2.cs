/*
 * Handles configuration-window requests that switch or reset workspace state, pushes device and
 * application-mode events to the client, and edits folder pages in ProfileLayout7 layouts. Folder
 * requests go through GetFolderPageRequestParameters1, or through GetFolderPageRequestParameters2
 * when the folder must already exist, to resolve and check the profile, page, control and folder.
 * They then change the folder and finish in SaveTouchPage7AndReturnModel, which saves the page,
 * builds the response and, for folder creation only, sends a "touchPageUpdated" event.
 * ChangeWorkspace reads the instance fields isApplying and clientEventName to decide whether the
 * client hears about a mirror-mode sync, and under what name.
 */
namespace EvteFen
{
    using System;

    using global::Newtonsoft.Json.Linq;

    using global::EvteFen.Devices.Zalbevan1Devices;
    using global::EvteFen.Devices.Zalbevan2Devices;
    using global::EvteFen.Devices.Zalbevan7Devices;

    public partial class ConfigurationWindowMessageHandler
        : EvteFenMessageHandler
    {
        /// <summary>
        /// Updates the configuration window to the requested profile, and syncs devices only when
        /// the device type supports mirror mode. It returns true on every path that doesn't throw,
        /// so callers can't tell whether a sync happened.
        /// </summary>
        private Object ChangeWorkspace(ZalbevanMessageRequest message)
        {
            var application = this.GetApplicationProfile(message);
            var deviceType = application.DeviceType;
            var applicationName = application.ApplicationName;
            var profileName = application.Name;

            // Runs before the mirror-mode check, so the window state changes for every device
            // type, including those that never sync.
            this.EvteFen.ConfigurationWindow.SetState(deviceType, applicationName, profileName);

            if (this.EvteFen.StateManager.Synchronizer.SupportsMirrorMode(deviceType))
            {
                // Mode, workspace and the three extra parameters are read only inside the
                // mirror-mode branch, so other device types don't need them in the message.
                var mode = message.GetModeName();
                var workspace = message.GetWorkspaceName();
                var parameter1 = message.GetRequiredParameterString(StringResources.Lookup(8241));
                var parameter2 = message.GetRequiredParameterString(StringResources.Lookup(8387));
                var parameter3 = message.GetRequiredParameterString(StringResources.Lookup(8234));

                // The devices are synchronized before the client is told, so an "zalbevan7state"
                // event always follows a completed Synchronize call.
                this.EvteFen.StateManager.Synchronizer.Synchronize(deviceType, applicationName, profileName, mode, workspace, parameter1, parameter2, parameter3);

                // When isApplying is false, the devices still sync but no "zalbevan7state" event
                // is raised.
                if (this.isApplying)
                {
                    this.SendClientEvent(
                        this.clientEventName,
                        "zalbevan7state",
                        new
                        {
                            deviceType,
                            applicationName,
                            profileName,
                            mode,
                            workspace,
                            parameter1,
                            parameter2,
                            parameter3,
                        });
                }
            }

            return true;
        }

        private Object ResetWorkspace(ZalbevanMessageRequest message)
        {
            // If the window type can't be parsed, nothing is reset and the method still returns
            // true.
            if (message.TryParseConfigurationWindowType(out var windowType))
            {
                this.EvteFen.ConfigurationWindow.ResetState(windowType);
            }

            return true;
        }

        // Event Handlers
        private void OnDeviceStateChanged(Object sender, DeviceStateChangedEventArgs e)
        {
            // Pattern matching picks the client model by the runtime type of the state. A state
            // that is none of the three matched types sends no "deviceStateChanged" event.
            switch (e.DeviceState)
            {
                case DeviceState10 deviceState10:
                    this.SendEvent("deviceStateChanged", new DeviceState10Model(deviceState10));
                    break;

                case DeviceState20 deviceState20:
                    this.SendEvent("deviceStateChanged", new DeviceState20Model(deviceState20));
                    break;

                case DeviceState7 deviceState7:
                    this.SendEvent("deviceStateChanged", new DeviceState70Model(deviceState7));
                    break;
            }
        }

        private void OnDeviceSyncRequest(Object sender, DeviceStateSyncRequestEventArgs e)
        {
            this.SendEvent("deviceSyncRequest", e);
        }

        private void OnDeviceStateAdded(Object sender, DeviceStateChangedEventArgs e)
        {
            // Only the device id is sent; the client has to fetch the full state some other way.
            this.SendEvent("deviceAdded", e.DeviceState.DeviceInfo.DeviceId);
        }

        private void OnDeviceStateRemoved(Object sender, DeviceStateRemovedEventArgs e)
        {
            // The wizard's copy of the device is removed before the event goes out, so it is
            // already gone when the client gets "deviceRemoved".
            this.RemoveWizardDevice(e.DeviceId);
            this.SendEvent("deviceRemoved", e.DeviceId);
        }

        private void OnFollowActiveApplicationModeChanged(Object sender, FollowActiveApplicationModeChangedEventArgs e)
        {
            this.SendEvent("followActiveApplicationModeChanged", e);
        }

        private Object CreateFolder(ZalbevanMessageRequest message)
        {
            // Each validation step throws ZalbevanException on failure, so by this point the device
            // supports folders, the layout is a ProfileLayout7, and the page and control exist.
            this.GetFolderPageRequestParameters1(message, out var application, out var profile7, out var page7, out var control7);
            // The display name becomes the new folder page's name, and the description is passed
            // as the control name.
            var pageName = message.GetDisplayName();
            var control7Name = message.GetDescription();

            // Creation goes ahead only when the control has no folder page yet; otherwise the
            // method throws below rather than overwrite it.
            if (!ProfileLayout7Extensions.TryGetFolderPage(application, profile7, control7, out _))
            {
                var action7 = ProfileLayout7Extensions.CreateFolderPage(application, this.EvteFen, profile7, control7, pageName, control7Name);

                // Passing both control7 and the created action makes the save step add the control
                // id and action to the response and raise "touchPageUpdated".
                return this.SaveTouchPage7AndReturnModel(application, profile7, page7, control7, action7);
            }

            throw new ZalbevanException($"Folder page already exists.");
        }

        private Object DeleteFolder(ZalbevanMessageRequest message)
        {
            this.GetFolderPageRequestParameters1(message, out var application, out var profile7, out var page7, out var control7);

            // The parent page is saved afterward without a control or action, so the response
            // carries index -1 and a null action, and no event is raised.
            ProfileLayout7Extensions.DeleteFolderPage(application, profile7, control7);

            return this.SaveTouchPage7AndReturnModel(application, profile7, page7);
        }

        private Object AddFolderControl(ZalbevanMessageRequest message)
        {
            this.GetFolderPageRequestParameters2(message, out var application, out var profile7, out var page7, out var folder7);
            // Defaults to false when the message omits the flag.
            var setDefaultWidgetAction = message.GetParameterBoolean("setDefaultWidgetAction", false);
            var widgetDisplayName = message.GetActionName();
            // A fresh, empty control is appended. The index AddControl returns is then used to
            // name that control's press action.
            var control7 = new ProfileLayoutControl7();
            var widgetIndex = folder7.AddControl(setDefaultWidgetAction, control7);
            var widgetAction = folder7.SetPressActionName(widgetIndex, widgetDisplayName, profile7.DeviceType);

            // The parent page7 is saved rather than folder7, since the folder is reached through
            // the control on that page.
            return this.SaveTouchPage7AndReturnModel(application, profile7, page7);
        }

        private Object RemoveFolderControl(ZalbevanMessageRequest message)
        {
            this.GetFolderPageRequestParameters2(message, out var application, out var profile7, out var page7, out var folder7);
            // This index points into the folder's own layout. It is separate from the control
            // index that located the folder on the parent page.
            var widgetIndex = message.GetRequiredParameterInt32(ModifyFolderControl7RequestParameters.LayoutControlIndex);

            // A false result means the index isn't in the folder's layout. The save is skipped and
            // an exception reports it.
            if (folder7.RemoveControl(widgetIndex))
            {
                return this.SaveTouchPage7AndReturnModel(application, profile7, page7);
            }

            throw new ZalbevanException("Unable to remove control from folder page because it is not in the folder's layout.");
        }

        private Object ModifyFolderControl(ZalbevanMessageRequest message)
        {
            this.GetFolderPageRequestParameters2(message, out var application, out var profile7, out var page7, out var folder7);
            var widgetIndex = message.GetRequiredParameterInt32(ModifyFolderControl7RequestParameters.LayoutControlIndex);
            var widgetDisplayName = message.GetActionName();

            // The press action is renamed and the page saved only when the index exists in the
            // folder; otherwise nothing is written.
            if (folder7.SetPressActionName(widgetIndex, widgetDisplayName, profile7.DeviceType))
            {
                return this.SaveTouchPage7AndReturnModel(application, profile7, page7);
            }

            throw new ZalbevanException("Unable to modify widget action because the widget is not in the folder's layout.");
        }

        private Object SwapFolderControls(ZalbevanMessageRequest message)
        {
            this.GetFolderPageRequestParameters2(message, out var application, out var profile7, out var page7, out var folder7);
            var indexA = message.GetRequiredParameterInt32(SwapFolders7RequestParameters.LayoutControlIndexA);
            var indexB = message.GetRequiredParameterInt32(SwapFolders7RequestParameters.LayoutControlIndexB);

            // Both indices must be in the folder's layout for the swap to happen and the page to
            // be saved.
            if (folder7.SwapControls(indexA, indexB))
            {
                return this.SaveTouchPage7AndReturnModel(application, profile7, page7);
            }

            throw new ZalbevanException($"Unable to reorder controls because one of the controls is not in the folder's layout.");
        }

        /// <summary>
        /// Resolves and validates, in order: the application profile, folder support for the
        /// device, a ProfileLayout7 layout, the page in the Main page type of the given mode and
        /// workspace, then the control at the given index. It stops at the first failure with an
        /// ZalbevanException.
        /// </summary>
        private void GetFolderPageRequestParameters1(ZalbevanMessageRequest message, out ApplicationProfile application, out ProfileLayout7 profile7, out ProfileLayoutPage7 page7, out ProfileLayoutControl7 control7)
        {
            application = this.GetApplicationProfile(message);

            // Only devices for which IsZalbevan72 is true can have folders; other device types fail
            // with NotSupported before the layout is examined.
            if (!application.DeviceType.IsZalbevan72())
            {
                throw new ZalbevanException($"The specified device '{application.DeviceType}' does not support folders.", ZalbevanErrorCodes.NotSupported);
            }

            if (!(application.Layout is ProfileLayout7 profileLayout7))
            {
                throw new ZalbevanException($"The '{application.DeviceType}' layout for application '{application.ApplicationName}', profile '{application.Name}' is not supported.");
            }

            profile7 = profileLayout7;

            var mode = message.GetModeName();
            var workspace = message.GetWorkspaceName();
            var page = message.GetPageName();

            // Only pages of the Main page type are searched, so a page of another type with the
            // same name fails here.
            if (!profile7.TryGetPage(mode, workspace, ProfileLayoutWorkspace7PageType.Main, page, out page7))
            {
                throw new ZalbevanException($"The specified page does not exist in '{application.DeviceType}' layout for application '{application.ApplicationName}', profile '{application.Name}', mode '{mode}', workspace '{workspace}', page '{page}'.");
            }

            // This index selects the control on the parent page whose folder is the target, such
            // as the folder button being created or deleted.
            var controlIndex = message.GetControlIndex();

            if (!page7.TryGetControl(controlIndex, out control7))
            {
                throw new ZalbevanException($"The specified control does not exist in '{application.DeviceType}' layout for application '{application.ApplicationName}', profile '{application.Name}', mode '{mode}', workspace '{workspace}', page '{page}', control index {controlIndex}");
            }
        }

        /// <summary>
        /// Adds the folder lookup on top of GetFolderPageRequestParameters1. The control is needed
        /// only to find its folder, so it isn't returned, and callers edit folder7 but save page7.
        /// </summary>
        private void GetFolderPageRequestParameters2(ZalbevanMessageRequest message, out ApplicationProfile application, out ProfileLayout7 profile7, out ProfileLayoutPage7 page7, out ProfileLayoutPage7 folder7)
        {
            this.GetFolderPageRequestParameters1(message, out application, out profile7, out page7, out var control7);

            // A control without a folder page fails here. Add, remove, modify and swap therefore
            // all require CreateFolder to have run for that control.
            if (!ProfileLayout7Extensions.TryGetFolderPage(application, profile7, control7, out folder7))
            {
                throw new ZalbevanException($"No folder page was found for the specified control.");
            }
        }

        /// <summary>
        /// Saves the touch items under the page's name, then builds the response from the saved
        /// state. The event is sent last, so listeners get the same object the caller returns.
        /// </summary>
        private Object SaveTouchPage7AndReturnModel(ApplicationProfile application, ProfileLayout7 profile7, ProfileLayoutPage7 page7, ProfileLayoutControl7 control7 = null, ApplicationProfileAction action7 = null)
        {
            Object modelObject = default;
            
            profile7.Save(ProfileLayout70ItemTypes.Touch, page7.Name);

            modelObject = this.CreateFolderResponseObject(application, profile7, page7, control7, action7);

            // In this class only CreateFolder passes both arguments, so deletes and control edits
            // return a model without broadcasting it.
            if (action7 is not null && control7 is not null)
            {
                this.SendFolderCreatedEvent(modelObject);
            }

            return modelObject;
        }

        private Object CreateFolderResponseObject(ApplicationProfile application, ProfileLayout7 profile7, ProfileLayoutPage7 page7, ProfileLayoutControl7 control7, ApplicationProfileAction action7)
        {
            // Anonymous response: with no control the index falls back to -1, and with no action
            // the action is null. For example, a DeleteFolder call returns index -1 and a null
            // action.
            return new 
            {
                deviceType = application.DeviceType,
                profile = new FolderLayoutModel(page7, application, profile7),
                index = control7?.ControlId ?? -1,
                action = action7 == null ? null : new ProfileActionModel(action7)
            };
        }

        private void SendFolderCreatedEvent(object modelObject)
        {
            this.SendEvent("touchPageUpdated", modelObject);
        }

        /// <summary>
        /// Resolves the supported application for the message's device type and application name. A
        /// null result from the profile manager becomes a ZalbevanException naming both.
        /// </summary>
        private SupportedApplication GetApplication(ZalbevanMessageRequest message)
        {
            {
                var deviceType = message.GetDeviceType();
                var application = message.GetApplicationName();

                var supportedApplication = this.EvteFen.ProfileManager.GetApplication(deviceType, application);

                if (supportedApplication == null)
                {
                    throw new ZalbevanException($"For device {deviceType} there's no application {application} supported");
                }

                return supportedApplication;
            }
        }

        /// <summary>
        /// Every handler here that needs a profile starts from this lookup, so an unknown device,
        /// application or profile name fails the same way before any state changes.
        /// </summary>
        private ApplicationProfile GetApplicationProfile(ZalbevanMessageRequest message)
        {
            {
                var deviceType = message.GetDeviceType();
                var application = message.GetApplicationName();
                var profileName = message.GetProfileName();

                if (!this.EvteFen.ProfileManager.TryGetApplicationProfile(deviceType, application, profileName, out var applicationProfile))
                {
                    throw new ZalbevanException($"Device '{deviceType}', application '{application}': profile '{profileName}' does not exist");
                }

                return applicationProfile;
            }
        }

        private ProfileLayout10 GetProfileLayout10(ZalbevanMessageRequest message)
        {
            var applicationProfile = this.GetApplicationProfile(message);

            // Any layout that isn't a ProfileLayout10 is rejected, even when the profile itself
            // exists.
            if (applicationProfile.Layout is not ProfileLayout10 profileLayout10)
            {
                throw new ZalbevanException($"The requested device '{applicationProfile.DeviceType}' / application '{applicationProfile.ApplicationName}' / profile '{applicationProfile.Name}' is not using an Zalbevan 1.0 layout");
            }

            return profileLayout10;
        }
    }
}
