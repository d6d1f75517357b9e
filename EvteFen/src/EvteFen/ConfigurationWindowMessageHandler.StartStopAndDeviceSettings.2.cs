/*
 * Connects the configuration window's message handler to the application's services and handles
 * device-setting requests. OnStart deletes the copy-paste temp file, attaches handler methods to
 * events from the profile, account, update, plugin, library package, state, localization,
 * accessibility, configuration window, message center and URL protocol services, and then starts
 * the request queue. OnStop detaches the same handlers, stops the queue and deletes the temp file
 * again. The request handlers change per-device settings chosen by setting name, and they read,
 * write or reset the shared settings object held by Zalbevan7DeviceManager. They also record the
 * workspace-change flag and the requesting client id.
 */
namespace EvteFen
{
    using System;
    using System.Linq;

    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen.Devices.Zalbevan7Devices;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Every handler is attached before the request queue starts, so the handlers are already
        /// in place when queued requests begin to run. This method returns true and has no failure
        /// branch of its own; an exception from any subscription propagates to the caller.
        /// </summary>
        protected override Boolean OnStart()
        {
            // Deleting the temp file first means copy-paste starts with no leftover file from
            // before this start.
            CopyPasteTempFile.Delete();

            // Subscribe to ServiceManager events
            this.EvteFen.ProfileManager.ApplicationListChanged += this.OnApplicationListChanged;
            // Each += here has a matching -= in OnStop. When you add an event, add its removal
            // there too, or the service keeps a reference to this handler and calls it after stop.
            this.EvteFen.ProfileManager.ApplicationChanged += this.OnApplicationChanged;
            this.EvteFen.ProfileManager.ApplicationProfileChanged += this.OnApplicationProfileChanged;
            this.EvteFen.ProfileManager.ApplicationDefaultProfileChanged += this.OnApplicationDefaultProfileChanged;
            this.EvteFen.UserAccount.StatusChanged += this.OnUserAccountStatusChanged;
            this.EvteFen.SoftwareUpdateManager.ZalbevanUpdateAvailable += this.OnZalbevanUpdateAvailable;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateAvailable += this.OnFirmwareUpdateAvailable;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateProgress += this.OnFirmwareUpdateProgress;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateCompleted += this.OnFirmwareUpdateCompleted;
            this.EvteFen.PluginManager.PluginActionsChanged += this.OnPluginActionsChanged;
            this.EvteFen.PluginManager.PluginStatusChanged += this.OnPluginStatusChanged;
            this.EvteFen.PluginManager.PluginLoaded += this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginUnloaded += this.OnPluginUnloaded;
            this.EvteFen.PluginManager.PluginPreferenceChanged += this.OnPluginPreferenceChanged;
            this.EvteFen.PluginManager.PluginAdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
            this.EvteFen.PluginManager.PluginActionStateChanged += this.OnPluginActionStateChanged;
            this.EvteFen.PluginManager.ActionEditorControlValueChanged += this.OnActionEditorControlValueChanged;
            this.EvteFen.PluginManager.ActionEditorControlPropertyValueChanged += this.OnActionEditorControlPropertyValueChanged;
            this.EvteFen.PluginManager.ActionEditorControlsInvalidated += this.OnActionEditorControlsInvalidated;
            this.EvteFen.PluginManager.ActionEditorListboxItemsChanged += this.OnActionEditorListboxItemsChanged;
            this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplaceRequest += this.OnInstallPluginFromMarketplaceRequest;
            this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFileRequest += this.OnParsePluginPackageFileRequest;
            this.EvteFen.PluginManager.PluginInstaller.InstallationStarted += this.OnPluginInstallationStarted;
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished += this.OnPluginInstallationFinished;
            this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.AplicationListChanged += this.OnPluginApplicationsToCloseListChanged;
            this.EvteFen.WebExtensionManager.WebExtensionInstallationFinished += this.OnWebExtensionInstallationFinished;
            this.EvteFen.LibraryPackageManager.LibraryPackageListChanged += this.OnLibraryPackageListChanged;
            this.EvteFen.LibraryPackageManager.LibraryPackageContentChanged += this.OnLibraryPackageContentChanged;
            this.EvteFen.LibraryPackageManager.BlobDownloader.DownloadStarted += this.OnDownloadStarted;
            this.EvteFen.LibraryPackageManager.BlobDownloader.ProgressChanged += this.OnDownloadProgress;
            this.EvteFen.LibraryPackageManager.BlobDownloader.DownloadFinished += this.OnDownloadFinished;
            this.EvteFen.LibraryPackageManager.InstallationStarted += this.OnLibraryPackageInstallationStarted;
            this.EvteFen.LibraryPackageManager.InstallationFinished += this.OnLibraryPackageInstallationFinished;
            this.EvteFen.LibraryPackageManager.LibraryPackageUpdatesAvailable += this.OnLibraryPackageUpdatesAvailable;
            this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromMarketplaceRequest += this.OnInstallLibraryPackageFromMarketplaceRequest;
            this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromFileRequest += this.OnInstallLibraryPackageFromFileRequest;
            this.EvteFen.LibraryPackageManager.InstallProfileFromFileRequest += this.OnInstallProfileFromFileRequest;
            this.EvteFen.StateManager.DeviceSyncRequest += this.OnDeviceSyncRequest;
            this.EvteFen.StateManager.DeviceStateChanged += this.OnDeviceStateChanged;
            this.EvteFen.StateManager.DeviceStateAdded += this.OnDeviceStateAdded;
            this.EvteFen.StateManager.DeviceStateRemoved += this.OnDeviceStateRemoved;
            this.EvteFen.StateManager.FollowActiveApplicationModeChanged += this.OnFollowActiveApplicationModeChanged;
            this.EvteFen.LocalizationManager.LanguageChanged += this.OnCurrentLanguageChanged;
            this.EvteFen.MacAccessibility.PermissionRequired += this.OnMacAccessibilityPermissionRequired;
            // These two subscriptions carry traffic from the window back to this handler. Stopped
            // reports that the window has stopped, and SendEvent is passed on by
            // OnConfigurationWindowSendEvent.
            this.EvteFen.ConfigurationWindow.Stopped += this.OnConfigurationWindowStopped;
            this.EvteFen.ConfigurationWindow.SendEvent += this.OnConfigurationWindowSendEvent;
            this.EvteFen.MessageCenter.ItemAdded += this.OnMessageCenterItemAdded;
            this.EvteFen.UrlProtocolHandler.Finished += this.OnUrlProtocolHandlerFinished;
            // Start processing requests
            this.requestQueue.Start();

            // OnStart reports success after the queue has been started.
            return true;
        }

        /// <summary>
        /// OnStop undoes OnStart in reverse order. It detaches handlers first so no new service
        /// event reaches this instance, then it stops the queue, and last it removes the temp file.
        /// </summary>
        protected override Boolean OnStop()
        {
            // Unsubscribe from ServiceManager events
            this.EvteFen.ProfileManager.ApplicationListChanged -= this.OnApplicationListChanged;
            // This list must mirror the one in OnStart entry for entry. A handler left attached
            // keeps this instance reachable from the service, and that handler will still run
            // after stop.
            this.EvteFen.ProfileManager.ApplicationChanged -= this.OnApplicationChanged;
            this.EvteFen.ProfileManager.ApplicationProfileChanged -= this.OnApplicationProfileChanged;
            this.EvteFen.ProfileManager.ApplicationDefaultProfileChanged -= this.OnApplicationDefaultProfileChanged;
            this.EvteFen.UserAccount.StatusChanged -= this.OnUserAccountStatusChanged;
            this.EvteFen.SoftwareUpdateManager.ZalbevanUpdateAvailable -= this.OnZalbevanUpdateAvailable;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateAvailable -= this.OnFirmwareUpdateAvailable;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateProgress -= this.OnFirmwareUpdateProgress;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateCompleted -= this.OnFirmwareUpdateCompleted;
            this.EvteFen.PluginManager.PluginActionsChanged -= this.OnPluginActionsChanged;
            this.EvteFen.PluginManager.PluginStatusChanged -= this.OnPluginStatusChanged;
            this.EvteFen.PluginManager.PluginLoaded -= this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginUnloaded -= this.OnPluginUnloaded;
            this.EvteFen.PluginManager.PluginPreferenceChanged -= this.OnPluginPreferenceChanged;
            this.EvteFen.PluginManager.PluginAdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
            this.EvteFen.PluginManager.PluginActionStateChanged -= this.OnPluginActionStateChanged;
            this.EvteFen.PluginManager.ActionEditorControlValueChanged -= this.OnActionEditorControlValueChanged;
            this.EvteFen.PluginManager.ActionEditorControlPropertyValueChanged -= this.OnActionEditorControlPropertyValueChanged;
            this.EvteFen.PluginManager.ActionEditorControlsInvalidated -= this.OnActionEditorControlsInvalidated;
            this.EvteFen.PluginManager.ActionEditorListboxItemsChanged -= this.OnActionEditorListboxItemsChanged;
            this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplaceRequest -= this.OnInstallPluginFromMarketplaceRequest;
            this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFileRequest -= this.OnParsePluginPackageFileRequest;
            this.EvteFen.PluginManager.PluginInstaller.InstallationStarted -= this.OnPluginInstallationStarted;
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished -= this.OnPluginInstallationFinished;
            this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.AplicationListChanged -= this.OnPluginApplicationsToCloseListChanged;
            this.EvteFen.WebExtensionManager.WebExtensionInstallationFinished -= this.OnWebExtensionInstallationFinished;
            this.EvteFen.LibraryPackageManager.LibraryPackageListChanged -= this.OnLibraryPackageListChanged;
            this.EvteFen.LibraryPackageManager.LibraryPackageContentChanged -= this.OnLibraryPackageContentChanged;
            this.EvteFen.LibraryPackageManager.BlobDownloader.DownloadStarted -= this.OnDownloadStarted;
            this.EvteFen.LibraryPackageManager.BlobDownloader.ProgressChanged -= this.OnDownloadProgress;
            this.EvteFen.LibraryPackageManager.BlobDownloader.DownloadFinished -= this.OnDownloadFinished;
            this.EvteFen.LibraryPackageManager.InstallationStarted -= this.OnLibraryPackageInstallationStarted;
            this.EvteFen.LibraryPackageManager.InstallationFinished -= this.OnLibraryPackageInstallationFinished;
            this.EvteFen.LibraryPackageManager.LibraryPackageUpdatesAvailable -= this.OnLibraryPackageUpdatesAvailable;
            this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromMarketplaceRequest -= this.OnInstallLibraryPackageFromMarketplaceRequest;
            this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromFileRequest -= this.OnInstallLibraryPackageFromFileRequest;
            this.EvteFen.LibraryPackageManager.InstallProfileFromFileRequest -= this.OnInstallProfileFromFileRequest;
            this.EvteFen.StateManager.DeviceSyncRequest -= this.OnDeviceSyncRequest;
            this.EvteFen.StateManager.DeviceStateChanged -= this.OnDeviceStateChanged;
            this.EvteFen.StateManager.DeviceStateAdded -= this.OnDeviceStateAdded;
            this.EvteFen.StateManager.DeviceStateRemoved -= this.OnDeviceStateRemoved;
            this.EvteFen.StateManager.FollowActiveApplicationModeChanged -= this.OnFollowActiveApplicationModeChanged;
            this.EvteFen.LocalizationManager.LanguageChanged -= this.OnCurrentLanguageChanged;
            this.EvteFen.MacAccessibility.PermissionRequired -= this.OnMacAccessibilityPermissionRequired;
            this.EvteFen.ConfigurationWindow.Stopped -= this.OnConfigurationWindowStopped;
            this.EvteFen.ConfigurationWindow.SendEvent -= this.OnConfigurationWindowSendEvent;
            this.EvteFen.MessageCenter.ItemAdded -= this.OnMessageCenterItemAdded;
            this.EvteFen.UrlProtocolHandler.Finished -= this.OnUrlProtocolHandlerFinished;
            // Stop processing requests
            this.requestQueue.Stop();
            // The temp file is deleted a second time after the queue has stopped, so nothing
            // written to it during this session remains once the handler is stopped.
            CopyPasteTempFile.Delete();

            return true;
        }

        /// <summary>
        /// Passes the window's event on by name and data, without change, through this handler's
        /// SendEvent.
        /// </summary>
        private void OnConfigurationWindowSendEvent(Object sender, ConfigurationWindowSendEventEventArgs e) => this.SendEvent(e.Name, e.Data);

        /// <summary>
        /// Applies one named setting to the device resolved from the request. It returns a boxed
        /// true when the setting is applied and also when no device is found. It throws for any
        /// name it does not know.
        /// </summary>
        private Object SetDeviceSettings(ZalbevanMessageRequest request)
        {
            // If no device can be resolved, the request is answered with true and nothing changes,
            // so a missing device is not reported as an error.
            if (!this.TryGetDevice(request, true, out var device))
            {
                return true;
            }

            // The setting name picks one of five cases. Each case reads the value in the type it
            // needs: Boolean for the three enable switches and Int32 for the backlight and haptic
            // levels.
            var settingName = request.GetSettingName();

            switch (settingName)
            {
                case "flashDriveEnabled":
                    device.EnableFlashDrive(request.GetSettingValueAsBoolean());
                    break;

                case "bluetoothEnabled":
                    device.EnableBluetooth(request.GetSettingValueAsBoolean());
                    break;

                case "midiEnabled":
                    device.EnableMidi(request.GetSettingValueAsBoolean());
                    break;

                case "backlightLevel":
                    device.SetBacklightLevel(request.GetSettingValueAsInt32());
                    break;

                case "hapticLevel":
                    // The incoming haptic level is applied as a waveform index, and the same
                    // number is passed to telemetry below.
                    var vibraWaveformIndex = request.GetSettingValueAsInt32();
                    device.SetVibraWaveformIndex(vibraWaveformIndex);

                    // Only devices with advanced haptics are redrawn after the change. If the
                    // state manager has no state for this device id, the redraw is skipped without
                    // error.
                    if (device.HasAdvancedHaptics)
                    {
                        var deviceState = this.EvteFen.StateManager.GetDeviceState(device.DeviceId);
                        if (deviceState != null)
                        {
                            deviceState.RedrawDevice();
                        }
                    }
                    // Telemetry is sent for every hapticLevel change, whether or not the device
                    // has advanced haptics or was redrawn.
                    ServiceTelemetrySender.HapticsChanged(device, vibraWaveformIndex);
                    break;

                default:
                    // For example, a setting named "contrast" reaches this case and throws with
                    // the message "SetDeviceSettings: Unknown device setting: 'contrast'". The
                    // device is left unchanged.
                    throw new ZalbevanException($"{nameof(this.SetDeviceSettings)}: Unknown device setting: '{settingName}'");
            }

            return true;
        }

        /// <summary>
        /// Ignores the request's content and wraps the single settings object from
        /// Zalbevan7DeviceManager in a DeviceSettingsModel, which becomes the response.
        /// </summary>
        private Object GetExtendedDeviceSettings(ZalbevanMessageRequest request) => new DeviceSettingsModel(this.EvteFen.Zalbevan7DeviceManager.DeviceSettings);

        /// <summary>
        /// Writes into the same settings object that GetExtendedDeviceSettings reads, so a later
        /// get shows the change. There is no device lookup here, and values are not range-checked:
        /// displayBrightness with 50 stores 50 exactly as sent.
        /// </summary>
        private Object SetExtendedDeviceSettings(ZalbevanMessageRequest request)
        {
            var settingName = request.GetSettingName();
            // The settings object is fetched once, and every case below writes to that same
            // instance.
            var settings = this.EvteFen.Zalbevan7DeviceManager.DeviceSettings;

            switch (settingName)
            {
                case "wheelClicksMultiplier":
                    settings.WheelClicksMultiplier = request.GetSettingValueAsInt32();
                    break;

                case "scrollerClicksMultiplier":
                    settings.ScrollerClicksMultiplier = request.GetSettingValueAsInt32();
                    break;

                case "wheelReverseClicks":
                    settings.WheelReverseClicks = request.GetSettingValueAsBoolean();
                    break;

                case "scrollerReverseClicks":
                    settings.ScrollerReverseClicks = request.GetSettingValueAsBoolean();
                    break;

                case "displayBrightness":
                    settings.DisplayBrightness = request.GetSettingValueAsInt32();
                    break;

                default:
                    // An unknown name throws before any property is assigned, so the settings stay
                    // as they were.
                    throw new ZalbevanException($"{nameof(this.SetExtendedDeviceSettings)}: Unknown device setting: '{settingName}'");
            };

            return true;
        }

        /// <summary>
        /// Resets the extended settings for each listed device type, in the order given. Checking
        /// and resetting happen inside the same loop. With three types where the second is not of
        /// the extended family, the first is reset, the second throws, and the third is never
        /// reached.
        /// </summary>
        private Object ResetExtendedDeviceSettings(ZalbevanMessageRequest request)
        {
            // Get the data - a list of device types (maybe even just one)
            var deviceTypes = request.GetDataAsArray<DeviceType>();
            
            // A null array and an empty array are both rejected, so a reset request must name at
            // least one device type.
            if (deviceTypes == null || deviceTypes.Length == 0)
            {
                throw new ZalbevanException($"{nameof(this.ResetExtendedDeviceSettings)}: No device types provided in data.");
            }

            // Loop through the device types, all must be of Zalbevan Extended family
            foreach (var deviceType in deviceTypes)
            {
                // The family check runs per element, just before that element's reset.
                if (!deviceType.IsZalbevanExtendedFamily())
                {
                    throw new ZalbevanException($"{nameof(this.ResetExtendedDeviceSettings)}: Non-extended device type provided in data: '{deviceType}'");
                }

                // Only the given device type is reset. Settings for other types in the shared
                // settings object are not touched.
                this.EvteFen.Zalbevan7DeviceManager.DeviceSettings.Reset(deviceType);
            }

            return true;
        }

        /// <summary>
        /// Stores the enable flag and the requesting client id in fields shared by this handler. A
        /// later call replaces both, and a request that disables the event still overwrites the
        /// stored client id.
        /// </summary>
        private Object EnableChangeWorkspaceReceivedEvent(ZalbevanMessageRequest request)
        {
            // The result of GetEnable is kept in isApplying, and the client id from the same
            // request is kept in clientEventName.
            this.isApplying = request.GetEnable();
            this.clientEventName = request.ClientId;
            return true;
        }
    }
}
