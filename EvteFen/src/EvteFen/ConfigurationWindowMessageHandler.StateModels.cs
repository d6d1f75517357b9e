/*
 * Nested models that the configuration window message handler fills from the running EvteFen
 * service. Each model's constructor or factory reads the current values from the EvteFen object,
 * its managers and a few static settings holders, and stores them in plain settable properties, so
 * each model is a snapshot of state at the moment it is built. ServiceStateModel is the aggregate:
 * it builds device, device state, user, overlay, backup and language sub-models during its own
 * construction. ApplicationInfoModel describes a single supported application, including its icon
 * and whether a default profile can be located. UserInfoModel yields null while no user is logged
 * in.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using EvteFen.Devices.Zalbevan7Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Snapshot of one supported application: identity, icon, install status and native plugin
        /// details.
        /// </summary>
        private class ApplicationInfoModel
        {
            public String Name { get; set; }

            public String DisplayName { get; set; }

            public String DefaultProfileName { get; set; }

            public Boolean IsEnabled { get; set; }

            public String ApplicationIcon { get; set; }

            public SupportedApplicationInstallationStatus InstallationStatus { get; set; }

            public Boolean HasNativePlugin { get; set; }

            public String NativePluginName { get; set; }

            public Boolean HasDefaultProfile { get; set; }

            /// <summary>
            /// Leaves every string null and every other flag false, except IsEnabled, which
            /// defaults to true.
            /// </summary>
            public ApplicationInfoModel()
            {
                this.IsEnabled = true;
            }

            public ApplicationInfoModel(SupportedApplication supportedApplication, EvteFen evteFen)
            {
                this.IsEnabled = true;
                this.Name = supportedApplication.Name;
                this.DisplayName = supportedApplication.DisplayName;
                this.DefaultProfileName = supportedApplication.DefaultProfileName;
                this.IsEnabled = supportedApplication.IsEnabled;
                // When TryGetIcon fails the icon is null. Otherwise it becomes a Base64 string of
                // the icon rendered as a bitmap at PluginImageSize.Width90.
                this.ApplicationIcon = supportedApplication.TryGetIcon(out var icon) ? icon.ToBitmapBase64String(PluginImageSize.Width90) : null;
                this.InstallationStatus = SupportedApplicationInstallationStatusHelpers.GetInstallationStatus(supportedApplication, evteFen);
                this.HasNativePlugin = supportedApplication.HasNativePlugin;
                // NativePluginName is forced to null when the application reports no native
                // plugin, so the two properties never disagree.
                this.NativePluginName = this.HasNativePlugin ? supportedApplication.NativePluginName : null;
                this.HasDefaultProfile = false;
                // HasDefaultProfile becomes true only if the native plugin is currently loaded in
                // the PluginManager and a profile path for the application's device type is found.
                // If TryGetPlugin fails, the flag stays false.
                if (this.HasNativePlugin)
                {
                    if (evteFen.PluginManager.TryGetPlugin(supportedApplication.NativePluginName, out var plugin))
                    {
                        // The plugin package's default profile path is checked first. The embedded
                        // profile lookup with CommonStrings.DefaultProfileFileName runs only as a
                        // fallback when that path is null or empty.
                        if (!String.IsNullOrEmpty(plugin.PluginPackage.FindDefaultProfileFilePath(supportedApplication.DeviceType)))
                        {
                            this.HasDefaultProfile = true;
                        }
                        else if (!String.IsNullOrEmpty(ApplicationProfile.FindEmbeddedProfileFilePath(plugin, supportedApplication.DeviceType, CommonStrings.DefaultProfileFileName)))
                        {
                            this.HasDefaultProfile = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs an application name with an enable flag.
        /// </summary>
        private class ApplicationEnableEntry
        {
            public String ApplicationName { get; set; }

            public Boolean Enable { get; set; }
        }

        /// <summary>
        /// Aggregate snapshot of the whole service for the configuration window. Every collection
        /// property starts as an empty instance, so it is empty rather than null when nothing is
        /// added. The exceptions are SupportedLanguages and LanguageInfo, which are assigned in the
        /// constructor.
        /// </summary>
        public class ServiceStateModel
        {
            public String SoftwareVersion { get; set; }

            public Int32 SoftwareType { get; set; }

            public String SoftwareCopyright { get; set; }

            public List<ZalbevanDeviceInfoModel> ConnectedDevices { get; set; } = new List<ZalbevanDeviceInfoModel>();

            public String LastSeenDevice { get; set; }

            public Dictionary<DeviceType, String> LastSeenApplications { get; set; } = new Dictionary<DeviceType, String>();

            /// <summary>
            /// Each value is an anonymous object with DeviceType, ApplicationName and ProfileName
            /// members, which is why the dictionary is typed as Object.
            /// </summary>
            public Dictionary<DeviceType, Object> LastSeenApplicationProfiles { get; set; } = new Dictionary<DeviceType, Object>();

            public Dictionary<DeviceType, Boolean> FollowActiveApplications { get; set; } = new Dictionary<DeviceType, Boolean>();

            public Dictionary<DeviceType, String> CurrentApplications { get; set; } = new Dictionary<DeviceType, String>();

            public List<DeviceStateModel> DeviceStates { get; set; } = new List<DeviceStateModel>();

            public String DefaultApplicationName { get; set; }

            public Dictionary<DeviceType, String> DefaultApplicationProfileNames { get; set; } = new Dictionary<DeviceType, String>();

            /// <summary>
            /// Unlike the other per-device dictionaries, this one gets an entry only for device
            /// types whose locked application name is non-empty.
            /// </summary>
            public Dictionary<DeviceType, String> LockedApplications { get; set; } = new Dictionary<DeviceType, String>();

            public Boolean IsBluetoothEnabled { get; set; }

            public List<String> PairedBluetoothDevices { get; set; } = new List<String>();

            public UserInfoModel UserInfo { get; set; }

            public OverlaySettingsModel OverlaySettings { get; set; }

            public ApplicationBackupSettingsModel ApplicationBackupSettings { get; set; }

            public SoftwareUpdateInfo SoftwareUpdateInfo { get; set; }

            public String SystemLanguage { get; set; }

            public String CurrentLanguage { get; set; }

            public String[] SupportedLanguages { get; set; }

            public Dictionary<String, LanguageInfoModel> LanguageInfo { get; set; }

            public Boolean TelemetryEnabled { get; set; }

            public Boolean PersonalDataConsent { get; set; }

            public List<ZalbevanMessageCenterItem> MessageCenterItems { get; set; } = new List<ZalbevanMessageCenterItem>();

            public Boolean ServiceAutoStartupEnabled { get; set; }

            public Boolean IsProduction { get; set; }

            public String BaseMarketplaceUrl { get; set; }

            public Boolean IncludePrereleases { get; set; }

            public Boolean AlwaysShowEncoderPage { get; set; }

            public String IconsDirectoryPath { get; set; }

            public String SoundsDirectoryPath { get; set; }

            public Boolean IsDeveloperMode { get; set; }

            public Boolean AccessibilityPermissionGranted { get; set; }

            /// <summary>
            /// Everything is read synchronously in a fixed order. Any exception from a manager
            /// call, including the NotSupportedException below, aborts construction of the whole
            /// model.
            /// </summary>
            public ServiceStateModel(EvteFen evteFen)
            {
                this.SoftwareVersion = Helpers.ZalbevanSoftwareVersion.ToString();
                this.SoftwareType = (Int32)Helpers.ZalbevanSoftwareType;
                this.SoftwareCopyright = Helpers.ZalbevanSoftwareCopyrightString;

                foreach (var zalbevan7Device in evteFen.Zalbevan7DeviceManager.GetDevices())
                {
                    // Devices reporting IsIsBootloader are left out of ConnectedDevices.
                    if (!zalbevan7Device.IsIsBootloader)
                    {
                        this.ConnectedDevices.Add(new ZalbevanDeviceInfoModel(zalbevan7Device));
                    }
                }

                var lastSeenDeviceType = ZalbevanSettings.Instance.GetLastSeenExtendedFamilyDevice();
                // Stored as the string form of whatever GetLastSeenExtendedFamilyDevice returns.
                this.LastSeenDevice = lastSeenDeviceType.ToString();

                // Fills four dictionaries with one entry for every extended family device type,
                // all keyed by the same device type.
                foreach (var extendedFamilyDeviceType in SupportedDevices.ExtendedFamilyDeviceTypes)
                {
                    var lastSeenApplicationName = evteFen.StateManager.GetLastSeenApplicationName(extendedFamilyDeviceType);
                    this.LastSeenApplications[extendedFamilyDeviceType] = lastSeenApplicationName;

                    this.FollowActiveApplications[extendedFamilyDeviceType] = evteFen.StateManager.GetFollowActiveApplicationMode(extendedFamilyDeviceType);

                    this.CurrentApplications[extendedFamilyDeviceType] = evteFen.StateManager.GetCurrentApplicationName(extendedFamilyDeviceType);

                    // The profile name is resolved from the same lastSeenApplicationName stored in
                    // LastSeenApplications. This keeps the two entries for a device type
                    // consistent within one snapshot.
                    this.LastSeenApplicationProfiles[extendedFamilyDeviceType] = new
                    {
                        DeviceType = extendedFamilyDeviceType,
                        ApplicationName = lastSeenApplicationName,
                        ProfileName = evteFen.ProfileManager.GetDefaultApplicationProfileName(extendedFamilyDeviceType, lastSeenApplicationName),
                    };
                }

                // ToList materializes the device states before the loop. Every state must be a
                // DeviceState7; any other type throws instead of being skipped.
                foreach (var deviceState in evteFen.StateManager.GetDeviceStates().ToList())
                {
                    if (deviceState is DeviceState7 deviceState70)
                    {
                        this.DeviceStates.Add(new DeviceState70Model(deviceState70));
                    }
                    else
                    {
                        throw new NotSupportedException($"DeviceState type {deviceState.GetType().Name} is not supported in this context.");
                    }
                }

                this.DefaultApplicationName = evteFen.ProfileManager.GetDefaultApplicationName();

                foreach (var extendedFamilyDeviceType in SupportedDevices.ExtendedFamilyDeviceTypes)
                {
                    // Uses the single DefaultApplicationName read just above, so that assignment
                    // must come first. Each device type then gets that application's default
                    // profile name.
                    this.DefaultApplicationProfileNames[extendedFamilyDeviceType] = evteFen.ProfileManager.GetDefaultApplicationProfileName(extendedFamilyDeviceType, this.DefaultApplicationName);
                }

                foreach (var extendedFamilyDeviceType in SupportedDevices.ExtendedFamilyDeviceTypes)
                {
                    var lockedApplicationName = evteFen.StateManager.GetLockedApplicationName(extendedFamilyDeviceType);
                    // Null and empty names are skipped, so a device type with no lock has no key
                    // at all rather than a null value.
                    if (!String.IsNullOrEmpty(lockedApplicationName))
                    {
                        this.LockedApplications[extendedFamilyDeviceType] = lockedApplicationName;
                    }
                }

                // Both Bluetooth values come from the DeviceManager of EvteFen2 rather than from
                // the Zalbevan7DeviceManager used for ConnectedDevices.
                this.IsBluetoothEnabled = evteFen.EvteFen2.DeviceManager.IsBluetoothEnabled();

                this.PairedBluetoothDevices.AddRange(evteFen.EvteFen2.DeviceManager.GetPairedBluetoothDevices());

                // Null when the account is not logged in, so consumers must treat a missing user
                // as logged out.
                this.UserInfo = ConfigurationWindowMessageHandler.UserInfoModel.Create(evteFen.UserAccount);

                this.OverlaySettings = new OverlaySettingsModel(evteFen);

                this.ApplicationBackupSettings = new ApplicationBackupSettingsModel(evteFen);

                this.SoftwareUpdateInfo = evteFen.SoftwareUpdateManager.GetZalbevanUpdateInfo();

                this.SystemLanguage = evteFen.LocalizationManager.SystemLanguage;

                this.CurrentLanguage = evteFen.LocalizationManager.ZalbevanLanguage;

                this.SupportedLanguages = evteFen.LocalizationManager.GetSupportedLanguages();

                // One LanguageInfoModel per supported language, keyed by the language string
                // itself. ToDictionary throws if SupportedLanguages contains a duplicate entry or
                // is null.
                this.LanguageInfo = this.SupportedLanguages.ToDictionary(x => x, x => new LanguageInfoModel(x));
                // Both telemetry values come from the ScarifTelemetry singleton, not from the
                // EvteFen object.
                this.TelemetryEnabled = ScarifTelemetry.Instance.IsEnabled;
                this.PersonalDataConsent = ScarifTelemetry.Instance.PersonalDataConsent;
                this.MessageCenterItems.AddRange(evteFen.MessageCenter.GetItems());
                this.ServiceAutoStartupEnabled = evteFen.IsServiceAutoStartupEnabled();
                this.IsProduction = ServiceHelpers.IsProduction;
                this.BaseMarketplaceUrl = ServiceHelpers.GetCloudBaseUrl();
                this.IncludePrereleases = ServiceHelpers.IncludePrereleases;
                this.AlwaysShowEncoderPage = ZalbevanSettings.Instance.GetAlwaysShowEncoderPage();
                // Icons and sounds share the base path of the Zalbevan data directory plus
                // CommonStrings.ApplicationName, and differ only in the last segment.
                this.IconsDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), CommonStrings.ApplicationName, CommonStrings.IconsDirectoryName);
                this.SoundsDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), CommonStrings.ApplicationName, CommonStrings.SoundsDirectoryName);
                this.IsDeveloperMode = evteFen.PluginManager.IsDeveloperMode;
                this.AccessibilityPermissionGranted = evteFen.MacAccessibility.IsPermissionGranted();
            }
        }

        /// <summary>
        /// User identity for the window. Instances come only from the two Create factories, because
        /// the constructor is private.
        /// </summary>
        public class UserInfoModel
        {
            public String Id { get; set; }

            public String DisplayName { get; set; }

            private UserInfoModel(String id, String displayName)
            {
                this.Id = id;
                this.DisplayName = displayName;
            }

            /// <summary>
            /// Returns null when IsLoggedIn is false. Otherwise it reads UserId and UserDisplayName
            /// from the manager at call time.
            /// </summary>
            public static UserInfoModel Create(UserAccountManager userAccountManager)
            {
                if (!userAccountManager.IsLoggedIn)
                {
                    return null;
                }

                return new UserInfoModel(userAccountManager.UserId, userAccountManager.UserDisplayName);
            }

            /// <summary>
            /// Applies the same logged-out rule to a status-change event, taking the id and display
            /// name carried by the event arguments.
            /// </summary>
            public static UserInfoModel Create(UserAccountStatusChangedEventArgs eventArgs)
            {
                if (!eventArgs.IsLoggedIn)
                {
                    return null;
                }

                return new UserInfoModel(eventArgs.UserId, eventArgs.UserDisplayName);
            }
        }

        private partial class PageLayoutModel
        {
            /// <summary>
            /// Layout name plus separate lists of touch, encoder and wheel pages. The lists have no
            /// initializers, so they stay null until assigned.
            /// </summary>
            public String Name { get; set; }

            public List<TouchPageModel> TouchPages { get; set; }

            public List<EncoderPageModel> EncoderPages { get; set; }

            public List<WheelPageModel> WheelPages { get; set; }
        }
    }

}
