/*
 * Turns device state, native applications, firmware update data and plugin information into flat
 * objects made of plain properties. Each device model constructor first runs the base
 * DeviceStateModel constructor, which copies the device identity and the profile names. It then
 * reads the same chosen profile state and adds extra fields only when that state has its own
 * device-specific type. Every model also has a parameterless constructor so an empty instance can
 * be filled in later. PluginInfoModel builds a plugin that could not load by chaining to a private
 * constructor and then overwriting the status fields. ProfileContextWrapper exposes its own
 * collections directly.
 */
using System;
using System.Collections.Generic;
using EvteFen.Devices.Zalbevan1Devices;
using EvteFen.Devices.Zalbevan2Devices;
using EvteFen.Devices.Zalbevan7Devices;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    public partial class ZalbevanWebSocketServer
    {
        #region Device Model

        public partial class DeviceStateModel
        {
            public String ApplicationName
            {
                get => this.applicationName;
                set => this.applicationName = value;
            }

            /// <summary>
            /// The value is stored in the deviceVersion field, so anything that reads or writes
            /// that field sees the profile name.
            /// </summary>
            public String ProfileName
            {
                get => this.deviceVersion;
                set => this.deviceVersion = value;
            }

            /// <summary>
            /// The value is stored in the deviceStatus field, so that field holds the mode name.
            /// </summary>
            public String ModeName
            {
                get => this.deviceStatus;
                set => this.deviceStatus = value;
            }

            /// <summary>
            /// Leaves every property at its default so the caller can set properties one by one
            /// after creating the object.
            /// </summary>
            public DeviceStateModel()
            {
            }

            /// <summary>
            /// Device identity is copied even when there is no profile state; in that case only the
            /// three profile-related names stay null.
            /// </summary>
            public DeviceStateModel(DeviceState deviceState)
            {
                this.DeviceType = deviceState.DeviceInfo.Type;
                this.DeviceId = deviceState.DeviceInfo.DeviceId;
                this.DeviceSerialNumber = deviceState.DeviceInfo.SerialNumberString;
                this.DeviceMode = deviceState.DeviceMode.ToString();

                // A non-default profile state takes priority. If both NonDefaultProfileState and
                // ProfileState are set, the names come from the non-default one. If both are null,
                // nothing is copied.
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
                // Chooses the profile state the same way the base constructor does, then
                // type-tests it. If the non-default state is set but is not a ProfileState10, the
                // regular ProfileState is not checked, and CustomMode and HueSatLum keep their
                // defaults (false and the default value).
                if ((deviceState.NonDefaultProfileState ?? deviceState.ProfileState) is ProfileState10 profileState)
                {
                    this.CustomMode = profileState.CustomMode;
                    this.HueSatLum = profileState.HueSatLum;
                }
            }
        }

        public class DeviceState20Model : DeviceStateModel
        {
            public String WorkspaceName { get; set; }

            public String TouchPageName { get; set; }

            public String EncoderPageName { get; set; }

            public String WheelPageName { get; set; }

            public DeviceState20Model()
            {
            }

            public DeviceState20Model(DeviceState20 deviceState) : base(deviceState)
            {
                // Same choice and type test as the base. If the chosen state is null or is not a
                // ProfileState20, all four page and workspace names stay null.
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
            public String WorkspaceName { get; set; }
            public String TouchPageName { get; set; }
            public DeviceState70Model()
            {
            }

            public DeviceState70Model(DeviceState7 deviceState) : base(deviceState)
            {
                // If the chosen state is not a ProfileState7, WorkspaceName and TouchPageName stay
                // null.
                if ((deviceState.NonDefaultProfileState ?? deviceState.ProfileState) is ProfileState7 profileState)
                {
                    this.WorkspaceName = profileState.WorkspaceName;
                    // This device type names its page a press page, so that name is reported
                    // through TouchPageName.
                    this.TouchPageName = profileState.PressPageName;
                }
            }
        }

        #endregion
       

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
            /// True only for a non-empty application name. A null or "" name passed to the
            /// constructor makes the application unsupported.
            /// </summary>
            public Boolean IsSupported => !String.IsNullOrEmpty(this.ApplicationName);

            public NativeApplicationModel()
            {
            }

            public NativeApplicationModel(NativeApplication nativeApplication, String applicationName)
            {
                this.DisplayName = nativeApplication.DisplayName;
                this.Description = nativeApplication.Description;
                this.ProcessName = nativeApplication.ProcessName;
                this.BundleName = nativeApplication.BundleName;
                // Null when the application has no icon; otherwise the icon is sent as a Base64
                // string.
                this.Icon = nativeApplication.Icon?.ToBase64String();
                this.ExecuteApplicationActionParameter = nativeApplication.ExecuteApplicationActionParameter;
                this.ApplicationName = applicationName;
            }
        }

        /// <summary>
        /// Holds data only, with no constructor logic. Every property stays null until someone sets
        /// it.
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

            public Boolean WillBeEnabledAtNextStartup { get; set; }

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
            public Boolean IsApplicationPlugin { get; set;}
            public Boolean IsAdditionalPlugin { get; set;}

            public DeviceType SupportedDevices { get; set; }

            public Boolean CanBeUninstalled { get; set; }

            /// <summary>
            /// These flags have no setter, so only a constructor can give them a value. The private
            /// constructor sets them, and they stay false if it doesn't.
            /// </summary>
            public Boolean IsAvailableInMarketplace { get; }
            public Boolean RequiresAdminInstall { get; }
            public Boolean RequiresAdminUninstall { get; }
            public Boolean RequireApplicationCloseOnInstall { get; }

            public Boolean RequestsUserFeedback { get; }

            /// <summary>
            /// Describes a plugin that failed to load. The shared fields are filled first by the
            /// chained constructor, then disabled status, an error message and empty collections
            /// replace them. WillBeEnabledAtNextStartup is false only when the crash checker
            /// reports a crash for this plugin's file path.
            /// </summary>
            public PluginInfoModel(DisabledPlugin plugin, EvteFen evteFen) : this(plugin.Info, evteFen)
            {
                this.IsEnabled = false;
                this.WillBeEnabledAtNextStartup = !PluginCrashChecker.DidPluginCrash(plugin.FilePath);
                this.PluginStatus = new PluginStatusMessage(plugin.Name, Zalbevan.PluginStatus.Error, "Could not load the plugin!");
                // Empty arrays are used instead of null, so anything that loops over these
                // collections still works.
                this.PluginPreferences = Array.Empty<PluginPreference>();
                this.Modes = Array.Empty<PluginMode>();
                this.CanBeUninstalled = false;
            }

            /// <summary>
            /// Private, so it can only be reached by chaining from another constructor of this
            /// class.
            /// </summary>
            private PluginInfoModel(PluginInfo info, EvteFen evteFen)
            {
                this.Name = info.Name;
                this.DisplayName = info.DisplayName;
                this.Description = info.Description;
                this.Author = info.Author;
                this.Copyright = info.Copyright;
                this.Version = info.Version;
                this.Homepage = info.Homepage;

                // Each icon size is converted on its own. A missing size gives a null string and
                // does not affect the other sizes.
                this.Icon16x16 = info.Icon16x16?.ToBase64String();
                this.Icon32x32 = info.Icon32x32?.ToBase64String();
                this.Icon48x48 = info.Icon48x48?.ToBase64String();
                this.Icon256x256 = info.Icon256x256?.ToBase64String();

                // Uses Name, which was set just above from info.Name, so this line must stay after
                // that assignment.
                this.IsAvailableInMarketplace = evteFen.LibraryPackageManager.IsPackageAvailableInMarketplace(this.Name);


                // If no library package metadata is found for the plugin name, the four
                // install-related flags stay false.
                if (evteFen.PluginManager.TryGetPluginLibraryPackageMetadata(info.Name, out var pluginLibraryMetadata))
                {
                    this.RequiresAdminInstall = pluginLibraryMetadata.RequiresAdminInstall;
                    this.RequiresAdminUninstall = pluginLibraryMetadata.RequiresAdminUninstall;
                    this.RequireApplicationCloseOnInstall = pluginLibraryMetadata.RequireApplicationCloseOnInstall;
                    this.RequestsUserFeedback = pluginLibraryMetadata.RequestsUserFeedback;
                }
            }
        }

        private class PasteResult
        {
            /// <summary>
            /// The list is created once and has no setter. Callers add names to this same list
            /// rather than replacing it.
            /// </summary>
            public List<String> ModifiedSuperGroupNames { get; } = new List<String>();
        }

        /// <summary>
        /// Keeps a copied macro together with its main image and one image per state, so a later
        /// paste can restore all of them.
        /// </summary>
        private class CopiedMacro
        {
            public ApplicationProfileMacro Macro { get; set; }

            public BitmapImage Image { get; set; }

            public BitmapImage[] StateImages { get; set; }
        }

        private partial class ProfileContextWrapper
        {
            /// <summary>
            /// Each collection field is readonly and created where it is declared, so it is never
            /// null. It always refers to the same instance for the life of the wrapper.
            /// </summary>
            private readonly List<Action2> actions = new List<Action2>();

            private readonly Dictionary<String, UInt32> actionColors = new Dictionary<String, UInt32>();

            private readonly List<Action2> profileActionTemplates = new List<Action2>();

            private readonly List<ProfileActionModel> profileActions = new List<ProfileActionModel>();

            /// <summary>
            /// Readonly with no initializer here, so it stays null unless a constructor assigns it.
            /// </summary>
            private readonly TouchPageModel roundPage;

            private readonly TouchPageModel squarePage;

            private readonly List<ModeModel> modes = new List<ModeModel>();

            private readonly List<WorkspaceModel> workspaces = new List<WorkspaceModel>();

            private readonly List<TouchPageModel> touchPages = new List<TouchPageModel>();

            private readonly List<EncoderPageModel> encoderPages = new List<EncoderPageModel>();

            private readonly List<WheelPageModel> wheelPages = new List<WheelPageModel>();

            /// <summary>
            /// These properties return the live collections, not copies, so anything a caller adds
            /// or removes changes the wrapper's own state.
            /// </summary>
            public List<Action2> Actions => this.actions;

            public Dictionary<String, UInt32> ActionColors => this.actionColors;

            public List<Action2> ProfileActionTemplates => this.profileActionTemplates;

            public List<ProfileActionModel> ProfileActions => this.profileActions;

            public TouchPageModel RoundPage => this.roundPage;

            public TouchPageModel SquarePage => this.squarePage;

            public List<ModeModel> Modes => this.modes;

            public List<WorkspaceModel> Workspaces => this.workspaces;

            public List<TouchPageModel> TouchPages => this.touchPages;

            public List<EncoderPageModel> EncoderPages => this.encoderPages;

            public List<WheelPageModel> WheelPages => this.wheelPages;
        }
    }
}
