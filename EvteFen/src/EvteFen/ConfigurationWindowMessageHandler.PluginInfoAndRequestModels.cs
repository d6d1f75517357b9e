/*
 * Nested data models for ConfigurationWindowMessageHandler that carry plugin, language,
 * device-setting, profile-layout, clipboard and wizard-event data in and out of configuration
 * window messages. PluginInfoModel builds the richest one: it reads the plugin's own info and
 * state, asks the EvteFen library package manager and plugin manager for marketplace,
 * package-metadata and context details, and then localizes strings, modes and languages through
 * the plugin. LanguageInfoModel turns a culture name into display names and falls back to the raw
 * name when the culture is unknown. Most other classes are either read-only snapshots filled once
 * in a constructor or plain settable property bags.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan7Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        public partial class PluginInfoModel
        {
            /// <summary>
            /// Gathers everything the configuration window shows about one plugin; the raw
            /// DisplayName and Description copied first are later passed through the plugin's
            /// LocalizeString and overwritten, so that order must be kept.
            /// </summary>
            public PluginInfoModel(Plugin plugin, EvteFen evteFen)
            {
                this.Name = plugin.Name;
                this.DisplayName = plugin.Info.DisplayName;
                this.Description = plugin.Info.Description;
                this.Author = plugin.Info.Author;
                this.Copyright = plugin.Info.Copyright;
                this.Version = plugin.Info.Version;
                this.Homepage = plugin.Info.Homepage;
                // Each missing icon yields null through the null-conditional call instead of
                // throwing.
                this.Icon16x16 = plugin.Info.Icon16x16?.ToBase64String();
                this.Icon32x32 = plugin.Info.Icon32x32?.ToBase64String();
                this.Icon48x48 = plugin.Info.Icon48x48?.ToBase64String();
                this.Icon256x256 = plugin.Info.Icon256x256?.ToBase64String();

                // Marketplace availability is looked up by the plugin's Name.
                this.isAvailableInMarketplace = evteFen.LibraryPackageManager.IsPackageAvailableInMarketplace(this.Name);

                // Package metadata is keyed by plugin.Info.Name; when no metadata is found, the
                // install, uninstall, haptic and feedback flags keep their default values.
                if (evteFen.PluginManager.TryGetPluginLibraryPackageMetadata(plugin.Info.Name, out PluginLibraryPackageMetadata pluginLibraryPackageMetadata))
                {
                    this.adminInstallRequired = pluginLibraryPackageMetadata.RequiresAdminInstall;
                    this.adminUninstallRequired = pluginLibraryPackageMetadata.RequiresAdminUninstall;
                    this.appCloseOnInstall = pluginLibraryPackageMetadata.RequireApplicationCloseOnInstall;
                    this.hapticMappingSupported = pluginLibraryPackageMetadata.HasHapticMapping;
                    this.requestsUserFeedback = pluginLibraryPackageMetadata.RequestsUserFeedback;
                }

                // A plugin whose IsEnabled flag is true is still reported as disabled when it is a
                // DisabledPlugin instance.
                this.IsEnabled = plugin.IsEnabled && plugin is not DisabledPlugin;

                // The condition is only filled in when the plugin manager has a context for this
                // plugin; otherwise it stays unset.
                if (evteFen.PluginManager.TryGetPluginContext(plugin.Name, out PluginContext pluginContext))
                {
                    this.conditionInfo = pluginContext.PluginCondition;
                }

                this.PluginStatus = plugin.PluginStatus.Localize(evteFen);
                // LocalizeString takes the raw strings copied above as input, which is why they
                // are read from plugin.Info before this point.
                this.DisplayName = plugin.LocalizeString(this.DisplayName);
                this.Description = plugin.LocalizeString(this.Description);
                this.PluginPreferences = plugin.PluginPreferences;
                // The mode tree is flattened and each mode is rebuilt with localized display name
                // and description, while ParentName and the sub-modes are kept so the window can
                // still see the hierarchy.
                this.Modes = plugin.GetFlatModes().Select(pm => new PluginMode(pm.PluginName, pm.Name, plugin.LocalizeString(pm.DisplayName), plugin.LocalizeString(pm.Description), pm.IsCustomizable, pm.ParentName, pm.GetSubModes())).ToArray();

                // Language fields are only set for plugins that have Localization; for others they
                // keep their defaults.
                if (plugin.Localization != null)
                {
                    this.CurrentLanguage = plugin.Localization.CurrentLanguage;
                    this.SupportedLanguages = plugin.Localization.SupportedLanguages.ToArray();
                    // One LanguageInfoModel per supported language; ToDictionary throws
                    // ArgumentException if the supported languages contain the same name twice.
                    this.LanguageInfo = this.SupportedLanguages.ToDictionary(l => l, l => new LanguageInfoModel(l));
                    this.CurrentLanguage = plugin.Localization.CurrentLanguage;
                    this.SupportedLanguages = plugin.Localization.SupportedLanguages.ToArray();
                }

                // Inverts HasNoApplication, so a plugin counts as an application plugin unless it
                // declares it has no application.
                this.IsApplicationPlugin = plugin.HasNoApplication == false;

                this.IsAdditionalPlugin = plugin.CanBeUsedAsAdditionalPlugin;

                // Virtual plugins also report application languages, which are merged into
                // LanguageInfo.
                if (plugin is VirtualPlugin virtualPlugin)
                {
                    this.IsVirtualPlugin = true;
                    this.DefaultApplicationLanguage = virtualPlugin.DefaultApplicationLanguage;
                    this.CurrentApplicationLanguage = virtualPlugin.CurrentApplicationLanguage;
                    this.SupportedApplicationLanguages = virtualPlugin.SupportedApplicationLanguages.ToArray();

                    foreach (String supportedApplicationLanguage in virtualPlugin.SupportedApplicationLanguages)
                    {
                        // Only languages not already present are added, so entries built from the
                        // plugin's own languages win; for plugin languages "en","de" and
                        // application languages "de","fr" the map ends with en, de and fr, with de
                        // created once.
                        if (!this.LanguageInfo.ContainsKey(supportedApplicationLanguage))
                        {
                            this.LanguageInfo[supportedApplicationLanguage] = new LanguageInfoModel(supportedApplicationLanguage);
                        }
                    }
                }
                else
                {
                    this.IsVirtualPlugin = false;
                }

                this.SupportedDevices = plugin.SupportedDevices;
                // Uninstall is offered exactly when the plugin can be unloaded.
                this.CanBeUninstalled = plugin.IsUnloadable;
            }
        }

        /// <summary>
        /// Display data for one language name, built from .NET culture information.
        /// </summary>
        public class LanguageInfoModel
        {
            public String Name { get; set; }

            public String DisplayName { get; set; }

            public String EnglishName { get; set; }

            public String NativeName { get; set; }

            /// <summary>
            /// Leaves every property null.
            /// </summary>
            public LanguageInfoModel()
            {

            }

            /// <summary>
            /// Name is stored as given even when it is not a known culture.
            /// </summary>
            public LanguageInfoModel(String name)
            {
                this.Name = name;

                try
                {
                    // The CultureInfo constructor throws CultureNotFoundException for names it
                    // does not recognize, which the catch below handles.
                    CultureInfo parentCulture = new CultureInfo(name);
                    // A specific culture is replaced by its parent, so "de-DE" is described as
                    // "de" and the names show the language without its region.
                    parentCulture = parentCulture.IsNeutralCulture ? parentCulture : parentCulture.Parent;
                    this.DisplayName = parentCulture.DisplayName.FirstCharToUpper();
                    this.EnglishName = parentCulture.EnglishName.FirstCharToUpper();
                    this.NativeName = parentCulture.NativeName.FirstCharToUpper();
                }
                catch (CultureNotFoundException ex)
                {
                    // After logging, the raw name is used for all three display fields so the
                    // language still appears in lists.
                    Tracer.Warning(ex, "Culture not found '" + name + "'");
                    this.DisplayName = name;
                    this.EnglishName = name;
                    this.NativeName = name;
                }
            }
        }

        /// <summary>
        /// Read-only snapshot of the device settings taken at construction; later changes to the
        /// source settings object are not reflected here.
        /// </summary>
        private class DeviceSettingsModel
        {
            private readonly Int32 brightnessLevel;

            private readonly Boolean scrollerReverse;

            private readonly Boolean wheelReverse;

            private readonly Int32 scrollerMultiplier;

            private readonly Int32 wheelMultiplier;

            public Int32 DisplayBrightness => this.brightnessLevel;

            public Boolean ScrollerReverseClicks => this.scrollerReverse;

            public Boolean WheelReverseClicks => this.wheelReverse;

            public Int32 ScrollerClicksMultiplier => this.scrollerMultiplier;

            public Int32 WheelClicksMultiplier => this.wheelMultiplier;

            /// <summary>
            /// Every value copied is an Int32 or Boolean, so the snapshot shares no state with the
            /// settings object.
            /// </summary>
            public DeviceSettingsModel(Zalbevan7DeviceSettings zalbevan7DeviceSettings)
            {
                this.brightnessLevel = zalbevan7DeviceSettings.DisplayBrightness;
                this.wheelReverse = zalbevan7DeviceSettings.WheelReverseClicks;
                this.scrollerReverse = zalbevan7DeviceSettings.ScrollerReverseClicks;
                this.scrollerMultiplier = zalbevan7DeviceSettings.ScrollerClicksMultiplier;
                this.wheelMultiplier = zalbevan7DeviceSettings.WheelClicksMultiplier;
            }
        }

        private partial class FolderModel : ActionInfoBase
        {
            private readonly List<ProfileControlModel> controls;

            /// <summary>
            /// Returns the same list instance held in the field, so callers can modify its
            /// contents.
            /// </summary>
            public List<ProfileControlModel> Controls => this.controls;
        }

        private class ProfileControlModel
        {
            private readonly Int32 controlId;

            private readonly String pressAction;

            private readonly FolderModel folderPage;

            public Int32 Id => this.controlId;

            public String PressAction => this.pressAction;

            public FolderModel Folder => this.folderPage;

            /// <summary>
            /// The control id and press action are copied directly, and the folder is resolved from
            /// the profile and layout.
            /// </summary>
            public ProfileControlModel(ProfileLayoutControl7 control, ApplicationProfile profile, ProfileLayout7 layout)
            {
                this.controlId = control.ControlId;
                this.pressAction = control.PressAction;
                // Folder stays null unless TryGetFolderPage finds a page for this control in the
                // given layout.
                this.folderPage = profile.TryGetFolderPage(layout, control, out ProfileLayoutPage7 page) ? new FolderModel(page, profile, layout) : null;
            }
        }

        /// <summary>
        /// Immutable id and name pair, fixed in the constructor.
        /// </summary>
        private class IdNamePair
        {
            private readonly String identifier;

            private readonly String label;

            public String Id => this.identifier;

            public String Name => this.label;

            public IdNamePair(String id, String name)
            {
                this.identifier = id;
                this.label = name;
            }
        }

        /// <summary>
        /// Action parameters paired with the single icon to use for the action.
        /// </summary>
        private class ActionSettingsModel
        {
            public Dictionary<String, String> ActionParameters { get; set; }

            public ActionIcon ActionIcon { get; set; }
        }

        /// <summary>
        /// Same parameters as ActionSettingsModel but with a map of named icons instead of one.
        /// </summary>
        private class ActionIconMapModel
        {
            public Dictionary<String, String> ActionParameters { get; set; }

            public Dictionary<String, ActionIcon> ActionIcons { get; set; }
        }

        private class PasteResult
        {
            public List<String> ModifiedSuperGroupNames => this.modifiedSuperGroups;

            /// <summary>
            /// The list is created with the object and the field is readonly, so callers add names
            /// to it rather than replace it.
            /// </summary>
            private readonly List<String> modifiedSuperGroups = new List<String>();
        }

        /// <summary>
        /// A macro held together with its image and per-state images.
        /// </summary>
        private class CopiedMacro
        {
            public ApplicationProfileMacro Macro { get; set; }

            public BitmapImage Image { get; set; }

            public BitmapImage[] StateImages { get; set; }
        }

        private class MessageResult
        {
            private readonly ApplicationProfileInfo profileInfo;

            private readonly List<ActionModel> actions;

            private readonly Dictionary<String, UInt32> actionColors;

            private readonly List<ActionModel> profileActionTemplates;
            
            private readonly List<ProfileActionModel> profileActions;

            private readonly TouchPageModel roundPage;

            private readonly TouchPageModel squarePage;

            private readonly List<ProfileMode> modes;

            private readonly List<WorkspaceModel> workspaces;

            private readonly List<TouchPageModel> touchPages;

            private readonly List<EncoderPageModel> encoderPages;

            private readonly List<WheelPageModel> wheelPages;

            public ApplicationProfileInfo ProfileInfo => this.profileInfo;

            public List<ActionModel> Actions => this.actions;

            public Dictionary<String, UInt32> ActionColors => this.actionColors;

            public List<ActionModel> ProfileActionTemplates => this.profileActionTemplates;

            public List<ProfileActionModel> ProfileActions => this.profileActions;

            public TouchPageModel RoundPage => this.roundPage;

            public TouchPageModel SquarePage => this.squarePage;

            public List<ProfileMode> Modes => this.modes;

            public List<WorkspaceModel> Workspaces => this.workspaces;

            public List<TouchPageModel> TouchPages => this.touchPages;

            public List<EncoderPageModel> EncoderPages => this.encoderPages;

            public List<WheelPageModel> WheelPages => this.wheelPages;

            /// <summary>
            /// Field assignment copies references only, so the lists, dictionary and page models
            /// are shared with the PageModelFactory and any later change to their contents shows up
            /// here too.
            /// </summary>
            public MessageResult(PageModelFactory profileModel)
            {
                this.profileInfo = profileModel.ProfileInfo;
                this.actions = profileModel.Actions;
                this.actionColors = profileModel.ActionColors;
                this.profileActionTemplates = profileModel.ProfileActionTemplates;
                this.profileActions = profileModel.ProfileActions;
                this.roundPage = profileModel.RoundPage;
                this.squarePage = profileModel.SquarePage;
                this.modes = profileModel.Modes;
                this.workspaces = profileModel.Workspaces;
                this.touchPages = profileModel.TouchPages;
                this.encoderPages = profileModel.EncoderPages;
                this.wheelPages = profileModel.WheelPages;
            }
        }

        /// <summary>
        /// A multi-command macro sent together with the icons for its actions.
        /// </summary>
        private class MacroMultiCommandRequest
        {
            public ApplicationProfileMacroMultiCommand Macro { get; set; }

            public Dictionary<String, ActionIcon> ActionIcons { get; set; }
        }

        /// <summary>
        /// Generic over the macro type so one shape serves every ApplicationProfileMacro subclass.
        /// </summary>
        private class MacroActionModel<TMacro>
            where TMacro : ApplicationProfileMacro
        {
            public TMacro Macro { get; set; }

            public ActionIcon ActionIcon { get; set; }
        }

        /// <summary>
        /// Image data for one named action state, given as an image string, a file path and a
        /// bitmap.
        /// </summary>
        private class ActionImageModel
        {
            public String StateName { get; set; }

            public String Image { get; set; }

            public String FilePath { get; set; }

            public BitmapImage BitmapImage { get; set; }
        }

        /// <summary>
        /// Assigns a color value to a control id.
        /// </summary>
        private class ControlColorModel
        {
            public Int32 ControlId { get; set; }

            public UInt32 Color { get; set; }
        }

        /// <summary>
        /// Button event data for the wizard, including whether the press is a long press and how
        /// long it lasted.
        /// </summary>
        public class WizardDeviceButtonEventModel
        {
            public String DeviceId { get; set; }

            public Int32 ControlId { get; set; }

            public Boolean IsPressed { get; set; }

            public Boolean IsLongPress { get; set; }

            public Int32 PressDuration { get; set; }
        }

        public class WizardDeviceEncoderEventModel
        {
            public String DeviceId { get; set; }

            public Int32 ControlId { get; set; }

            public Int32 Clicks { get; set; }

            /// <summary>
            /// Copies the device id, control id and click count from the encoder event arguments;
            /// nothing keeps a reference to the event object itself.
            /// </summary>
            public WizardDeviceEncoderEventModel(DeviceEncoderEventArgs eventArgs)
            {
                this.DeviceId = eventArgs.DeviceId;
                this.ControlId = eventArgs.ControlId;
                this.Clicks = eventArgs.Clicks;
            }
        }

        public partial class WizardDeviceTouchEventModel
        {
            /// <summary>
            /// The touch data lives in private fields, and DeviceId is the only property settable
            /// from outside.
            /// </summary>
            private Int32 controlId;

            private String eventType;

            private Int32 fingerNumber;

            private Int32 positionX;

            private Int32 positionY;

            private Int32 deltaX;

            private Int32 deltaY;

            public String DeviceId { get; set; }
        }
    }
}
