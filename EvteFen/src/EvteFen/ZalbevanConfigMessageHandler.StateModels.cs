/*
 * Builds a snapshot of the service's state for the configuration message handler: the
 * ServiceStateModel constructor queries the device managers, the state, profile, cloud, update,
 * localization and plugin managers, telemetry and settings singletons, and copies their results
 * into lists, dictionaries and nested model objects. Each nested model class fills its properties
 * once in its constructor from a source object and keeps no link back to it, so the snapshot does
 * not follow later changes. The parameterless constructors create empty instances whose properties
 * are then set directly.
 */
namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    #region Namespaces

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen.Devices.Zalbevan7Devices;

    #endregion

    public partial class ZalbevanConfigMessageHandler
    {
        public partial class ServiceStateModel
        {
            /// <summary>
            /// Filled by the constructor in a fixed order: EvteFen1 devices first, then EvteFen2,
            /// then non-bootloader Zalbevan7 devices.
            /// </summary>
            private List<ZalbevanDeviceInfoModel> connectedDevices = new List<ZalbevanDeviceInfoModel>();

            /// <summary>
            /// Keyed by device type; the constructor writes one entry for every type in
            /// SupportedDevices.DeviceTypes.
            /// </summary>
            private Dictionary<DeviceType, string> lastSeenApplications = new Dictionary<DeviceType, string>();

            /// <summary>
            /// Values are anonymous objects carrying DeviceType, ApplicationName and
            /// DefaultApplicationProfileName, which is why the value type is object.
            /// </summary>
            private Dictionary<DeviceType, object> lastSeenApplicationProfiles = new Dictionary<DeviceType, object>();

            private Dictionary<DeviceType, bool> followActiveApplications = new Dictionary<DeviceType, bool>();

            private Dictionary<DeviceType, string> currentApplications = new Dictionary<DeviceType, string>();

            private List<DeviceStateModel> deviceStates = new List<DeviceStateModel>();

            /// <summary>
            /// Holds, for each device type, the default profile name of the global
            /// DefaultApplicationName rather than of the last-seen application.
            /// </summary>
            private Dictionary<DeviceType, string> defaultApplicationProfileNames = new Dictionary<DeviceType, string>();

            /// <summary>
            /// Only device types with a non-empty locked application name get an entry, so a
            /// missing key means no locked application.
            /// </summary>
            private Dictionary<DeviceType, string> lockedApplications = new Dictionary<DeviceType, string>();

            private List<string> pairedBluetoothDevices = new List<string>();

            private List<ZalbevanMessageCenterItem> messageCenterItems = new List<ZalbevanMessageCenterItem>();

            public ApplicationBackupSettingsModel ApplicationBackupSettings { get => this.applicationBackupSettings; set => this.applicationBackupSettings = value; }

            public SoftwareUpdateInfo SoftwareUpdateInfo { get => this.softwareUpdateInfo; set => this.softwareUpdateInfo = value; }

            public string CurrentLanguage { get => this.currentLanguage; set => this.currentLanguage = value; }

            public string[] SupportedLanguages { get => this.supportedLanguages; set => this.supportedLanguages = value; }

            public bool TelemetryEnabled { get => this.isUpdateAvailable; set => this.isUpdateAvailable = value; }

            public bool PersonalDataConsent { get => this.isTelemetryEnabled; set => this.isTelemetryEnabled = value; }

            public List<ZalbevanMessageCenterItem> MessageCenterItems { get => this.messageCenterItems; set => this.messageCenterItems = value; }

            // Service settings
            public bool ServiceAutoStartupEnabled { get => this.isAutoUpdateEnabled; set => this.isAutoUpdateEnabled = value; }

            public bool IsProduction { get => this.isDeveloperMode; set => this.isDeveloperMode = value; }

            public string BaseMarketplaceUrl { get => this.baseMarketplaceUrl; set => this.baseMarketplaceUrl = value; }

            public bool IncludePrereleases { get => this.includePrereleases; set => this.includePrereleases = value; }

            public bool AlwaysShowEncoderPage { get => this.alwaysShowEncoderPage; set => this.alwaysShowEncoderPage = value; }

            /// <summary>
            /// The constructor sets this to the Profiles/Icons folder under the data directory.
            /// </summary>
            public string IconsDirectoryPath { get => this.iconsDirectoryPath; set => this.iconsDirectoryPath = value; }

            public string SoundsDirectoryPath { get => this.serviceBuild; set => this.serviceBuild = value; }

            public bool IsDeveloperMode { get => this.isDeveloperMode2; set => this.isDeveloperMode2 = value; }

            public bool AccessibilityPermissionGranted { get => this.accessibilityPermissionGranted; set => this.accessibilityPermissionGranted = value; }

            /// <summary>
            /// Every value is read once here, so the model reflects the service only at
            /// construction time. An unknown device state type throws NotSupportedException and
            /// aborts construction; failures while reading the cloud user are swallowed, and no
            /// other call is guarded.
            /// </summary>
            public ServiceStateModel(EvteFen evteFen)
            {
                SoftwareVersion = Helpers.GetZalbevanApplicationVersion();
                SoftwareVersionString = $"Version {SoftwareVersion} (Build {(Helpers.ZalbevanSoftwareVersion)}";

                SoftwareType = (int)Helpers.ZalbevanSoftwareType;
                SoftwareCopyright = Helpers.ZalbevanSoftwareCopyrightString;

                foreach (var device in evteFen.EvteFen1.DeviceManager.GetDevices())
                {
                    this.ConnectedDevices.Add(new ZalbevanDeviceInfoModel(device));
                }

                foreach (var device in evteFen.EvteFen2.DeviceManager.GetDevices())
                {
                    // EvteFen2 devices use the derived ZalbevanDeviceInfo2Model, while the other
                    // families use the base model.
                    this.ConnectedDevices.Add(new ZalbevanDeviceInfo2Model(device));
                }

                foreach (var device in evteFen.Zalbevan7DeviceManager.GetDevices())
                {
                    // Devices in bootloader mode are left out, so only Zalbevan7 devices reporting
                    // IsIsBootloader false appear among the connected devices.
                    if (!device.IsIsBootloader)
                    {
                        this.ConnectedDevices.Add(new ZalbevanDeviceInfoModel(device));
                    }
                }

                // The last-seen device is kept only as the text produced by its ToString.
                LastSeenDevice = ZalbevanSettings.Instance.GetLastSeenAlkuperainenDevice().ToString();

                // Indexer assignment is used, so a device type listed twice in
                // SupportedDevices.DeviceTypes overwrites its earlier entries instead of throwing.
                foreach (var deviceType in SupportedDevices.DeviceTypes)
                {
                    var lastSeenApplicationName = evteFen.StateManager.GetLastSeenApplicationName(deviceType);

                    LastSeenApplications[deviceType] = lastSeenApplicationName;
                    FollowActiveApplications[deviceType] = evteFen.StateManager.GetFollowActiveApplicationMode(deviceType);
                    CurrentApplications[deviceType] = evteFen.StateManager.GetCurrentApplicationName(deviceType);

                    // The profile name is looked up for the last-seen application of this device
                    // type, not the global default application used further down.
                    LastSeenApplicationProfiles[deviceType] = new { DeviceType = deviceType, ApplicationName = lastSeenApplicationName ,DefaultApplicationProfileName = evteFen.ProfileManager.GetDefaultApplicationProfileName(deviceType, lastSeenApplicationName) };
                }

                // ToList copies the states into a new list before the loop walks them.
                foreach (var deviceState in evteFen.StateManager.GetDeviceStates().ToList())
                {
                    // Each concrete state type is matched to its own model, with DeviceState7
                    // wrapped in DeviceState70Model; any other type ends the whole constructor
                    // with an exception.
                    if (deviceState is DeviceState10 zalbevan1DeviceState)
                    {
                        DeviceStates.Add(new DeviceState10Model(zalbevan1DeviceState));
                    }
                    else if (deviceState is DeviceState20 zalbevan2DeviceState)
                    {
                        DeviceStates.Add(new DeviceState20Model(zalbevan2DeviceState));
                    }
                    else if (deviceState is DeviceState7 zalbevan7DeviceState)
                    {
                        DeviceStates.Add(new DeviceState70Model(zalbevan7DeviceState));
                    }
                    else
                    {
                        throw new NotSupportedException($"Unexpected device state type: {deviceState.GetType().Name}.");
                    }
                }

                // Read before the next loop, which uses this one name for every device type.
                DefaultApplicationName = evteFen.ProfileManager.GetDefaultApplicationName();

                foreach (var deviceType in SupportedDevices.DeviceTypes)
                {
                    DefaultApplicationProfileNames[deviceType] = evteFen.ProfileManager.GetDefaultApplicationProfileName(deviceType, DefaultApplicationName);
                }

                foreach (var deviceType in SupportedDevices.DeviceTypes)
                {
                    var lockedApplicationName = evteFen.StateManager.GetLockedApplicationName(deviceType);
                    // A null or empty name is treated as "not locked" and skipped.
                    if (!String.IsNullOrEmpty(lockedApplicationName))
                    {
                        LockedApplications[deviceType] = lockedApplicationName;
                    }
                }

                // Bluetooth status and paired devices are asked only of the EvteFen2 device
                // manager.
                IsBluetoothEnabled = evteFen.EvteFen2.DeviceManager.IsBluetoothEnabled();
                PairedBluetoothDevices.AddRange(evteFen.EvteFen2.DeviceManager.GetPairedBluetoothDevices());

                // Any exception while reading UserInfo or building the model leaves UserInfo null,
                // the same result as having no cloud user, so callers cannot tell the two cases
                // apart.
                try
                {
                    var cloudUserInfo = evteFen.CloudManager.UserInfo;

                    UserInfo = cloudUserInfo == null ? null : new UserInfoModel(cloudUserInfo);
                }
                catch
                {
                    UserInfo = null;
                }

                OverlaySettings = new OverlaySettingsModel(evteFen);
                ApplicationBackupSettings = new ApplicationBackupSettingsModel(evteFen);

                SoftwareUpdateInfo = evteFen.SoftwareUpdateManager.GetZalbevanUpdateInfo();

                CurrentLanguage = evteFen.LocalizationManager.ZalbevanLanguage;
                // Languages starting with the "loc_label_ux" prefix are dropped; for example
                // ["en", "loc_label_ux_test"] becomes ["en"].
                SupportedLanguages = evteFen.LocalizationManager.GetSupportedLanguages().Where(a => !a.StartsWithNoCase("loc_label_ux")).ToArray();

                // Telemetry enablement and data consent come from the ScarifTelemetry singleton,
                // not from the service object.
                TelemetryEnabled = ScarifTelemetry.Instance.IsEnabled;
                PersonalDataConsent = ScarifTelemetry.Instance.PersonalDataConsent;

                MessageCenterItems.AddRange(evteFen.MessageCenter.GetItems());

                ServiceAutoStartupEnabled = evteFen.IsServiceAutoStartupEnabled();
                IsProduction = ServiceHelpers.IsProduction;
                BaseMarketplaceUrl = ServiceHelpers.GetCloudBaseUrl();
                IncludePrereleases = ServiceHelpers.IncludePrereleases;
                AlwaysShowEncoderPage = ZalbevanSettings.Instance.GetAlwaysShowEncoderPage();
                // Path.Combine joins the data directory with Profiles and Icons using the platform
                // separator; the folder is not created here.
                IconsDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), @"Profiles", "Icons");
                SoundsDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), @"Profiles", "Sounds");
                IsDeveloperMode = evteFen.PluginManager.IsDeveloperMode;

                // Reads whether the accessibility permission is granted through the
                // MacAccessibility member.
                AccessibilityPermissionGranted = evteFen.MacAccessibility.IsPermissionGranted();
            }

        }

        /// <summary>
        /// Cloud user details reduced to an Id and a DisplayName.
        /// </summary>
        public class UserInfoModel
        {
            public string Id { get; set; }

            public string DisplayName { get; set; }


            public UserInfoModel()
            {
            }

            /// <summary>
            /// Dereferences cloudUserInfo without a check; the ServiceStateModel constructor passes
            /// only non-null values.
            /// </summary>
            public UserInfoModel(CloudUserInfo cloudUserInfo)
            {
                this.Id = cloudUserInfo.Id;
                this.DisplayName = cloudUserInfo.DisplayName;
            }
        }

        /// <summary>
        /// Gathers the touch, encoder and wheel pages of one named workspace from the device's
        /// layout mode.
        /// </summary>
        private class ProfileLayoutModel
        {
            public string Name { get; set; }

            public List<PageModel> TouchPages { get; set; }

            public List<EncoderPageModel> EncoderPages { get; set; }

            public List<WheelPageModel> WheelPages { get; set; }

            public ProfileLayoutModel(ProfileLayout20 profileLayout20, string deviceTypeName, string workspaceName)
            {
                var workspace = profileLayout20.GetWorkspace(deviceTypeName, workspaceName);
                var layoutMode = profileLayout20.GetLayoutMode(deviceTypeName);

                this.Name = workspaceName;
                // Keeps only pages whose names are listed in the workspace, in the layout mode's
                // order: layout pages A, B, C with workspace names [C, A] give [A, C]. Touch pages
                // also receive the layout mode's device type.
                this.TouchPages = layoutMode.TouchPages.Where(a => workspace.TouchPageNames.Contains(a.Name)).Select(a => new PageModel(a, layoutMode.DeviceType)).ToList();
                this.EncoderPages = layoutMode.EncoderPages.Where(a => workspace.EncoderPageNames.Contains(a.Name)).Select(a => new EncoderPageModel(a)).ToList();
                this.WheelPages = layoutMode.WheelPages.Where(a => workspace.WheelPageNames.Contains(a.Name)).Select(a => new WheelPageModel(a)).ToList();
            }
        }

        /// <summary>
        /// Backup settings of the profile manager, with the schedule kept as its ToString text.
        /// </summary>
        public class ApplicationBackupSettingsModel
        {
            public string Schedule { get; set; }

            public string DirectoryPath { get; set; }


            public ApplicationBackupSettingsModel()
            {
            }

            public ApplicationBackupSettingsModel(EvteFen evteFen)
            {
                // Schedule is converted to text so the model carries no reference to the backup
                // object.
                this.Schedule = evteFen.ProfileManager.ApplicationBackup.Schedule.ToString();
                this.DirectoryPath = evteFen.ProfileManager.ApplicationBackup.DirectoryPath;
            }
        }

        /// <summary>
        /// Holds only whether the overlay is enabled, copied from evteFen.Overlay.
        /// </summary>
        public class OverlaySettingsModel
        {
            public bool IsEnabled { get; set; }


            public OverlaySettingsModel()
            {

            }

            public OverlaySettingsModel(EvteFen evteFen)
            {
                this.IsEnabled = evteFen.Overlay.IsEnabled;
            }
        }

        /// <summary>
        /// Pairs an application name with a language; it shares its name with the CurrentLanguage
        /// string property of ServiceStateModel.
        /// </summary>
        public class CurrentLanguage
        {
            public string ApplicationName { get; set; }

            public string Language { get; set; }
        }

        /// <summary>
        /// Flattened device description used in the ConnectedDevices list.
        /// </summary>
        public class ZalbevanDeviceInfoModel
        {
            public string Name { get; set; }

            public string DisplayName { get; set; }

            public string DeviceId { get; set; }

            public string SerialNumber { get; set; }

            public string FirmwareVersion { get; set; }


            public ZalbevanDeviceInfoModel()
            {

            }

            /// <summary>
            /// Name is the device type's enum text, while DisplayName comes from GetDisplayName on
            /// the same type; serial number and firmware are copied as their string forms.
            /// </summary>
            public ZalbevanDeviceInfoModel(DeviceInfo zalbevanDeviceInfo)
            {
                var deviceType = zalbevanDeviceInfo.Type;

                Name = deviceType.ToString();
                DisplayName = deviceType.GetDisplayName();
                DeviceId = zalbevanDeviceInfo.DeviceId;
                SerialNumber = zalbevanDeviceInfo.SerialNumberString;
                FirmwareVersion = zalbevanDeviceInfo.FirmwareVersionString;
            }
        }

        public partial class ZalbevanDeviceInfo2Model : ZalbevanDeviceInfoModel
        {
            private bool midiEnabled;

            private bool backlightAvailable;

            private int backlightLevel;

            private bool isPaired;

            private int revision;

            /// <summary>
            /// Adds device details beyond the base model; Bluetooth, flash drive and MIDI are each
            /// described by an Available flag plus, for Bluetooth and flash drive, an Enabled flag.
            /// </summary>
            public string McuId { get; set; }

            public bool BluetoothAvailable { get; set; }

            public bool BluetoothEnabled { get; set; }

            public bool IsBluetoothConnection { get; set; }

            public bool FlashDriveAvailable { get; set; }

            public bool FlashDriveEnabled { get; set; }

            public bool MidiAvailable { get; set; }
        }
    }
}
