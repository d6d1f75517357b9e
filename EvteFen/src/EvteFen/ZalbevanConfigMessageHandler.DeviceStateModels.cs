/*
 * Defines data models, nested in the config message handler, that flatten device, profile,
 * application, firmware and plugin state into plain get/set properties with parameterless
 * constructors. The device-state models are built from a DeviceState: the base constructor copies
 * device identity and the active profile's names, then each derived constructor picks the same
 * profile state again and, when it has the matching ProfileState subtype, copies that subtype's
 * extra fields. NativeApplicationModel copies a NativeApplication and takes a separate application
 * name that decides IsSupported. The other models only hold what callers assign, and no instance
 * shares state with another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EvteFen.Devices.Zalbevan1Devices;
using EvteFen.Devices.Zalbevan2Devices;
using EvteFen.Devices.Zalbevan7Devices;
using Newtonsoft.Json.Linq;

namespace EvteFen
{
    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
    {
        // Model for Zalbevan device info
        public partial class ZalbevanDeviceInfo2Model : ZalbevanDeviceInfoModel
        {
            public Boolean MidiEnabled
            {
                get => this.midiEnabled;
                set => this.midiEnabled = value;
            }
            public Boolean BacklightAvailable
            {
                get => this.backlightAvailable;
                set => this.backlightAvailable = value;
            }
            public Int32 BacklightLevel
            {
                get => this.backlightLevel;
                set => this.backlightLevel = value;
            }
            /// <summary>
            /// Reads and writes the isPaired field rather than a field named after this property,
            /// so whatever else uses isPaired sees the same value.
            /// </summary>
            public Boolean VibrationAvailable
            {
                get => this.isPaired;
                set => this.isPaired = value;
            }
            /// <summary>
            /// Reads and writes the revision field, so the waveform index and that field are one
            /// stored value.
            /// </summary>
            public Int32 VibrationWaveformIndex
            {
                get => this.revision;
                set => this.revision = value;
            }

            /// <summary>
            /// A new model starts with BacklightAvailable and VibrationAvailable true, since
            /// isPaired backs the latter. MidiEnabled, BacklightLevel and VibrationWaveformIndex
            /// keep their type defaults of false and 0 until set.
            /// </summary>
            public ZalbevanDeviceInfo2Model()
            {
                this.backlightAvailable = true;
                this.isPaired = true;
            }
        }
        /// <summary>
        /// Base snapshot of one device: its type, id, serial number and mode as text, plus the
        /// names of the application, profile and mode of whichever profile state is active. The
        /// derived models add fields for specific device families on top of these.
        /// </summary>
        public class DeviceStateModel
        {
            private DeviceType deviceType;
            private String deviceId;
            private String deviceSerialNumber;
            private String deviceMode;
            private String applicationName;
            private String profileName;
            private String modeName;
            public DeviceType DeviceType
            {
                get => this.deviceType;
                set => this.deviceType = value;
            }
            public String DeviceId
            {
                get => this.deviceId;
                set => this.deviceId = value;
            }
            public String DeviceSerialNumber
            {
                get => this.deviceSerialNumber;
                set => this.deviceSerialNumber = value;
            }
            public String DeviceMode
            {
                get => this.deviceMode;
                set => this.deviceMode = value;
            }
            public String ApplicationName
            {
                get => this.applicationName;
                set => this.applicationName = value;
            }
            public String ProfileName
            {
                get => this.profileName;
                set => this.profileName = value;
            }
            public String ModeName
            {
                get => this.modeName;
                set => this.modeName = value;
            }

            /// <summary>
            /// Leaves every field at its default for callers that fill the properties themselves;
            /// all strings stay null.
            /// </summary>
            public DeviceStateModel()
            {
            }
            /// <summary>
            /// Reads deviceState.DeviceInfo directly, so a null deviceState or DeviceInfo throws
            /// before any field is set.
            /// </summary>
            public DeviceStateModel(DeviceState deviceState)
            {
                DeviceType = deviceState.DeviceInfo.Type;
                DeviceId = deviceState.DeviceInfo.DeviceId;
                DeviceSerialNumber = deviceState.DeviceInfo.SerialNumberString;
                // Stores the mode's ToString text, so the model holds a name or number string
                // rather than the mode value itself.
                DeviceMode = deviceState.DeviceMode.ToString();
                // Prefers the non-default profile state and falls back to ProfileState only when
                // the former is null. The derived constructors repeat this exact choice, so both
                // levels describe the same profile.
                ProfileState ps = deviceState.NonDefaultProfileState ?? deviceState.ProfileState;
                // With no profile state at all, the device fields above are kept and ProfileName,
                // ApplicationName and ModeName stay null.
                if (ps == null)
                {
                    return;
                }
                // Dereferences ps.Profile and ps.Application, so a profile state whose Profile or
                // Application is null throws here instead of leaving the names empty.
                ProfileName     = ps.Profile.Name;
                ApplicationName = ps.Application.Name;
                ModeName        = ps.ModeName;
            }
        }
        /// <summary>
        /// Device-state model that adds the custom-mode flag and color mode read from a
        /// ProfileState10.
        /// </summary>
        public class DeviceState10Model : DeviceStateModel
        {
            private Boolean customMode;
            private Zalbevan1ColorMode hueSatLum;
            public Boolean CustomMode
            {
                get => this.customMode;
                set => this.customMode = value;
            }
            public Zalbevan1ColorMode HueSatLum
            {
                get => this.hueSatLum;
                set => this.hueSatLum = value;
            }

            public DeviceState10Model()
            {
            }
            /// <summary>
            /// The base constructor runs first and fills the shared fields, including its early
            /// return when no profile state exists; this body then runs regardless.
            /// </summary>
            public DeviceState10Model(DeviceState10 deviceState) : base(deviceState)
            {
                // The type test runs on the state picked by ??, not on both states. Example: if
                // NonDefaultProfileState is some other ProfileState subtype and ProfileState is a
                // ProfileState10, the non-default one is picked, the test fails, and CustomMode
                // stays false and HueSatLum at its default. A null result also fails the test, so
                // this never throws on a missing profile.
                if ((deviceState.NonDefaultProfileState ?? deviceState.ProfileState) is ProfileState10 ps10)
                {
                    CustomMode = ps10.CustomMode;
                    HueSatLum = ps10.HueSatLum;
                }
            }
        }
        /// <summary>
        /// Device-state model that adds the workspace and the touch, encoder and wheel page names
        /// read from a ProfileState20.
        /// </summary>
        public class DeviceState20Model : DeviceStateModel
        {
            private String workspaceName;
            private String touchPageName;
            private String encoderPageName;
            private String wheelPageName;
            public String WorkspaceName
            {
                get => this.workspaceName;
                set => this.workspaceName = value;
            }
            public String TouchPageName
            {
                get => this.touchPageName;
                set => this.touchPageName = value;
            }
            public String EncoderPageName
            {
                get => this.encoderPageName;
                set => this.encoderPageName = value;
            }
            public String WheelPageName
            {
                get => this.wheelPageName;
                set => this.wheelPageName = value;
            }

            public DeviceState20Model()
            {
            }
            /// <summary>
            /// Same two-step build as the other derived models: shared fields from the base
            /// constructor, then the subtype fields only when the picked profile state is a
            /// ProfileState20; otherwise all four names stay null.
            /// </summary>
            public DeviceState20Model(DeviceState20 deviceState) : base(deviceState)
            {
                if ((deviceState.NonDefaultProfileState ?? deviceState.ProfileState) is ProfileState20 ps20)
                {
                    WorkspaceName    = ps20.WorkspaceName;
                    TouchPageName    = ps20.TouchPageName;
                    EncoderPageName  = ps20.EncoderPageName;
                    WheelPageName    = ps20.WheelPageName;
                }
            }
        }
        /// <summary>
        /// Device-state model that adds a workspace name and a touch page name read from a
        /// ProfileState7.
        /// </summary>
        public class DeviceState70Model : DeviceStateModel
        {
            private String workspaceName;
            private String touchPageName;
            public String WorkspaceName
            {
                get => this.workspaceName;
                set => this.workspaceName = value;
            }
            public String TouchPageName
            {
                get => this.touchPageName;
                set => this.touchPageName = value;
            }

            public DeviceState70Model()
            {
            }
            /// <summary>
            /// Takes a DeviceState7, and the subtype fields are copied only when the picked profile
            /// state is a ProfileState7; otherwise both stay null.
            /// </summary>
            public DeviceState70Model(DeviceState7 deviceState) : base(deviceState)
            {
                if ((deviceState.NonDefaultProfileState ?? deviceState.ProfileState) is ProfileState7 ps7)
                {
                    WorkspaceName = ps7.WorkspaceName;
                    // The touch page name comes from the profile's PressPageName, so the model's
                    // TouchPageName carries that value.
                    TouchPageName = ps7.PressPageName;
                }
            }
        }
        /// <summary>
        /// Describes one installed native application together with the name under which it is
        /// matched, if any. Icon holds text produced from the application's icon rather than the
        /// icon object.
        /// </summary>
        public class NativeApplicationModel
        {
            private String displayName;
            private String description;
            private String processName;
            private String bundleName;
            private String icon;
            private String executeApplicationActionParameter;
            private String applicationName;
            public String DisplayName
            {
                get => this.displayName;
                set => this.displayName = value;
            }
            public String Description
            {
                get => this.description;
                set => this.description = value;
            }
            public String ProcessName
            {
                get => this.processName;
                set => this.processName = value;
            }
            public String BundleName
            {
                get => this.bundleName;
                set => this.bundleName = value;
            }
            public String Icon
            {
                get => this.icon;
                set => this.icon = value;
            }
            public String ExecuteApplicationActionParameter
            {
                get => this.executeApplicationActionParameter;
                set => this.executeApplicationActionParameter = value;
            }
            public String ApplicationName
            {
                get => this.applicationName;
                set => this.applicationName = value;
            }
            /// <summary>
            /// Computed on every read, not stored: true only when ApplicationName is neither null
            /// nor empty, so setting ApplicationName later changes it.
            /// </summary>
            public Boolean IsSupported => !String.IsNullOrEmpty(this.ApplicationName);
            
            public NativeApplicationModel()
            {
            }
            /// <summary>
            /// applicationName is taken separately from nativeApplication, and passing null or an
            /// empty string yields a model whose IsSupported is false. A null nativeApplication
            /// throws on its first read.
            /// </summary>
            public NativeApplicationModel(NativeApplication nativeApplication, String applicationName)
            {
                DisplayName = nativeApplication.DisplayName;
                Description = nativeApplication.Description;
                ProcessName = nativeApplication.ProcessName;
                BundleName  = nativeApplication.BundleName;
                // The null-conditional call means an application without an icon gives a null Icon
                // instead of an exception.
                Icon        = nativeApplication.Icon?.ToBase64String();
                ExecuteApplicationActionParameter = nativeApplication.ExecuteApplicationActionParameter;
                ApplicationName = applicationName;
            }
        }
        
        /// <summary>
        /// Holds a device's id, MCU id and current firmware version alongside two update
        /// descriptors; the model does not relate the version to either update, and both stay null
        /// until assigned.
        /// </summary>
        public class FirmwareUpdateInfoModel
        {
            private String deviceId;
            private String deviceMcuId;
            private String firmwareVersion;
            private SoftwareUpdateInfo availableUpdate;
            private SoftwareUpdateInfo forcedUpdate;
            public String DeviceId
            {
                get => this.deviceId;
                set => this.deviceId = value;
            }
            public String DeviceMcuId
            {
                get => this.deviceMcuId;
                set => this.deviceMcuId = value;
            }
            public String FirmwareVersion
            {
                get => this.firmwareVersion;
                set => this.firmwareVersion = value;
            }
            public SoftwareUpdateInfo AvailableUpdate
            {
                get => this.availableUpdate;
                set => this.availableUpdate = value;
            }
            public SoftwareUpdateInfo ForcedUpdate
            {
                get => this.forcedUpdate;
                set => this.forcedUpdate = value;
            }
            
            public FirmwareUpdateInfoModel()
            {
            }
        }

        public partial class PluginInfoModel
        {
            /// <summary>
            /// Backing fields for the plugin description. The settable ones are written through
            /// their properties; the readonly ones further down have no setters.
            /// </summary>
            private Boolean isEnabled;
            private String name;
            /// <summary>
            /// Backs the DisplayName property; no property named after this field exists.
            /// </summary>
            private String cachedText;
            private String description;
            private String author;
            private String copyright;
            private String version;
            private String homepage;
            private String icon16x16;
            private String icon32x32;
            private String icon48x48;
            private String icon256x256;
            private PluginStatusMessage pluginStatus;
            private IEnumerable<PluginPreference> pluginPreferences;
            private PluginMode[] modes;
            private String currentLanguage;
            private String[] supportedLanguages;
            private Dictionary<String, LanguageInfoModel> languageInfo;
            private String defaultApplicationLanguage;
            private String currentApplicationLanguage;
            private String[] supportedApplicationLanguages;
            private Boolean isApplicationPlugin;
            private Boolean isAdditionalPlugin;
            private Boolean isVirtualPlugin;
            private DeviceType supportedDevices;
            private Boolean canBeUninstalled;
            /// <summary>
            /// Readonly fields can be assigned only in a constructor or field initializer of this
            /// class; with neither, they keep false or null for the life of the object.
            /// </summary>
            private readonly Boolean isAvailableInMarketplace;
            private readonly Boolean requiresAdminInstall;
            private readonly Boolean requiresAdminUninstall;
            private readonly Boolean requireApplicationCloseOnInstall;
            private readonly Boolean hasHapticMapping;
            private readonly Boolean requestsUserFeedback;
            private readonly PluginConditionInfo pluginCondition;
            public Boolean IsEnabled
            {
                get => this.isEnabled;
                set => this.isEnabled = value;
            }
            public String Name
            {
                get => this.name;
                set => this.name = value;
            }
            /// <summary>
            /// Stored in cachedText, so reading DisplayName returns exactly what was last assigned
            /// here.
            /// </summary>
            public String DisplayName
            {
                get => this.cachedText;
                set => this.cachedText = value;
            }
            public String Description
            {
                get => this.description;
                set => this.description = value;
            }
            public String Author
            {
                get => this.author;
                set => this.author = value;
            }
            public String Copyright
            {
                get => this.copyright;
                set => this.copyright = value;
            }
            public String Version
            {
                get => this.version;
                set => this.version = value;
            }
            public String Homepage
            {
                get => this.homepage;
                set => this.homepage = value;
            }
            public String Icon16x16
            {
                get => this.icon16x16;
                set => this.icon16x16 = value;
            }
            public String Icon32x32
            {
                get => this.icon32x32;
                set => this.icon32x32 = value;
            }
            public String Icon48x48
            {
                get => this.icon48x48;
                set => this.icon48x48 = value;
            }
            public String Icon256x256
            {
                get => this.icon256x256;
                set => this.icon256x256 = value;
            }
            public PluginStatusMessage PluginStatus
            {
                get => this.pluginStatus;
                set => this.pluginStatus = value;
            }
            /// <summary>
            /// Holds whatever sequence was assigned; if a lazy sequence is set, each enumeration
            /// runs it again.
            /// </summary>
            public IEnumerable<PluginPreference> PluginPreferences
            {
                get => this.pluginPreferences;
                set => this.pluginPreferences = value;
            }
            public PluginMode[] Modes
            {
                get => this.modes;
                set => this.modes = value;
            }
            public String CurrentLanguage
            {
                get => this.currentLanguage;
                set => this.currentLanguage = value;
            }
            public String[] SupportedLanguages
            {
                get => this.supportedLanguages;
                set => this.supportedLanguages = value;
            }
            /// <summary>
            /// Keyed by strings, using the Dictionary's default case-sensitive string comparison.
            /// Null until assigned, so readers must check before lookups.
            /// </summary>
            public Dictionary<String, LanguageInfoModel> LanguageInfo
            {
                get => this.languageInfo;
                set => this.languageInfo = value;
            }
            public String DefaultApplicationLanguage
            {
                get => this.defaultApplicationLanguage;
                set => this.defaultApplicationLanguage = value;
            }
            public String CurrentApplicationLanguage
            {
                get => this.currentApplicationLanguage;
                set => this.currentApplicationLanguage = value;
            }
            public String[] SupportedApplicationLanguages
            {
                get => this.supportedApplicationLanguages;
                set => this.supportedApplicationLanguages = value;
            }
            public Boolean IsApplicationPlugin
            {
                get => this.isApplicationPlugin;
                set => this.isApplicationPlugin = value;
            }
            public Boolean IsAdditionalPlugin
            {
                get => this.isAdditionalPlugin;
                set => this.isAdditionalPlugin = value;
            }
            public Boolean IsVirtualPlugin
            {
                get => this.isVirtualPlugin;
                set => this.isVirtualPlugin = value;
            }
            /// <summary>
            /// Holds a DeviceType value; the model does not check it against the DeviceType of any
            /// DeviceStateModel.
            /// </summary>
            public DeviceType SupportedDevices
            {
                get => this.supportedDevices;
                set => this.supportedDevices = value;
            }
            public Boolean CanBeUninstalled
            {
                get => this.canBeUninstalled;
                set => this.canBeUninstalled = value;
            }
            /// <summary>
            /// Get-only views of the readonly fields, so callers can read these flags but cannot
            /// change them after construction.
            /// </summary>
            public Boolean IsAvailableInMarketplace => this.isAvailableInMarketplace;
            public Boolean RequiresAdminInstall => this.requiresAdminInstall;
            public Boolean RequiresAdminUninstall => this.requiresAdminUninstall;
            public Boolean RequireApplicationCloseOnInstall => this.requireApplicationCloseOnInstall;
            public Boolean HasHapticMapping => this.hasHapticMapping;
            public Boolean RequestsUserFeedback => this.requestsUserFeedback;
            /// <summary>
            /// Returns the stored condition object as it is; the property offers no setter, but the
            /// object it returns is not copied.
            /// </summary>
            public PluginConditionInfo PluginCondition => this.pluginCondition;
        }
    }
}
