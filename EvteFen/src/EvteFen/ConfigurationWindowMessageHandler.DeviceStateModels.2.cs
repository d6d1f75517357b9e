/*
 * Defines the data models that the configuration window message handler builds from live
 * application objects. They cover user login info, the page sets of one workspace, backup and
 * overlay settings, device identity, per-family device state, native applications and firmware
 * update info. Most classes pair an empty constructor with one that copies fields from a source
 * object, so a model can be built empty or filled from the running state. The device state models
 * form a hierarchy: the base copies identity and profile names, and each derived model adds fields
 * only when the active profile state has the matching family type.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.Linq;

using Zalbevan;
using EvteFen.Devices;
using EvteFen.Devices.Zalbevan1Devices;
using EvteFen.Devices.Zalbevan2Devices;
using EvteFen.Devices.Zalbevan7Devices;

public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
{
    public partial class UserInfoModel
    {
        /// <summary>
        /// Returns null when no user is logged in, so callers must read a null model as "no user".
        /// Otherwise it copies the id and display name from the account manager.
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
        /// Applies the same null-when-logged-out rule to a status change event, so the model comes
        /// straight from the event payload without asking the account manager.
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

    /// <summary>
    /// Holds the touch, encoder and wheel pages that belong to one named workspace of a layout
    /// mode. The pages are taken from the mode's full page lists.
    /// </summary>
    private class ProfilePagesModel
    {
        public string Name { get; set; }
        public List<ButtonPageModel> TouchPages { get; set; }
        public List<EncoderPageModel> EncoderPages { get; set; }
        public List<WheelPageModel> WheelPages { get; set; }

        /// <summary>
        /// A page is kept only when its name appears in the workspace's name list, and the result
        /// follows the mode's page order, not the workspace's. For example, mode pages A, B, C with
        /// workspace names C, A give A, C. Only touch pages also receive the mode's device type.
        /// </summary>
        public ProfilePagesModel(ProfileLayout20 profileLayout, string modeName, string workspaceName)
        {
            var layoutMode = profileLayout.GetLayoutMode(modeName);
            var workspace = profileLayout.GetWorkspace(modeName, workspaceName);
            this.Name = workspaceName;
            this.TouchPages = layoutMode.TouchPages
                .Where(page => workspace.TouchPageNames.Contains(page.Name))
                .Select(page => new ButtonPageModel(page, layoutMode.DeviceType))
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

    public class ApplicationBackupSettingsModel
    {
        public string Schedule { get; set; }
        public string DirectoryPath { get; set; }

        public ApplicationBackupSettingsModel()
        {

        }

        public ApplicationBackupSettingsModel(Zalbevan.EvteFen evteFen)
        {
            // The schedule reaches the model as its ToString text, not as the original value.
            this.Schedule = evteFen.ProfileManager.ApplicationBackup.Schedule.ToString();
            this.DirectoryPath = evteFen.ProfileManager.ApplicationBackup.DirectoryPath;
        }
    }

    public class OverlaySettingsModel
    {
        public bool IsEnabled { get; set; }

        public OverlaySettingsModel()
        {

        }

        public OverlaySettingsModel(Zalbevan.EvteFen evteFen)
        {
            this.IsEnabled = evteFen.Overlay.IsEnabled;
        }
    }

    public class CurrentLanguage
    {
        public string Language { get; set; }
        public string PluginName { get; set; }
        public string ApplicationName { get; set; }
    }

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

        public ZalbevanDeviceInfoModel(DeviceInfo zalbevanDeviceInfo)
        {
            // Name holds the type's ToString text, and DisplayName holds the friendlier label from
            // GetDisplayName, so both forms of the device type are sent.
            this.Name = zalbevanDeviceInfo.Type.ToString();
            this.DisplayName = zalbevanDeviceInfo.Type.GetDisplayName();
            this.DeviceId = zalbevanDeviceInfo.DeviceId;
            this.SerialNumber = zalbevanDeviceInfo.SerialNumberString;
            this.FirmwareVersion = zalbevanDeviceInfo.FirmwareVersionString;
        }
    }

    public class ZalbevanDeviceInfo2Model : ZalbevanDeviceInfoModel
    {
        public string McuId { get; set; }

        public bool BluetoothAvailable { get; set; }
        public bool BluetoothEnabled { get; set; }
        public bool IsBluetoothConnection { get; set; }

        public bool FlashDriveAvailable { get; set; }
        public bool FlashDriveEnabled { get; set; }

        public bool MidiAvailable { get; set; }
        public bool MidiEnabled { get; set; }

        /// <summary>
        /// Backlight and vibration start as available unless a caller clears them. The Bluetooth,
        /// flash drive and MIDI flags start false.
        /// </summary>
        public bool BacklightAvailable { get; set; } = true;

        public int BacklightLevel { get; set; }

        public bool VibrationAvailable { get; set; } = true;
        public int VibrationWaveformIndex { get; set; }
    }

    public class DeviceStateModel
    {
        public DeviceType DeviceType { get; set; }

        public string DeviceId { get; set; }

        public string DeviceSerialNumber { get; set; }

        public string DeviceMode { get; set; }

        public string ApplicationName { get; set; }

        public string ProfileName { get; set; }

        public string ModeName { get; set; }

        public DeviceStateModel()
        {

        }

        public DeviceStateModel(DeviceState deviceState)
        {
            this.DeviceType = deviceState.DeviceInfo.Type;
            this.DeviceId = deviceState.DeviceInfo.DeviceId;
            this.DeviceSerialNumber = deviceState.DeviceInfo.SerialNumberString;
            this.DeviceMode = deviceState.DeviceMode.ToString();

            // The non-default profile state wins over the default one. When both are null, the
            // application, profile and mode names stay null while the device identity is still
            // filled.
            var profileState = deviceState.NonDefaultProfileState ?? deviceState.ProfileState;
            if (profileState != null)
            {
                this.ApplicationName = profileState.Application.Name;
                this.ProfileName = profileState.Profile.Name;
                this.ModeName = profileState.ModeName;
            }
        }
    }

    public class DeviceState10Model : DeviceStateModel
    {
        public bool CustomMode { get; set; }

        public Zalbevan1ColorMode HueSatLum { get; set; }

        public DeviceState10Model()
        {

        }

        public DeviceState10Model(DeviceState10 deviceState) : base(deviceState)
        {
            // Makes the same non-default-first choice as the base constructor, then
            // pattern-matches the family type. If the state is null or of another type, CustomMode
            // stays false and HueSatLum keeps its default value.
            if ((deviceState.NonDefaultProfileState ?? deviceState.ProfileState) is ProfileState10 profileState)
            {
                this.CustomMode = profileState.CustomMode;
                this.HueSatLum = profileState.HueSatLum;
            }
        }
    }

    public class DeviceState20Model : DeviceStateModel
    {
        public string WorkspaceName { get; set; }

        public string TouchPageName { get; set; }

        public string EncoderPageName { get; set; }

        public string WheelPageName { get; set; }

        public DeviceState20Model()
        {

        }

        public DeviceState20Model(DeviceState20 deviceState) : base(deviceState)
        {
            // When the chosen state is not a ProfileState20, the workspace and the three page
            // names stay null.
            if ((deviceState.NonDefaultProfileState ?? deviceState.ProfileState) is ProfileState20 profileState)
            {
                this.WorkspaceName = profileState.WorkspaceName;
                this.TouchPageName = profileState.TouchPageName;
                this.EncoderPageName = profileState.EncoderPageName;
                this.WheelPageName = profileState.WheelPageName;
            }
        }
    }

    public class DeviceState70Model : DeviceStateModel
    {
        public string WorkspaceName { get; set; }

        public string TouchPageName { get; set; }

        public DeviceState70Model()
        {

        }

        public DeviceState70Model(DeviceState7 deviceState) : base(deviceState)
        {
            if ((deviceState.NonDefaultProfileState ?? deviceState.ProfileState) is ProfileState7 profileState)
            {
                this.WorkspaceName = profileState.WorkspaceName;
                // The family's press page name is exposed as TouchPageName, so this model shows
                // its current page under the same property name as the 20 model.
                this.TouchPageName = profileState.PressPageName;
            }
        }
    }

    public class NativeApplicationModel
    {
        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string ProcessName { get; set; }

        public string BundleName { get; set; }

        public string Icon { get; set; }

        public string ExecuteApplicationActionParameter { get; set; }

        public string ApplicationName { get; set; }

        /// <summary>
        /// Computed on every read rather than stored. An application counts as supported only when
        /// a non-empty application name was supplied.
        /// </summary>
        public bool IsSupported => !String.IsNullOrEmpty(this.ApplicationName);

        public NativeApplicationModel()
        {

        }

        public NativeApplicationModel(NativeApplication nativeApplication, String applicationName)
        {
            this.DisplayName = nativeApplication.DisplayName;
            this.Description = nativeApplication.Description;
            this.ProcessName = nativeApplication.ProcessName;
            this.BundleName = nativeApplication.BundleName;
            // The icon is sent as a Base64 string, and a missing icon leaves the property null
            // instead of throwing.
            this.Icon = nativeApplication.Icon?.ToBase64String();
            this.ExecuteApplicationActionParameter = nativeApplication.ExecuteApplicationActionParameter;
            // The application name is passed in separately from the native application and decides
            // IsSupported. Passing null or an empty string marks the entry as unsupported.
            this.ApplicationName = applicationName;
        }
    }

    public partial class FirmwareUpdateInfoModel
    {
        private SoftwareUpdateInfo forcedUpdate;

        public string DeviceId { get; set; }

        public string DeviceMcuId { get; set; }

        public string FirmwareVersion { get; set; }

        public SoftwareUpdateInfo AvailableUpdate { get; set; }
    }
}
