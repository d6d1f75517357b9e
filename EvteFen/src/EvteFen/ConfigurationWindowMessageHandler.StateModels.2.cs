/*
 * Builds plain state models for the configuration window from a running EvteFen instance and
 * several global singletons. ServiceStateModel's constructor does the bulk of the work: it queries
 * device managers, the state manager, the profile manager, localization, telemetry and service
 * helpers, then copies their answers into properties. ApplicationInfoModel flattens one
 * SupportedApplication, plus a plugin lookup, into display fields. ApplicationEnableItem pairs an
 * application name with a flag, and UserInfoModel holds a user id and display name.
 */
namespace EvteFen;

using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Immutable;

using EvteFen.Devices.Zalbevan1Devices;
using EvteFen.Devices.Zalbevan2Devices;
using EvteFen.Devices.Zalbevan7Devices;

public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
{
    /// <summary>
    /// A snapshot built once in the constructor. Later changes in the service are not reflected, so
    /// a fresh instance is needed for current state. Collection properties start empty, so they are
    /// never null even when no entries are added.
    /// </summary>
    public class ServiceStateModel
    {
        public int WebSocketPort { get; set; }
        public string SoftwareVersion { get; set; }
        public int SoftwareType { get; set; }
        public string SoftwareCopyright { get; set; }
        public List<ZalbevanDeviceInfoModel> ConnectedDevices { get; set; } = new();
        public string LastSeenDevice { get; set; }
        public Dictionary<DeviceType, string> LastSeenApplications { get; set; } = new();
        /// <summary>
        /// Values are typed Object because the constructor stores anonymous objects here.
        /// </summary>
        public Dictionary<DeviceType, Object> LastSeenApplicationProfiles { get; set; } = new();
        public Dictionary<DeviceType, Boolean> FollowActiveApplications { get; set; } = new();
        public Dictionary<DeviceType, String> CurrentApplications { get; set; } = new();
        public List<DeviceStateModel> DeviceStates { get; set; } = new();
        public string DefaultApplicationName { get; set; }
        public Dictionary<DeviceType, String> DefaultApplicationProfileNames { get; set; } = new();
        /// <summary>
        /// Unlike the other per-device dictionaries, this one gets a key only for device types that
        /// have a non-empty locked application name.
        /// </summary>
        public Dictionary<DeviceType, String> LockedApplications { get; set; } = new();
        public bool IsBluetoothEnabled { get; set; }
        public List<String> PairedBluetoothDevices { get; set; } = new();
        public UserInfoModel UserInfo { get; set; }
        public OverlaySettingsModel OverlaySettings { get; set; }
        public ApplicationBackupSettingsModel ApplicationBackupSettings { get; set; }
        public SoftwareUpdateInfo SoftwareUpdateInfo { get; set; }
        public string SystemLanguage { get; set; }
        public string CurrentLanguage { get; set; }
        public string[] SupportedLanguages { get; set; }
        public Dictionary<string, LanguageInfoModel> LanguageInfo { get; set; }
        public bool TelemetryEnabled { get; set; }
        public bool PersonalDataConsent { get; set; }
        public List<ZalbevanMessageCenterItem> MessageCenterItems { get; set; } = new();
        public bool ServiceAutoStartupEnabled { get; set; }
        public bool IsProduction { get; set; }
        public string BaseMarketplaceUrl { get; set; }
        public bool IncludePrereleases { get; set; }
        public bool AlwaysShowEncoderPage { get; set; }
        public string IconsDirectoryPath { get; set; }
        public string SoundsDirectoryPath { get; set; }
        public bool IsDeveloperMode { get; set; }
        public bool AccessibilityPermissionGranted { get; set; }

        /// <summary>
        /// The constructor runs top to bottom with no error handling. A device state of an
        /// unrecognized type throws NotSupportedException, so no model is produced at all.
        /// </summary>
        public ServiceStateModel(EvteFen evteFen)
        {
            this.WebSocketPort = evteFen.WebSocketServer.Port;
            this.SoftwareVersion = Helpers.ZalbevanSoftwareVersion.ToString();
            this.SoftwareType = (int)Helpers.ZalbevanSoftwareType;
            this.SoftwareCopyright = Helpers.ZalbevanSoftwareCopyrightString;

            // Devices from all three managers go into one list. Order is first manager, then
            // second, then the Zalbevan7 manager, and that order is kept in ConnectedDevices.
            foreach (var deviceInfo in evteFen.EvteFen1.DeviceManager.GetDevices())
            {
                this.ConnectedDevices.Add(new ZalbevanDeviceInfoModel(deviceInfo));
            }
            foreach (var deviceInfo in evteFen.EvteFen2.DeviceManager.GetDevices())
            {
                // Devices from the second manager use ZalbevanDeviceInfo2Model, which must be
                // assignable to the list's ZalbevanDeviceInfoModel element type.
                this.ConnectedDevices.Add(new ZalbevanDeviceInfo2Model(deviceInfo));
            }
            foreach (var deviceInfo in evteFen.Zalbevan7DeviceManager.GetDevices())
            {
                // Zalbevan7 entries flagged as bootloader are left out, so they never appear in
                // ConnectedDevices.
                if (deviceInfo.IsIsBootloader)
                {
                    continue;
                }
                this.ConnectedDevices.Add(new ZalbevanDeviceInfoModel(deviceInfo));
            }

            // Stored as the string form of whatever the settings extension returns for the last
            // seen device.
            this.LastSeenDevice = ZalbevanSettingsExtensions.GetLastSeenDevice(ZalbevanSettings.Instance, evteFen).ToString();
            // Writes use the indexer rather than Add, so a repeated device type overwrites its
            // earlier entry instead of throwing. Each listed type ends up with one entry in all
            // three dictionaries.
            foreach (var deviceType in SupportedDevices.DeviceTypes)
            {
                var lastSeenApplication = evteFen.StateManager.GetLastSeenApplicationName(deviceType);
                this.LastSeenApplications[deviceType] = lastSeenApplication;
                this.FollowActiveApplications[deviceType] = evteFen.StateManager.GetFollowActiveApplicationMode(deviceType);
                this.CurrentApplications[deviceType] = evteFen.StateManager.GetCurrentApplicationName(deviceType);
                // The application name is read once above and reused here. This keeps
                // ApplicationName and the looked-up ProfileName referring to the same application,
                // even if the state manager changes meanwhile.
                this.LastSeenApplicationProfiles[deviceType] = new
                {
                    DeviceType = deviceType,
                    ApplicationName = lastSeenApplication,
                    ProfileName = evteFen.ProfileManager.GetDefaultApplicationProfileName(deviceType, lastSeenApplication),
                };
            }
            // ToList materializes the states first, so the loop walks a fixed list rather than the
            // live sequence.
            foreach (var deviceState in evteFen.StateManager.GetDeviceStates().ToList())
            {
                // Maps each runtime state type to its model; the first matching case wins.
                // DeviceState7 is wrapped in DeviceState70Model.
                switch (deviceState)
                {
                    case DeviceState10 deviceState10:
                        this.DeviceStates.Add(new DeviceState10Model(deviceState10));
                        break;
                    case DeviceState20 deviceState20:
                        this.DeviceStates.Add(new DeviceState20Model(deviceState20));
                        break;
                    case DeviceState7 deviceState7:
                        this.DeviceStates.Add(new DeviceState70Model(deviceState7));
                        break;
                    default:
                        throw new NotSupportedException("Device state type not supported: " + deviceState.GetType().Name + ".");
                }
            }
            this.DefaultApplicationName = evteFen.ProfileManager.GetDefaultApplicationName();
            // Depends on DefaultApplicationName being set on the previous line. Moving that
            // assignment below this loop would pass null as the application name.
            foreach (var deviceType in SupportedDevices.DeviceTypes)
            {
                this.DefaultApplicationProfileNames[deviceType] = evteFen.ProfileManager.GetDefaultApplicationProfileName(deviceType, this.DefaultApplicationName);
            }
            foreach (var deviceType in SupportedDevices.DeviceTypes)
            {
                var lockedApplication = evteFen.StateManager.GetLockedApplicationName(deviceType);
                // Both null and empty names are skipped, leaving no key for that device type.
                if (!String.IsNullOrEmpty(lockedApplication))
                {
                    this.LockedApplications[deviceType] = lockedApplication;
                }
            }

            // Bluetooth status and paired devices come only from the second device manager.
            this.IsBluetoothEnabled = evteFen.EvteFen2.DeviceManager.IsBluetoothEnabled();
            this.PairedBluetoothDevices.AddRange(evteFen.EvteFen2.DeviceManager.GetPairedBluetoothDevices());

            this.UserInfo = UserInfoModel.Create(evteFen.UserAccount);
            this.OverlaySettings = new OverlaySettingsModel(evteFen);
            this.ApplicationBackupSettings = new ApplicationBackupSettingsModel(evteFen);
            this.SoftwareUpdateInfo = evteFen.SoftwareUpdateManager.GetZalbevanUpdateInfo();

            this.SystemLanguage = evteFen.LocalizationManager.SystemLanguage;
            this.CurrentLanguage = evteFen.LocalizationManager.ZalbevanLanguage;
            this.SupportedLanguages = evteFen.LocalizationManager.GetSupportedLanguages();
            // Builds one LanguageInfoModel per language code, keyed by that code. ToDictionary
            // throws ArgumentException on a duplicate code and ArgumentNullException if
            // SupportedLanguages is null.
            this.LanguageInfo = this.SupportedLanguages.ToDictionary(x => x, x => new LanguageInfoModel(x));

            this.TelemetryEnabled = ScarifTelemetry.Instance.IsEnabled;
            this.PersonalDataConsent = ScarifTelemetry.Instance.PersonalDataConsent;
            this.MessageCenterItems.AddRange(evteFen.MessageCenter.GetItems());
            this.ServiceAutoStartupEnabled = evteFen.IsServiceAutoStartupEnabled();
            this.IsProduction = ServiceHelpers.IsProduction;
            this.BaseMarketplaceUrl = ServiceHelpers.GetCloudBaseUrl();
            this.IncludePrereleases = ServiceHelpers.IncludePrereleases;
            this.AlwaysShowEncoderPage = ZalbevanSettingsExtensions.GetAlwaysShowEncoderPage(ZalbevanSettings.Instance);
            // For a data directory D this yields D/Assets/Icons, using the platform's path
            // separator. The sounds path below is built the same way.
            this.IconsDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "Assets", "Icons");
            this.SoundsDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "Assets", "Sounds");
            this.IsDeveloperMode = ServiceHelpers.IsDeveloperMode;

            this.AccessibilityPermissionGranted = evteFen.MacAccessibility.IsPermissionGranted();
        }
    }

    /// <summary>
    /// Two ways to build it: the parameterless constructor leaves every field at its default
    /// (IsEnabled true), while the other copies from a SupportedApplication and queries the plugin
    /// manager.
    /// </summary>
    private class ApplicationInfoModel
    {
        public String Name { get; set; }
        public String DisplayName { get; set; }
        public String DefaultProfileName { get; set; }
        /// <summary>
        /// The true default only survives the parameterless constructor; the other constructor
        /// overwrites it.
        /// </summary>
        public Boolean IsEnabled { get; set; } = true;
        public String ApplicationIcon { get; set; }
        public SupportedApplicationInstallationStatus InstallationStatus { get; set; }
        public Boolean HasNativePlugin { get; set; }
        public String NativePluginName { get; set; }
        public Boolean HasDefaultProfile { get; set; }

        public ApplicationInfoModel()
        {
        }

        public ApplicationInfoModel(SupportedApplication supportedApplication, EvteFen evteFen)
        {
            this.Name = supportedApplication.Name;
            this.DisplayName = supportedApplication.DisplayName;
            this.DefaultProfileName = supportedApplication.DefaultProfileName;
            this.IsEnabled = supportedApplication.IsEnabled;
            // Null when the application has no icon. Otherwise the icon is rendered at the Width60
            // plugin size and encoded as a base64 string.
            this.ApplicationIcon = supportedApplication.TryGetIcon(out var icon) ? icon.ToBitmapBase64String(PluginImageSize.Width60) : null;
            this.InstallationStatus = SupportedApplicationInstallationStatusHelpers.GetInstallationStatus(supportedApplication, evteFen);
            this.HasNativePlugin = supportedApplication.HasNativePlugin;
            // Cleared to null when there is no native plugin, even if the application carries a
            // plugin name.
            this.NativePluginName = this.HasNativePlugin ? supportedApplication.NativePluginName : null;
            // True only if the application has a native plugin, that plugin is found, and a
            // default profile path exists. The plugin package's default profile file is checked
            // first, then an embedded profile named CommonStrings.DefaultProfileFileName.
            // Short-circuiting skips the plugin lookup when there is no native plugin, and skips
            // the embedded search when the package path is found.
            this.HasDefaultProfile = this.HasNativePlugin && evteFen.PluginManager.TryGetPlugin(supportedApplication.NativePluginName, out var plugin) && (!String.IsNullOrEmpty(plugin.PluginPackage.FindDefaultProfileFilePath(supportedApplication.DeviceType)) || !String.IsNullOrEmpty(ApplicationProfile.FindEmbeddedProfileFilePath(plugin, supportedApplication.DeviceType, CommonStrings.DefaultProfileFileName)));
        }
    }

    /// <summary>
    /// Carries an application name with a flag saying whether to enable it; it has no logic of its
    /// own.
    /// </summary>
    private class ApplicationEnableItem
    {
        public String ApplicationName { get; set; }

        public Boolean Enable { get; set; }
    }

    public partial class UserInfoModel
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }

        /// <summary>
        /// Private, so code outside this class gets instances through its members, such as the
        /// UserInfoModel.Create call used by ServiceStateModel.
        /// </summary>
        private UserInfoModel(string id, string displayName)
        {
            this.Id = id;
            this.DisplayName = displayName;
        }
    }
}
