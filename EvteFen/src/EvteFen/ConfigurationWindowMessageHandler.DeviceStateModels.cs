/*
 * Defines the data models that the configuration window handler fills from live application
 * objects. Most models have an empty constructor and a second constructor that copies values from
 * a source, such as the EvteFen instance, a DeviceInfo, a DeviceState or a profile layout. Along
 * the way, enum values become strings and icons become base64 text. Where a device has two profile
 * states, the non-default one wins. DeviceState70Model runs the base DeviceStateModel constructor
 * first and then adds workspace and page names, while PageLayoutModel narrows a layout mode's
 * pages to those a workspace names.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Application backup settings, read from the profile manager when the constructor with the
        /// EvteFen argument is used.
        /// </summary>
        public class ApplicationBackupSettingsModel
        {
            /// <summary>
            /// Holds the ToString form of the profile manager's schedule value, not the value
            /// itself.
            /// </summary>
            public String Schedule { get; set; }

            public String DirectoryPath { get; set; }

            /// <summary>
            /// Leaves both properties null; the other constructor reads them from a running
            /// instance.
            /// </summary>
            public ApplicationBackupSettingsModel()
            {
            }

            public ApplicationBackupSettingsModel(Zalbevan.EvteFen evteFen)
            {
                this.Schedule = evteFen.ProfileManager.ApplicationBackup.Schedule.ToString();
                this.DirectoryPath = evteFen.ProfileManager.ApplicationBackup.DirectoryPath;
            }
        }

        private partial class PageLayoutModel
        {
            /// <summary>
            /// Looks up the layout mode and, within it, the named workspace, then builds the touch,
            /// encoder and wheel page lists. Each list keeps only the mode's pages whose names the
            /// workspace lists. Order follows the mode's page order, not the order of the
            /// workspace's names. A name the workspace lists twice still yields one page, while two
            /// mode pages sharing a listed name are both kept.
            /// </summary>
            public PageLayoutModel(ProfileLayout20 layout, String modeName, String workspaceName)
            {
                var layoutMode = layout.GetLayoutMode(modeName);
                var workspace = layout.GetWorkspace(modeName, workspaceName);

                this.Name = workspaceName;
                // Touch pages also take the layout mode's device type, which the encoder and wheel
                // page models do not receive.
                this.TouchPages = layoutMode.TouchPages
                    .Where(page => workspace.TouchPageNames.Contains(page.Name))
                    .Select(page => new TouchPageModel(page, layoutMode.DeviceType))
                    .ToList();
                this.EncoderPages = layoutMode.EncoderPages
                    .Where(page => workspace.EncoderPageNames.Contains(page.Name))
                    .Select(page => new EncoderPageModel(page))
                    .ToList();
                this.WheelPages = layoutMode.WheelPages
                    .Where(page => workspace.WheelPageNames.Contains(page.Name))
                    .Select(page => new WheelPageModel(page))
                    .ToList();
            }
        }

        public class OverlaySettingsModel
        {
            public Boolean IsEnabled { get; set; }

            public OverlaySettingsModel()
            {
            }

            /// <summary>
            /// Copies only the overlay's enabled flag at the moment of construction.
            /// </summary>
            public OverlaySettingsModel(Zalbevan.EvteFen evteFen)
            {
                this.IsEnabled = evteFen.Overlay.IsEnabled;
            }
        }

        /// <summary>
        /// Has no constructor that reads a source, so all three names stay null until a caller sets
        /// them.
        /// </summary>
        public class CurrentLanguage
        {
            public String Language { get; set; }

            public String PluginName { get; set; }

            public String ApplicationName { get; set; }

            public CurrentLanguage()
            {
            }
        }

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

            public ZalbevanDeviceInfoModel(DeviceInfo zalbevanDeviceInfo)
            {
                // Name is the enum member name of the device type, while DisplayName comes from
                // the GetDisplayName extension on that same value.
                this.Name = zalbevanDeviceInfo.Type.ToString();
                this.DisplayName = zalbevanDeviceInfo.Type.GetDisplayName();
                this.DeviceId = zalbevanDeviceInfo.DeviceId;
                this.SerialNumber = zalbevanDeviceInfo.SerialNumberString;
                this.FirmwareVersion = zalbevanDeviceInfo.FirmwareVersionString;
            }
        }

        public class DeviceStateModel
        {
            public DeviceType DeviceType { get; set; }

            public String DeviceId { get; set; }

            public String DeviceSerialNumber { get; set; }

            public String DeviceMode { get; set; }

            public String ApplicationName { get; set; }

            public String ProfileName { get; set; }
            
            public String ModeName { get; set; }

            public DeviceStateModel()
            {
            }

            public DeviceStateModel(DeviceState deviceState)
            {
                // The device type stays an enum here, while the device mode below is stored as its
                // string form.
                this.DeviceType = deviceState.DeviceInfo.Type;
                this.DeviceId = deviceState.DeviceInfo.DeviceId;
                this.DeviceSerialNumber = deviceState.DeviceInfo.SerialNumberString;
                this.DeviceMode = deviceState.DeviceMode.ToString();

                // The non-default profile state takes precedence whenever it is non-null. If both
                // states are null, ApplicationName, ProfileName and ModeName stay null.
                var profileState = deviceState.NonDefaultProfileState ?? deviceState.ProfileState;

                if (profileState != null)
                {
                    this.ApplicationName = profileState.Application.Name;
                    this.ProfileName = profileState.Profile.Name;
                    this.ModeName = profileState.ModeName;
                }
            }
        }

        public class DeviceState70Model : DeviceStateModel
        {
            public String WorkspaceName { get; set; }

            public String TouchPageName { get; set; }


            public DeviceState70Model()
            {
            }

            /// <summary>
            /// The base constructor runs first and fills the common device fields from the same
            /// state object.
            /// </summary>
            public DeviceState70Model(Devices.Zalbevan7Devices.DeviceState7 deviceState) : base(deviceState)
            {
                // Uses the same preference as the base class. If the chosen state is null or not a
                // ProfileState7, WorkspaceName and TouchPageName stay null. TouchPageName is taken
                // from PressPageName.
                if ((deviceState.NonDefaultProfileState ?? deviceState.ProfileState) is Devices.Zalbevan7Devices.ProfileState7 profileState)
                {
                    this.WorkspaceName = profileState.WorkspaceName;
                    this.TouchPageName = profileState.PressPageName;
                }
            }
        }

        public class NativeApplicationModel
        {
            public String DisplayName { get; set; }

            public String Description { get; set; }

            public String ProcessName { get; set; }

            public String BundleName { get; set; }

            public String Icon { get; set; }

            public String ExecuteApplicationActionParameter { get; set; }

            public String ApplicationName { get; set; }

            /// <summary>
            /// True exactly when ApplicationName is null or empty. For example, applicationName ""
            /// gives true, while a non-empty name gives false.
            /// </summary>
            public Boolean IsSupported => String.IsNullOrEmpty(this.ApplicationName);

            public NativeApplicationModel()
            {
            }

            public NativeApplicationModel(Zalbevan.NativeApplication nativeApplication, String applicationName)
            {
                this.DisplayName = nativeApplication.DisplayName;
                this.Description = nativeApplication.Description;
                this.ProcessName = nativeApplication.ProcessName;
                this.BundleName = nativeApplication.BundleName;
                // Null when the source has no icon; otherwise the icon's base64 text.
                this.Icon = nativeApplication.Icon?.ToBase64String();
                this.ExecuteApplicationActionParameter = nativeApplication.ExecuteApplicationActionParameter;
                this.ApplicationName = applicationName;
            }
        }

        /// <summary>
        /// Has only the implicit constructor, so the caller sets every value, and any update it
        /// leaves unset stays null.
        /// </summary>
        public class FirmwareUpdateInfoModel
        {
            public String DeviceId { get; set; }

            public String DeviceMcuId { get; set; }

            public String FirmwareVersion { get; set; }

            public SoftwareUpdateInfo AvailableUpdate { get; set; }

            public SoftwareUpdateInfo ForcedUpdate { get; set; }
        }

        public partial class PluginInfoModel
        {
            public Boolean IsEnabled { get; set; }

            public String Name { get; set; }

            public String DisplayName { get; set; }

            public String Description { get; set; }

            public String Author { get; set; }

            public String Copyright { get; set; }

            public String Version { get; set; }

            public String Homepage { get; set; }

            public String Icon16x16 { get; set; }

            public String Icon32x32 { get; set; }

            public String Icon48x48 { get; set; }

            public String Icon256x256 { get; set; }

            public PluginStatusMessage PluginStatus { get; set; }

            public IEnumerable<PluginPreference> PluginPreferences { get; set; }

            public PluginMode[] Modes { get; set; }

            public String CurrentLanguage { get; set; }

            public String[] SupportedLanguages { get; set; }

            public Dictionary<String, LanguageInfoModel> LanguageInfo { get; set; }

            public String DefaultApplicationLanguage { get; set; }

            public String CurrentApplicationLanguage { get; set; }

            public String[] SupportedApplicationLanguages { get; set; }

            public Boolean IsApplicationPlugin { get; set; }

            public Boolean IsAdditionalPlugin { get; set; }

            public Boolean IsVirtualPlugin { get; set; }

            public DeviceType SupportedDevices { get; set; }

            public Boolean CanBeUninstalled { get; set; }

            /// <summary>
            /// These get-only auto-properties can only be assigned in a constructor or initializer
            /// of this class; if none assigns them, they read as false or null.
            /// </summary>
            public Boolean IsAvailableInMarketplace { get; }

            public Boolean RequiresAdminInstall { get; }

            public Boolean RequiresAdminUninstall { get; }

            public Boolean RequireApplicationCloseOnInstall { get; }

            public Boolean HasHapticMapping { get; }

            public Boolean RequestsUserFeedback { get; }

            public PluginConditionInfo PluginCondition { get; }
        }
    }
}
