/*
 * Manages the configuration window handler's lifecycle and several device-setting requests.
 * OnStart deletes the profile clipboard file, starts the request queue and attaches this handler's
 * methods to events from the profile, update, plugin, state, library, download, localization and
 * window components. OnStop detaches the same set, stops the queue and deletes the clipboard file
 * again. SetDeviceSettings applies one named setting to a device taken from the request, while the
 * Get, Set and Reset extended-settings methods all work on the single settings object held by
 * Zalbevan7DeviceManager. EnableChangeWorkspaceReceivedEvent stores a busy flag and the requesting
 * client id in instance fields.
 */
namespace EvteFen
{
    using System;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Runs when the handler starts. It deletes the clipboard file, starts the request queue,
        /// then attaches every event handler, and it always returns true.
        /// </summary>
        protected override Boolean OnStart()
        {
            // The clipboard file is deleted both here and at the end of OnStop, so a window
            // session neither starts nor ends with a leftover file.
            ProfileClipboardFile.Delete();

            // The request queue is started before any subscription, and OnStop stops it only after
            // all handlers are detached.
            this.requestQueue.Start();
            // Profile and user-account changes. Each subscription here has a matching removal in
            // OnStop.
            this.EvteFen.ProfileManager.ApplicationListChanged += this.OnApplicationListChanged;
            this.EvteFen.ProfileManager.ApplicationChanged += this.OnApplicationChanged;
            this.EvteFen.ProfileManager.ApplicationDefaultProfileChanged += this.OnApplicationDefaultProfileChanged;
            this.EvteFen.ProfileManager.ApplicationProfileChanged += this.OnApplicationProfileChanged;
            this.EvteFen.UserAccount.StatusChanged += this.OnUserAccountStatusChanged;

            // Software and firmware update notifications, including firmware progress and
            // completion.
            this.EvteFen.SoftwareUpdateManager.ZalbevanUpdateAvailable += this.OnZalbevanUpdateAvailable;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateAvailable += this.OnFirmwareUpdateAvailable;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateProgress += this.OnFirmwareUpdateProgress;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateCompleted += this.OnFirmwareUpdateCompleted;

            // Plugin lifecycle, preference, adjustment and action-state events, followed by the
            // events of the plugin installer.
            this.EvteFen.PluginManager.PluginActionsChanged += this.OnPluginActionsChanged;
            this.EvteFen.PluginManager.PluginStatusChanged += this.OnPluginStatusChanged;
            this.EvteFen.PluginManager.PluginPreferenceChanged += this.OnPluginPreferenceChanged;
            this.EvteFen.PluginManager.PluginAdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
            this.EvteFen.PluginManager.PluginActionStateChanged += this.OnPluginActionStateChanged;
            this.EvteFen.PluginManager.PluginLoaded += this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginUnloaded += this.OnPluginUnloaded;
            this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFileRequest += this.OnParsePluginPackageFileRequest;
            this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplaceRequest += this.OnInstallPluginFromMarketplaceRequest;
            this.EvteFen.PluginManager.PluginInstaller.InstallationStarted += this.OnPluginInstallationStarted;
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished += this.OnPluginInstallationFinished;
            this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.AplicationListChanged += this.OnPluginApplicationsToCloseListChanged;


            // Device state events from the state manager, plus the follow-active-application mode
            // switch.
            this.EvteFen.StateManager.DeviceSyncRequest += this.OnDeviceSyncRequest;
            this.EvteFen.StateManager.DeviceStateAdded += this.OnDeviceStateAdded;
            this.EvteFen.StateManager.DeviceStateRemoved += this.OnDeviceStateRemoved;
            this.EvteFen.StateManager.DeviceStateChanged += this.OnDeviceStateChanged;
            this.EvteFen.StateManager.FollowActiveApplicationModeChanged += this.OnFollowActiveApplicationModeChanged;

            this.EvteFen.MessageCenter.ItemAdded += this.OnMessageCenterItemAdded;

            // Library package list, content, update, install-request and installation events.
            this.EvteFen.LibraryPackageManager.LibraryPackageListChanged += this.OnLibraryPackageListChanged;
            this.EvteFen.LibraryPackageManager.LibraryPackageContentChanged += this.OnLibraryPackageContentChanged;
            this.EvteFen.LibraryPackageManager.LibraryPackageUpdatesAvailable += this.OnLibraryPackageUpdatesAvailable;
            this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromMarketplaceRequest += this.OnInstallLibraryPackageFromMarketplaceRequest;
            this.EvteFen.LibraryPackageManager.InstallProfileFromFileRequest += this.OnInstallProfileFromFileRequest;
            this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromFileRequest += this.OnInstallLibraryPackageFromFileRequest;
            this.EvteFen.LibraryPackageManager.InstallationStarted += this.OnLibraryPackageInstallationStarted;
            this.EvteFen.LibraryPackageManager.InstallationFinished += this.OnLibraryPackageInstallationFinished;

            // HttpDownloader is a process-wide singleton rather than a member of EvteFen.
            HttpDownloader.Instance.DownloadStarted += this.OnDownloadStarted;
            // These are attached on the shared instance, so they must be removed in OnStop like
            // all the others. Otherwise the singleton keeps this handler alive and keeps calling
            // it.
            HttpDownloader.Instance.DownloadFinished += this.OnDownloadFinished;
            HttpDownloader.Instance.ProgressChanged += this.OnDownloadProgress;

            this.EvteFen.UrlProtocolHandler.Finished += this.OnUrlProtocolHandlerFinished;

            // Events raised by the configuration window itself. SendEvent is relayed back out
            // through this handler's own SendEvent.
            this.EvteFen.ConfigurationWindow.SendEvent += this.OnConfigurationWindowSendEvent;
            this.EvteFen.ConfigurationWindow.Stopped += this.OnConfigurationWindowStopped;
            this.EvteFen.ConfigurationWindow.Activated += this.OnConfigurationWindowActivated;

            // Action editor events raised by the plugin manager, plus the developer mode switch.
            this.EvteFen.PluginManager.ActionEditorListboxItemsChanged += this.OnActionEditorListboxItemsChanged;
            this.EvteFen.PluginManager.ActionEditorControlsInvalidated += this.OnActionEditorControlsInvalidated;
            this.EvteFen.PluginManager.ActionEditorControlValueChanged += this.OnActionEditorControlValueChanged;
            this.EvteFen.PluginManager.ActionEditorControlPropertyValueChanged += this.OnActionEditorControlPropertyValueChanged;
            this.EvteFen.PluginManager.DeveloperModeChanged += this.OnDeveloperModeChanged;

            this.EvteFen.LocalizationManager.LanguageChanged += this.OnCurrentLanguageChanged;

            this.EvteFen.WebExtensionManager.WebExtensionInstallationFinished += this.OnWebExtensionInstallationFinished;

            this.EvteFen.MacAccessibility.PermissionRequired += this.OnMacAccessibilityPermissionRequired;

            // No failure path exists here, so start is reported as successful in every case.
            return true;
        }

        /// <summary>
        /// Undoes OnStart by removing each handler it attached. When a subscription is added to
        /// OnStart, add its removal here too. Otherwise the event source still holds a delegate to
        /// this handler and keeps calling it after stop. Always returns true.
        /// </summary>
        protected override Boolean OnStop()
        {
            this.EvteFen.ProfileManager.ApplicationListChanged -= this.OnApplicationListChanged;
            this.EvteFen.ProfileManager.ApplicationChanged -= this.OnApplicationChanged;
            this.EvteFen.ProfileManager.ApplicationDefaultProfileChanged -= this.OnApplicationDefaultProfileChanged;
            this.EvteFen.ProfileManager.ApplicationProfileChanged -= this.OnApplicationProfileChanged;
            this.EvteFen.UserAccount.StatusChanged -= this.OnUserAccountStatusChanged;

            this.EvteFen.SoftwareUpdateManager.ZalbevanUpdateAvailable -= this.OnZalbevanUpdateAvailable;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateAvailable -= this.OnFirmwareUpdateAvailable;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateProgress -= this.OnFirmwareUpdateProgress;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateCompleted -= this.OnFirmwareUpdateCompleted;

            this.EvteFen.PluginManager.PluginActionsChanged -= this.OnPluginActionsChanged;
            this.EvteFen.PluginManager.PluginStatusChanged -= this.OnPluginStatusChanged;
            this.EvteFen.PluginManager.PluginPreferenceChanged -= this.OnPluginPreferenceChanged;
            this.EvteFen.PluginManager.PluginAdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
            this.EvteFen.PluginManager.PluginActionStateChanged -= this.OnPluginActionStateChanged;
            this.EvteFen.PluginManager.PluginLoaded -= this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginUnloaded -= this.OnPluginUnloaded;
            this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFileRequest -= this.OnParsePluginPackageFileRequest;
            this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplaceRequest -= this.OnInstallPluginFromMarketplaceRequest;
            this.EvteFen.PluginManager.PluginInstaller.InstallationStarted -= this.OnPluginInstallationStarted;
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished -= this.OnPluginInstallationFinished;
            this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.AplicationListChanged -= this.OnPluginApplicationsToCloseListChanged;

            this.EvteFen.StateManager.DeviceSyncRequest -= this.OnDeviceSyncRequest;
            this.EvteFen.StateManager.DeviceStateAdded -= this.OnDeviceStateAdded;
            this.EvteFen.StateManager.DeviceStateRemoved -= this.OnDeviceStateRemoved;
            this.EvteFen.StateManager.DeviceStateChanged -= this.OnDeviceStateChanged;
            this.EvteFen.StateManager.FollowActiveApplicationModeChanged -= this.OnFollowActiveApplicationModeChanged;

            this.EvteFen.MessageCenter.ItemAdded -= this.OnMessageCenterItemAdded;

            this.EvteFen.LibraryPackageManager.LibraryPackageListChanged -= this.OnLibraryPackageListChanged;
            this.EvteFen.LibraryPackageManager.LibraryPackageContentChanged -= this.OnLibraryPackageContentChanged;
            this.EvteFen.LibraryPackageManager.LibraryPackageUpdatesAvailable -= this.OnLibraryPackageUpdatesAvailable;
            this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromMarketplaceRequest -= this.OnInstallLibraryPackageFromMarketplaceRequest;
            this.EvteFen.LibraryPackageManager.InstallProfileFromFileRequest -= this.OnInstallProfileFromFileRequest;
            this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromFileRequest -= this.OnInstallLibraryPackageFromFileRequest;
            this.EvteFen.LibraryPackageManager.InstallationStarted -= this.OnLibraryPackageInstallationStarted;
            this.EvteFen.LibraryPackageManager.InstallationFinished -= this.OnLibraryPackageInstallationFinished;

            HttpDownloader.Instance.DownloadStarted -= this.OnDownloadStarted;
            HttpDownloader.Instance.DownloadFinished -= this.OnDownloadFinished;
            HttpDownloader.Instance.ProgressChanged -= this.OnDownloadProgress;

            this.EvteFen.UrlProtocolHandler.Finished -= this.OnUrlProtocolHandlerFinished;

            this.EvteFen.ConfigurationWindow.SendEvent -= this.OnConfigurationWindowSendEvent;
            this.EvteFen.ConfigurationWindow.Stopped -= this.OnConfigurationWindowStopped;
            this.EvteFen.ConfigurationWindow.Activated -= this.OnConfigurationWindowActivated;

            this.EvteFen.PluginManager.ActionEditorListboxItemsChanged -= this.OnActionEditorListboxItemsChanged;
            this.EvteFen.PluginManager.ActionEditorControlsInvalidated -= this.OnActionEditorControlsInvalidated;
            this.EvteFen.PluginManager.ActionEditorControlValueChanged -= this.OnActionEditorControlValueChanged;
            this.EvteFen.PluginManager.ActionEditorControlPropertyValueChanged -= this.OnActionEditorControlPropertyValueChanged;
            this.EvteFen.PluginManager.DeveloperModeChanged -= this.OnDeveloperModeChanged;

            this.EvteFen.LocalizationManager.LanguageChanged -= this.OnCurrentLanguageChanged;

            this.EvteFen.WebExtensionManager.WebExtensionInstallationFinished -= this.OnWebExtensionInstallationFinished;

            this.EvteFen.MacAccessibility.PermissionRequired -= this.OnMacAccessibilityPermissionRequired;

            // The queue is stopped last among the teardown steps, which reverses the start order
            // where it was started first.
            this.requestQueue.Stop();

            // Clears the clipboard file again so nothing copied during this session outlives it.
            ProfileClipboardFile.Delete();

            return true;
        }

        /// <summary>
        /// Passes the window's event name and data on to SendEvent unchanged, with no filtering or
        /// transformation.
        /// </summary>
        private void OnConfigurationWindowSendEvent(object sender, ConfigurationWindowSendEventEventArgs e)
        {
            this.SendEvent(e.Name, e.Data);
        }

        #region External device functions

        /// <summary>
        /// Reads the setting name, looks up the target device with isMandatory set to true, and
        /// then switches on the name to call the matching device method. The value is read as a
        /// Boolean or an Int32 depending on the setting. It returns true on success and throws
        /// ZalbevanException for an unknown name.
        /// </summary>
        private Object SetDeviceSettings(ZalbevanMessageRequest request)
        {
            var settingName = request.GetSettingName();

            // When no device is obtained the method returns true and applies nothing. An
            // unrecognized setting name goes unnoticed in that case, because the switch is never
            // reached.
            if (!this.TryGetDevice(request, isMandatory: true, out Devices.Zalbevan2Devices.Zalbevan2Device device))
            {
                return true;
            }

            switch (settingName)
            {
                // Bluetooth, flash drive and MIDI are on/off switches, and each takes the request
                // value as a Boolean.
                case ZalbevanDeviceSettingsName.EnableBluetooth:
                    device.EnableBluetooth(request.GetSettingValueAsBoolean());
                    break;

                case ZalbevanDeviceSettingsName.EnableFlashDrive:
                    device.EnableFlashDrive(request.GetSettingValueAsBoolean());
                    break;

                case ZalbevanDeviceSettingsName.EnableMidi:
                    device.EnableMidi(request.GetSettingValueAsBoolean());
                    break;

                // The backlight level goes to the device as an Int32 with no range check in this
                // method.
                case ZalbevanDeviceSettingsName.BacklightLevel:
                    device.SetBacklightLevel(request.GetSettingValueAsInt32());
                    break;

                case ZalbevanDeviceSettingsName.VibrationStrength:
                    {
                        // The value is a waveform index, not a strength level, and it is passed
                        // unchanged to SetVibraWaveformIndex and to telemetry.
                        var index = request.GetSettingValueAsInt32();
                        device.SetVibraWaveformIndex(index);
                        // The redraw happens only on devices without advanced haptics. If the
                        // state manager has no state for this DeviceId, the redraw is skipped
                        // without error and the setting still stays applied.
                        if (!device.HasAdvancedHaptics)
                        {
                            // Trigger vibration to demostrate new setting
                            var deviceState = this.EvteFen.StateManager.GetDeviceState(device.DeviceId);
                            if (deviceState != null)
                            {
                                deviceState.RedrawDevice();
                            }
                        }
                        // Telemetry is sent for every vibration change, whether or not a redraw
                        // happened.
                        ServiceTelemetrySender.HapticsChanged(device, index);
                        break;
                    }

                default:
                    // Reached only after a device was found. Any setting applied by an earlier
                    // call is unaffected.
                    throw new ZalbevanException($"Unrecognized setting '{settingName}'");
            }

            return true;
        }

        #endregion

        #region Zalbevan7 Device settings

        /// <summary>
        /// The request content is ignored. The model is built from the single settings object held
        /// by Zalbevan7DeviceManager.
        /// </summary>
        private Object GetExtendedDeviceSettings(ZalbevanMessageRequest request)
        {
            // A new DeviceSettingsModel is built on every call, so each response reflects the
            // settings object as it is at that moment.
            return new DeviceSettingsModel(this.EvteFen.Zalbevan7DeviceManager.DeviceSettings);
        }

        /// <summary>
        /// Writes directly to the shared Zalbevan7DeviceManager settings object, which is not scoped
        /// to one device. This method does no range check on brightness or the multipliers, so any
        /// limits must come from that settings object.
        /// </summary>
        private Object SetExtendedDeviceSettings(ZalbevanMessageRequest request)
        {
            // One settings object is shared by every extended device, so a change made here
            // applies to all of them rather than to the one the client has selected.
            var settings = this.EvteFen.Zalbevan7DeviceManager.DeviceSettings;
            var settingName = request.GetSettingName();

            switch (settingName)
            {
                // Brightness and the two click multipliers are read as Int32, and the two
                // reverse-click flags are read as Boolean.
                case ZalbevanDeviceSettingsName.DisplayBrightness:
                    settings.DisplayBrightness = request.GetSettingValueAsInt32();
                    break;

                case ZalbevanDeviceSettingsName.ScrollerReverseClicks:
                    settings.ScrollerReverseClicks = request.GetSettingValueAsBoolean();
                    break;

                case ZalbevanDeviceSettingsName.WheelReverseClicks:
                    settings.WheelReverseClicks = request.GetSettingValueAsBoolean();
                    break;

                case ZalbevanDeviceSettingsName.ScrollerClicksMultiplier:
                    settings.ScrollerClicksMultiplier = request.GetSettingValueAsInt32();
                    break;

                case ZalbevanDeviceSettingsName.WheelClicksMultiplier:
                    settings.WheelClicksMultiplier = request.GetSettingValueAsInt32();
                    break;

                default:
                    // An unknown name throws before any property is assigned, so the settings
                    // object stays unchanged.
                    throw new ZalbevanException($"Unrecognized setting '{settingName}'");
            }

            return true;
        }

        /// <summary>
        /// Resets the shared settings for each DeviceType in the request array, and throws
        /// ZalbevanException when the array is null or empty. Checking and resetting happen in the
        /// same loop, so earlier resets are not undone when a later entry fails. For example, with
        /// [extended type A, non-extended type B], A is reset and then B causes a throw.
        /// </summary>
        private Object ResetExtendedDeviceSettings(ZalbevanMessageRequest request)
        {
            var deviceTypes = request.GetDataAsArray<DeviceType>();
            if (deviceTypes == null || deviceTypes.Length == 0)
            {
                throw new ZalbevanException("No Zalbevan7 devices provided to settings reset");
            }

            foreach (var deviceType in deviceTypes)
            {
                // Every entry must belong to the extended family. The first entry that fails stops
                // the loop, and later entries are never processed.
                if (!deviceType.IsZalbevanExtendedFamily())
                {
                    throw new ZalbevanException($"Device '{deviceType}' is not a Zalbevan7 device");
                }
                this.EvteFen.Zalbevan7DeviceManager.DeviceSettings.Reset(deviceType);
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Turns change-workspace event delivery on or off for one client, and always returns true.
        /// </summary>
        private Object EnableChangeWorkspaceReceivedEvent(ZalbevanMessageRequest request)
        {
            // isBusy takes the request's enable flag directly. Both fields are overwritten on
            // every call, so the latest caller's flag and client id replace any earlier ones.
            this.isBusy = request.GetEnable();
            this.clientEventTarget = request.ClientId;
            return true;
        }
    }
}
