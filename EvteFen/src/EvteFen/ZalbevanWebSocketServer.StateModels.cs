/*
 * Builds the snapshot of service state and configuration that is sent to the web app client. The
 * ServiceStateModel constructor reads each manager and settings source in turn (device managers,
 * state manager, profile manager, cloud, localization, telemetry, settings) and copies the values
 * into its collections and properties. The smaller nested models do the same for one source each:
 * user info, backup and overlay settings, device info and device state. CreatedWorkspaceModel is
 * separate and selects, from a profile layout, only the pages that a named workspace uses.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;

    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen.Devices.Zalbevan3Devices;
    using EvteFen.Devices.Zalbevan7Devices;

    using WebSocketSharp;
    using WebSocketSharp.Server;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ZalbevanWebSocketServer
    {
        #region State and configuration model used by the web app client
        public partial class ServiceStateModel
        {
            /// <summary>
            /// The collections are created when declared, so they exist and are empty before the
            /// constructor starts adding to them.
            /// </summary>
            private List<ZalbevanDeviceInfoModel> connectedDeviceList = new List<ZalbevanDeviceInfoModel>();
            private Dictionary<DeviceType, String> lastSeenApplicationMap = new Dictionary<DeviceType, String>();
            /// <summary>
            /// Values are typed Object because the constructor stores anonymous objects here, each
            /// holding a device type, an application name and that application's default profile
            /// name.
            /// </summary>
            private Dictionary<DeviceType, Object> lastSeenApplicationProfiles = new Dictionary<DeviceType, Object>();
            private Dictionary<DeviceType, Boolean> followActiveApplications = new Dictionary<DeviceType, Boolean>();
            private Dictionary<DeviceType, String> currentApplicationMap = new Dictionary<DeviceType, String>();
            private List<DeviceStateModel> deviceStateList = new List<DeviceStateModel>();
            private Dictionary<DeviceType, String> defaultApplicationProfileNames = new Dictionary<DeviceType, String>();
            private Dictionary<DeviceType, String> lockedApplicationMap = new Dictionary<DeviceType, String>();
            private List<String> bluetoothDeviceList = new List<String>();
            /// <summary>
            /// Filled once in the constructor from the message center's current items.
            /// </summary>
            private List<ZalbevanMessageCenterItem> messageCenterItems = new List<ZalbevanMessageCenterItem>();
            private String soundsDirectoryPath;

            public Boolean AlwaysShowEncoderPage
            {
                get
                {
                    return this.alwaysShowEncoderPage;
                }

                set
                {
                    this.alwaysShowEncoderPage = value;
                }
            }

            public String IconsDirectoryPath
            {
                get
                {
                    return this.iconsDirectoryPath;
                }

                set
                {
                    this.iconsDirectoryPath = value;
                }
            }

            public String SoundsDirectoryPath
            {
                get
                {
                    return this.soundsDirectoryPath;
                }

                set
                {
                    this.soundsDirectoryPath = value;
                }
            }

            public Boolean IsDeveloperMode
            {
                get
                {
                    return this.isDeveloperMode;
                }

                set
                {
                    this.isDeveloperMode = value;
                }
            }

            public Boolean AccessibilityPermissionGranted
            {
                get
                {
                    return this.accessibilityPermissionGranted;
                }

                set
                {
                    this.accessibilityPermissionGranted = value;
                }
            }

            /// <summary>
            /// Reads every source once, when the model is built. A failure while reading user info
            /// is absorbed, but a device state of an unknown subtype throws and aborts
            /// construction.
            /// </summary>
            public ServiceStateModel(EvteFen evteFen)
            {
                this.WebSocketPort = evteFen.WebSocketServer.Port;
                this.SoftwareVersion = Helpers.GetZalbevanApplicationVersion();
                // The enum is cast to Int32, so the client receives its numeric value rather than
                // its name.
                this.SoftwareType = (Int32)Helpers.ZalbevanSoftwareType;
                // The result has the form "<application version> (v<software version>)", which
                // combines both version values into one display string.
                this.SoftwareVersionString = $"{this.SoftwareVersion} (v{Helpers.ZalbevanSoftwareVersion})";
                this.SoftwareCopyright = Helpers.ZalbevanSoftwareCopyrightString;

                // Connected consoles from the four device managers are appended in a fixed order:
                // family 1, then family 2, then family 7, then the Block family (3). The client
                // receives them in that order.
                var connectedZalbevan1Devices = evteFen.EvteFen1.DeviceManager.GetDevices();
                // Family-1 devices are wrapped in the base info model.
                for (var i = 0; i < connectedZalbevan1Devices.Length; i++)
                {
                    var device = connectedZalbevan1Devices[i];
                    this.ConnectedDevices.Add(new ZalbevanDeviceInfoModel(device));
                }

                var connectedZalbevan2Devices = evteFen.EvteFen2.DeviceManager.GetDevices();
                for (var i = 0; i < connectedZalbevan2Devices.Length; i++)
                {
                    var device = connectedZalbevan2Devices[i];
                    // Family-2 devices use the derived model, which adds Bluetooth, flash drive,
                    // MIDI, backlight and vibration fields.
                    this.ConnectedDevices.Add(new ZalbevanDeviceInfo2Model(device));
                }

                var connectedZalbevan7Devices = evteFen.Zalbevan7DeviceManager.GetDevices();
                for (var i = 0; i < connectedZalbevan7Devices.Length; i++)
                {
                    var device = connectedZalbevan7Devices[i];
                    // A family-7 device that reports IsIsBootloader is skipped, so it never
                    // appears in ConnectedDevices.
                    if (device.IsIsBootloader)
                    {
                        continue;
                    }
                    this.ConnectedDevices.Add(new ZalbevanDeviceInfoModel(device));
                }

                // Block-family devices are projected with LINQ and appended after all the others.
                this.ConnectedDevices.AddRange(evteFen.Zalbevan3DeviceManager.GetDevices().Select(device => new ZalbevanDeviceInfoModel(device)));

                var lastSeenDevice = ZalbevanSettings.Instance.GetLastSeenDevice(evteFen);
                // Stored as the string form of the settings value, not as the object itself.
                this.LastSeenDevice = lastSeenDevice.ToString();

                // Every supported device type gets an entry in all four maps, even when the state
                // manager returns null or an empty name for it.
                foreach (var deviceType in SupportedDevices.DeviceTypes)
                {
                    var lastSeenApplicationName = evteFen.StateManager.GetLastSeenApplicationName(deviceType);
                    this.LastSeenApplications[deviceType] = lastSeenApplicationName;
                    this.FollowActiveApplications[deviceType] = evteFen.StateManager.GetFollowActiveApplicationMode(deviceType);
                    this.CurrentApplications[deviceType] = evteFen.StateManager.GetCurrentApplicationName(deviceType);

                    // The default profile is looked up for the last-seen application of this
                    // device type, so it matches the name stored in LastSeenApplications.
                    this.LastSeenApplicationProfiles[deviceType] = new
                                                                   {
                                                                       DeviceType = deviceType,
                                                                       ApplicationName = lastSeenApplicationName,
                                                                       ApplicationProfile = evteFen.ProfileManager.GetDefaultApplicationProfileName(deviceType, lastSeenApplicationName),
                                                                   };
                }

                // ToList copies the states first, so the loop runs over a fixed snapshot of what
                // GetDeviceStates returned.
                foreach (var deviceState in evteFen.StateManager.GetDeviceStates().ToList())
                {
                    // Type patterns choose the model. Each known state subtype maps to exactly one
                    // model class, and the match is on the runtime type.
                    switch (deviceState)
                    {
                        case DeviceState10 state10:
                            this.DeviceStates.Add(new DeviceState10Model(state10));
                            break;

                        case DeviceState20 state20:
                            this.DeviceStates.Add(new DeviceState20Model(state20));
                            break;

                        case DeviceState7 state7:
                            DeviceStates.Add(new DeviceState70Model(state7));
                            break;

                        // The Block family's state has nothing beyond the common model.
                        case DeviceState30 state30:
                            this.DeviceStates.Add(new DeviceStateModel(state30));
                            break;

                        // An unrecognised state type throws, so the whole constructor fails. A new
                        // state subtype needs its own case here.
                        default:
                            {
                                throw new NotSupportedException($"Device state of type {deviceState.GetType().Name} not supported");
                            }
                    }
                }

                this.DefaultApplicationName = evteFen.ProfileManager.GetDefaultApplicationName();

                foreach (var deviceType in SupportedDevices.DeviceTypes)
                {
                    // Unlike the loop above, this resolves the profile for the global default
                    // application rather than the last-seen one, once per device type.
                    this.DefaultApplicationProfileNames[deviceType] = evteFen.ProfileManager.GetDefaultApplicationProfileName(deviceType, this.DefaultApplicationName);
                }

                foreach (var deviceType in SupportedDevices.DeviceTypes)
                {
                    var lockedApplicationName = evteFen.StateManager.GetLockedApplicationName(deviceType);
                    // Only device types with a non-empty locked name get an entry. An absent key
                    // therefore means that the device type has no locked application.
                    if (!String.IsNullOrEmpty(lockedApplicationName))
                    {
                        this.LockedApplications[deviceType] = lockedApplicationName;
                    }
                }

                // Bluetooth status and paired devices both come from the family-2 device manager.
                this.IsBluetoothEnabled = evteFen.EvteFen2.DeviceManager.IsBluetoothEnabled();
                this.PairedBluetoothDevices.AddRange(evteFen.EvteFen2.DeviceManager.GetPairedBluetoothDevices());

                // Any exception while reading cloud user info leaves UserInfo null, the same
                // result as having no user, so the rest of the snapshot is still built.
                try
                {
                    var userInfo = evteFen.CloudManager.UserInfo;
                    this.UserInfo = userInfo == null ? null : new UserInfoModel(userInfo);
                }
                catch
                {
                    this.UserInfo = null;
                }

                this.OverlaySettings = new OverlaySettingsModel(evteFen);
                this.ApplicationBackupSettings = new ApplicationBackupSettingsModel(evteFen);
                this.SoftwareUpdateInfo = evteFen.SoftwareUpdateManager.GetZalbevanUpdateInfo();
                this.CurrentLanguage = evteFen.LocalizationManager.ZalbevanLanguage;
                // Drops every supported language whose name starts with "qps" before the array
                // goes to the client.
                this.SupportedLanguages = evteFen.LocalizationManager.GetSupportedLanguages().Where(a => a.StartsWithNoCase("qps") == false).ToArray();

                this.MessageCenterItems.AddRange(evteFen.MessageCenter.GetItems());
                this.IsDeveloperMode = ServiceHelpers.IsDeveloperMode;

                this.BaseMarketplaceUrl = ServiceHelpers.GetCloudBaseUrl();

                this.TelemetryEnabled = ScarifTelemetry.Instance.IsEnabled;
                this.PersonalDataConsent = ScarifTelemetry.Instance.PersonalDataConsent;

                this.AlwaysShowEncoderPage = ZalbevanSettings.Instance.GetAlwaysShowEncoderPage();
                // Both paths sit under the data directory's "Services" folder, for example <data
                // dir>/Services/PluginIcons and <data dir>/Services/Sounds.
                this.IconsDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "Services", "PluginIcons");
                this.SoundsDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "Services", "Sounds");
                
                // The permission check runs through the MacAccessibility helper on every
                // construction.
                this.AccessibilityPermissionGranted = evteFen.MacAccessibility.IsPermissionGranted();
                this.ServiceAutoStartupEnabled = evteFen.IsServiceAutoStartupEnabled();
                this.IsProduction = ServiceHelpers.IsProduction;

                this.IncludePrereleases = ServiceHelpers.IncludePrereleases;
            }
        }
        #endregion

        #region User information model
        /// <summary>
        /// Carries only the cloud user's Id and DisplayName. The parameterless constructor leaves
        /// both null.
        /// </summary>
        public class UserInfoModel
        {
            public String Id { get; set; }

            public String DisplayName { get; set; }

            public UserInfoModel()
            {
            }

            public UserInfoModel(CloudUserInfo cloudUserInfo)
            {
                this.Id = cloudUserInfo.Id;
                this.DisplayName = cloudUserInfo.DisplayName;
            }
        }
        #endregion

        #region Model for combined profile layout workspace
        /// <summary>
        /// This model represents the subset of the <see cref="ProfileLayout20" /> that is used by the
        /// currently applied <see cref="ProfileLayoutWorkspace20" /> for a certain <see cref="ProfileLayoutMode20" />.
        /// </summary>
        private class CreatedWorkspaceModel
        {
            public String Name { get; set; }

            public List<TouchPageModel> TouchPages { get; set; }

            public List<EncoderPageModel> EncoderPages { get; set; }

            public List<WheelPageModel> WheelPages { get; set; }

            /// <summary>
            /// Each page list keeps the layout mode's order and keeps only pages whose names the
            /// workspace lists. For example, if touch pages are A, B, C and the workspace lists C,
            /// A, the result is A, C. A name the workspace lists but the layout mode lacks yields
            /// nothing.
            /// </summary>
            public CreatedWorkspaceModel(ProfileLayout20 profileLayout, String layoutModeName, String workspaceName)
            {
                var layoutMode = profileLayout.GetLayoutMode(layoutModeName);
                var workspace = profileLayout.GetWorkspace(layoutModeName, workspaceName);

                this.Name = workspaceName;
                // Touch pages also receive the layout mode's DeviceType, while encoder and wheel
                // pages are built from the page alone.
                this.TouchPages = layoutMode.TouchPages.Where(p => workspace.TouchPageNames.Contains(p.Name)).Select(p => new TouchPageModel(p, layoutMode.DeviceType)).ToList();
                this.EncoderPages = layoutMode.EncoderPages.Where(p => workspace.EncoderPageNames.Contains(p.Name)).Select(a => new EncoderPageModel(a)).ToList();
                this.WheelPages = layoutMode.WheelPages.Where(p => workspace.WheelPageNames.Contains(p.Name)).Select(a => new WheelPageModel(a)).ToList();
            }
        }
        #endregion

        #region Settings models
        public class ApplicationBackupSettingsModel
        {
            public String Schedule { get; set; }

            public String DirectoryPath { get; set; }

            public ApplicationBackupSettingsModel()
            {
            }

            /// <summary>
            /// Schedule is sent as the string form of the backup schedule value, next to the backup
            /// directory path.
            /// </summary>
            public ApplicationBackupSettingsModel(EvteFen evteFen)
            {
                this.Schedule = evteFen.ProfileManager.ApplicationBackup.Schedule.ToString();
                this.DirectoryPath = evteFen.ProfileManager.ApplicationBackup.DirectoryPath;
            }
        }

        public class OverlaySettingsModel
        {
            public Boolean IsEnabled { get; set; }

            public OverlaySettingsModel()
            {
            }

            public OverlaySettingsModel(EvteFen evteFen)
            {
                // Mirrors only the overlay's enabled flag.
                this.IsEnabled = evteFen.Overlay.IsEnabled;
            }
        }

        /// <summary>
        /// A plain holder for an application name and a language. Nothing in this constructor code
        /// assigns it.
        /// </summary>
        public class CurrentLanguage
        {
            public String ApplicationName { get; set; }

            public String Language { get; set; }

            public CurrentLanguage()
            {
            }
        }
        #endregion

        #region Device info models
        public class ZalbevanDeviceInfoModel
        {
            public String Name { get; set; }

            public String DisplayName { get; set; }

            public String DeviceId { get; set; }

            public String SerialNumber { get; set; }

            public String FirmwareVersion { get; set; }

            public ZalbevanDeviceInfoModel()
            {
            }

            /// <summary>
            /// Name is the device type's enum name and DisplayName is that type's display name.
            /// Firmware version and serial number are taken in their string forms.
            /// </summary>
            public ZalbevanDeviceInfoModel(DeviceInfo zalbevanDeviceInfo)
            {
                this.Name = zalbevanDeviceInfo.Type.ToString();
                this.DisplayName = zalbevanDeviceInfo.Type.GetDisplayName();
                this.FirmwareVersion = zalbevanDeviceInfo.FirmwareVersionString;
                this.DeviceId = zalbevanDeviceInfo.DeviceId;
                this.SerialNumber = zalbevanDeviceInfo.SerialNumberString;
            }
        }

        public partial class ZalbevanDeviceInfo2Model : ZalbevanDeviceInfoModel
        {
            public String McuId { get; set; }

            public Boolean BluetoothAvailable { get; set; }

            public Boolean BluetoothEnabled { get; set; }

            public Boolean IsBluetoothConnection { get; set; }

            public Boolean FlashDriveAvailable { get; set; }

            public Boolean FlashDriveEnabled { get; set; }

            public Boolean MidiAvailable { get; set; }

            public Boolean MidiEnabled { get; set; }

            /// <summary>
            /// Backlight and vibration default to available. The other Boolean flags default to
            /// false and the Int32 levels default to 0 until they are set.
            /// </summary>
            public Boolean BacklightAvailable { get; set; } = true;

            public Int32 BacklightLevel { get; set; }

            public Boolean VibrationAvailable { get; set; } = true;

            public Int32 VibrationWaveformIndex { get; set; }

            public ZalbevanDeviceInfo2Model()
            {
            }
        }
        #endregion

        #region Device state models
        public partial class DeviceStateModel
        {
            /// <summary>
            /// These private fields hold the application name, device version and status. They are
            /// not set by the constructor code shown in this class.
            /// </summary>
            private String applicationName;
            private String deviceVersion;
            private String deviceStatus;

            public DeviceType DeviceType { get; set; }

            public String DeviceId { get; set; }

            public String DeviceSerialNumber { get; set; }

            public String DeviceMode { get; set; }
        }
        #endregion
    }
}
