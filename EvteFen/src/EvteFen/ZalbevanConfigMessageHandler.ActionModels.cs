/*
 * Nested model types for the config message handler that turn live plugin, language, device-event
 * and action objects into plain property bags for clients and snapshots. PluginInfoModel pulls
 * data from the plugin, the library package manager and the plugin manager, and builds one
 * LanguageInfoModel per language key. LanguageInfoModel resolves a key through CultureInfo and
 * falls back to the raw key. The snapshot classes hold configuration collections and device
 * settings values captured at one moment. The wizard proxies copy device event arguments field by
 * field. ActionItemBase gives action items a weighted sort order by super group, group and display
 * name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvteFen.Devices;
using EvteFen.Devices.Zalbevan7Devices;

namespace EvteFen
{
    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
    {
        #region Public types

        // Plug-in information model.
        public partial class PluginInfoModel
        {
            /// <summary>
            /// Constructed from the plugin plus the host object, which supplies the package manager
            /// and plugin manager lookups; no state is kept after construction except the copied
            /// values.
            /// </summary>
            public PluginInfoModel(Plugin plugin, Zalbevan.EvteFen evteFen)
            {
                Name = plugin.Name;
                Version = plugin.Info.Version;
                Description = plugin.Info.Description;
                Copyright = plugin.Info.Copyright;
                Author = plugin.Info.Author;
                Homepage = plugin.Info.Homepage;
                DisplayName = plugin.Info.DisplayName;

                // Each icon that is null on the plugin info stays null here because of the
                // null-conditional call; otherwise it becomes a Base64 string.
                Icon16x16 = plugin.Info.Icon16x16?.ToBase64String();
                Icon32x32 = plugin.Info.Icon32x32?.ToBase64String();
                Icon48x48 = plugin.Info.Icon48x48?.ToBase64String();
                Icon256x256 = plugin.Info.Icon256x256?.ToBase64String();
                // The marketplace check runs on the raw plugin Name, because the localization of
                // names happens only at the end of the constructor.
                this.isAvailableInMarketplace = evteFen.LibraryPackageManager.IsPackageAvailableInMarketplace(Name);
                // The metadata lookup uses plugin.Info.Name. When no metadata is found, the five
                // install and feedback fields keep their field defaults.
                if (evteFen.PluginManager.TryGetPluginLibraryPackageMetadata(plugin.Info.Name, out var pluginLibraryPackageMetadata))
                {
                    this.requiresAdminInstall = pluginLibraryPackageMetadata.RequiresAdminInstall;
                    this.requiresAdminUninstall = pluginLibraryPackageMetadata.RequiresAdminUninstall;
                    this.requireApplicationCloseOnInstall = pluginLibraryPackageMetadata.RequireApplicationCloseOnInstall;
                    this.hasHapticMapping = pluginLibraryPackageMetadata.HasHapticMapping;
                    this.requestsUserFeedback = pluginLibraryPackageMetadata.RequestsUserFeedback;
                }

                // A plugin counts as enabled only if its own flag is set and it is not a
                // DisabledPlugin instance. A DisabledPlugin therefore always reports false.
                IsEnabled = plugin.IsEnabled && !(plugin is DisabledPlugin);

                // The condition is copied only when a plugin context exists; otherwise
                // pluginCondition keeps its default.
                if (evteFen.PluginManager.TryGetPluginContext(plugin.Name, out var pluginContext))
                {
                    this.pluginCondition = pluginContext.PluginCondition;
                }
                
                // Localize receives the host object, so the status text is resolved through it
                // rather than through the plugin's own string table.
                PluginStatus = plugin.PluginStatus.Localize(evteFen);

                PluginPreferences = plugin.PluginPreferences;
                
                // Convert plugin mode display names to service culture
                Modes = plugin.GetFlatModes()
                    .Select(m => new PluginMode(
                        m.PluginName,
                        m.Name,
                        plugin.LocalizeString(m.DisplayName),
                        plugin.LocalizeString(m.Description),
                        m.IsCustomizable,
                        m.ParentName,
                        m.GetSubModes()))
                    .ToArray();

                // Stash the plug-in localization info.
                if (!(plugin.Localization is null))
                {
                    CurrentLanguage = plugin.Localization.CurrentLanguage;
                    // ToArray copies the language sequence, so later changes to the plugin's
                    // localization list are not seen in this model.
                    SupportedLanguages = plugin.Localization.SupportedLanguages.ToArray();

                    // ToDictionary keys by the language string and throws on a duplicate key.
                    // LanguageInfo is assigned only inside this branch.
                    LanguageInfo = SupportedLanguages.ToDictionary(language => language, language => new LanguageInfoModel(language));
                    CurrentLanguage = plugin.Localization.CurrentLanguage;
                    SupportedLanguages = plugin.Localization.SupportedLanguages.ToArray();
                }

                IsApplicationPlugin = plugin.HasNoApplication == false;
                IsAdditionalPlugin = plugin.CanBeUsedAsAdditionalPlugin;

                // A virtual plugin also carries application-level languages. Each one missing from
                // LanguageInfo gets a new entry, and existing entries are left unchanged.
                if (plugin is VirtualPlugin virtualPlugin)
                {
                    IsVirtualPlugin = true;
                    DefaultApplicationLanguage = virtualPlugin.DefaultApplicationLanguage;
                    CurrentApplicationLanguage = virtualPlugin.CurrentApplicationLanguage;
                    SupportedApplicationLanguages = virtualPlugin.SupportedApplicationLanguages.ToArray();

                    foreach (var language in virtualPlugin.SupportedApplicationLanguages)
                    {
                        if (!LanguageInfo.ContainsKey(language))
                        {
                            LanguageInfo[language] = new LanguageInfoModel(language);
                        }
                    }
                }
                else
                {
                    IsVirtualPlugin = false;
                }

                // SupportedDevices is assigned by reference. CanBeUninstalled mirrors
                // IsUnloadable.
                SupportedDevices = plugin.SupportedDevices;
                CanBeUninstalled = plugin.IsUnloadable;

                // Localize plugin names/descriptions etc. after setting up localization details
                DisplayName = plugin.LocalizeString(DisplayName);
                Description = plugin.LocalizeString(Description);                
            }
        }
        
        // Language information model.
        public class LanguageInfoModel
        {
            public String Name { get; set; }

            public String DisplayName { get; set; }

            public String EnglishName { get; set; }

            public String NativeName { get; set; }

            /// <summary>
            /// Leaves all four properties null; only the string constructor fills them.
            /// </summary>
            public LanguageInfoModel()
            {
            }

            /// <summary>
            /// Name always keeps the raw key passed in, even when the culture lookup succeeds and
            /// the other three names come from a parent culture.
            /// </summary>
            public LanguageInfoModel(String name)
            {
                this.Name = name;
                try
                {
                    // Names come from the neutral language, so "de-DE" is described as its neutral
                    // language rather than the regional one. Only CultureNotFoundException is
                    // caught; a null name throws out of the constructor.
                    var culture = new CultureInfo(name);
                    // For a specific culture such as "fr-CA", Parent gives "fr", so the displayed
                    // names are those of the neutral language.
                    culture = culture.IsNeutralCulture ? culture : culture.Parent;
                    this.DisplayName = culture.DisplayName.FirstCharToUpper();
                    this.EnglishName = culture.EnglishName.FirstCharToUpper();
                    this.NativeName = culture.NativeName.FirstCharToUpper();
                }
                catch (CultureNotFoundException ex)
                {
                    // This is a plugin culture identifier that does not match any Windows culture.
                    // Just use the key as-is for all properties.
                    Tracer.Warning(ex, "Custom Culture Identifier: " + name);

                    this.DisplayName = name;
                    this.EnglishName = name;
                    this.NativeName = name;
                }
            }
        }

        #endregion

        #region Nested types

        /// <summary>
        /// Collects the names of super groups changed by a paste. The list is created with the
        /// object, so callers can add to it without a null check.
        /// </summary>
        private class PasteResult
        {
            public List<String> ModifiedSuperGroupNames { get; } = new List<String>();
        }

        /// <summary>
        /// Pairs a profile macro with its main image and an array of per-state images.
        /// </summary>
        private class ActionMacroEntry
        {
            public ApplicationProfileMacro Macro { get; set; }

            public BitmapImage Image { get; set; }

            public BitmapImage[] StateImages { get; set; }
        }

        /// <summary>
        /// Holds the action, color, mode, workspace and page collections taken from a
        /// PageModelFactory. The List and Dictionary members are references to the factory's own
        /// instances, so changes made through the factory after capture are visible here.
        /// </summary>
        private class ConfigSnapshot
        {
            public List<ActionItemModel> Actions { get; }

            public Dictionary<String, UInt32> ActionColors { get; }

            public List<ActionItemModel> ProfileActionTemplates { get; }

            public List<ProfileActionModel> ProfileActions { get; }

            public PageModel RoundPage { get; }

            public PageModel SquarePage { get; }

            public List<ModeDescriptor> Modes { get; }

            public List<WorkspaceModel> Workspaces { get; }

            public List<PageModel> TouchPages { get; }

            public List<EncoderPageModel> EncoderPages { get; }

            public List<WheelPageModel> WheelPages { get; }

            /// <summary>
            /// The constructor only assigns, with no null checks. A null member on the factory
            /// stays null in the snapshot.
            /// </summary>
            public ConfigSnapshot(PageModelFactory data)
            {
                this.Actions = data.Actions;
                this.RoundPage = data.RoundPage;
                this.SquarePage = data.SquarePage;
                this.ActionColors = data.ActionColors;
                this.ProfileActionTemplates = data.ProfileActionTemplates;
                this.ProfileActions = data.ProfileActions;
                this.Modes = data.Modes;
                this.Workspaces = data.Workspaces;
                this.TouchPages = data.TouchPages;
                this.EncoderPages = data.EncoderPages;
                this.WheelPages = data.WheelPages;
            }
        }

        /// <summary>
        /// Links a state name to its image string, file path and loaded bitmap.
        /// </summary>
        private class StateImageInfo
        {
            public String StateName { get; set; }

            public String Image { get; set; }

            public String FilePath { get; set; }

            public BitmapImage BitmapImage { get; set; }
        }

        /// <summary>
        /// Copies five scalar device settings. Because Int32 and Boolean are value types, later
        /// edits to the settings object do not change the snapshot.
        /// </summary>
        private class DeviceSettingsSnapshot
        {
            public Int32 DisplayBrightness { get; }

            public Boolean ScrollerReverseClicks { get; }

            public Boolean WheelReverseClicks { get; }

            public Int32 ScrollerClicksMultiplier { get; }

            public Int32 WheelClicksMultiplier { get; }

            public DeviceSettingsSnapshot(Zalbevan7DeviceSettings settings)
            {
                this.DisplayBrightness = settings.DisplayBrightness;
                this.ScrollerReverseClicks = settings.ScrollerReverseClicks;
                this.WheelReverseClicks = settings.WheelReverseClicks;
                this.ScrollerClicksMultiplier = settings.ScrollerClicksMultiplier;
                this.WheelClicksMultiplier = settings.WheelClicksMultiplier;
            }
        }

        /// <summary>
        /// Pairs a control id with a 32-bit color value.
        /// </summary>
        private class ControlColorInfo
        {
            public Int32 ControlId { get; set; }

            public UInt32 Color { get; set; }
        }
        
        // Proxy class for serialization of device button events to wizard clients
        public class WizardDeviceButtonEventModel
        {
            public String DeviceId { get; set; }

            public Int32 ControlId { get; set; }

            public Boolean IsPressed { get; set; }

            public Boolean IsLongPress { get; set; }

            public Int32 PressDuration { get; set; }
        }
        
        // Proxy class for serialization of device encoder events to wizard clients
        public class WizardDeviceEncoderEventModel
        {
            public String DeviceId { get; set; }

            public Int32 ControlId { get; set; }

            public Int32 Clicks { get; set; }

            /// <summary>
            /// Copies the device id, control id and click count straight from the event arguments
            /// without changing them.
            /// </summary>
            public WizardDeviceEncoderEventModel(DeviceEncoderEventArgs eventArgs)
            {
                this.DeviceId = eventArgs.DeviceId;
                this.ControlId = eventArgs.ControlId;
                this.Clicks = eventArgs.Clicks;
            }
        }
        
        // Proxy class for serialization of device touch events to wizard clients
        public class WizardDeviceTouchEventModel
        {
            public String DeviceId { get; set; }

            public Int32 ControlId { get; set; }

            public String EventType { get; set; }

            public Int32 FingerNumber { get; set; }

            public Int32 X { get; set; }

            public Int32 Y { get; set; }

            public Int32 DeltaX { get; set; }

            public Int32 DeltaY { get; set; }

            public WizardDeviceTouchEventModel(DeviceTouchEventArgs eventArgs)
            {
                this.DeviceId = eventArgs.DeviceId;
                this.ControlId = eventArgs.ControlId;
                // EventType is sent as the string form of the event's type value, not as its
                // underlying number.
                this.EventType = eventArgs.EventType.ToString();
                this.FingerNumber = eventArgs.FingerNumber;
                this.X = eventArgs.X;
                this.Y = eventArgs.Y;
                this.DeltaX = eventArgs.DeltaX;
                this.DeltaY = eventArgs.DeltaY;
            }
        }

        /// <summary>
        /// Base for listed actions. It adds grouping, command, device and visibility data to
        /// ActionInfoBase and defines the sort order of action items.
        /// </summary>
        private abstract class ActionItemBase : ActionInfoBase, IComparable<ActionItemBase>
        {
            public String GroupName { get; set; }
            
            public String SuperGroupName { get; }

            public Boolean IsCommand { get; }

            public String[] ModeNames { get; }

            public Boolean IsHidden { get; }

            protected ActionItemBase(ActionString modes, String name, String displayName, String groupName, String parameter, Boolean isCommand, IEnumerable<String> supportedDevices, Boolean isHidden)
                : base(modes.ToString(), name, displayName)
            {
                this.GroupName = groupName;

                // Macro actions, matched by action name against the generic macro name, always go
                // to the fixed macro super group. Any other action has its super group derived
                // from its modes and parameter.
                this.SuperGroupName = modes.ActionName.EqualsNoCase(Zalbevan.GenericActions.MacroName) ?
                    Zalbevan.GenericActions.MacroSuperGroupName : SuperGroups.GetSuperGroupName(modes, parameter);

                this.IsCommand = isCommand;
                // ModeNames stores the supported-devices sequence as an array, or null when that
                // sequence is null.
                this.ModeNames = supportedDevices?.ToArray();
                this.IsHidden = isHidden;
            }

            /// <summary>
            /// Orders items by a weighted sum of three name comparisons. If each comparison returns
            /// only -1, 0 or 1, the super group decides the sign. For example, super groups -1,
            /// groups +1 and display names +1 give -18 + 9 + 1 = -8, so this item sorts first.
            /// </summary>
            public Int32 CompareTo(ActionItemBase other)
            {
                return 0
                    + (0
                    + 18 * this.SuperGroupName.CompareToNoCase(other.SuperGroupName)
                    + 9 * this.GroupName.CompareToNoCase(other.GroupName)
                    + 1 * this.DisplayName.CompareToNoCase(other.DisplayName)
                    );
            }
        }

        private abstract partial class ActionItemModel : ActionItemBase
        {
            private Boolean editorEnabledFlag;

            private String editorNote;

            private Boolean editorVisibleFlag;

            private String externalEditorUrlValue;

            private String actionLabel;

            /// <summary>
            /// Holds the editor controls for the action as a lazily typed sequence. Nothing in
            /// these members enumerates it.
            /// </summary>
            private IEnumerable<ActionEditorControlBase> actionEditorControls;

            /// <summary>
            /// IsProfileAction reads and writes the editorEnabledFlag field. Only code inside this
            /// class can set it.
            /// </summary>
            public Boolean IsProfileAction
            {
                get => this.editorEnabledFlag;
                private set => this.editorEnabledFlag = value;
            }

            /// <summary>
            /// ProfileActionType is stored in the editorNote field and can be set only privately.
            /// </summary>
            public String ProfileActionType
            {
                get => this.editorNote;
                private set => this.editorNote = value;
            }

            /// <summary>
            /// ExternalEditorEnabled uses the editorVisibleFlag field, and unlike the other two
            /// properties, derived classes can set it.
            /// </summary>
            public Boolean ExternalEditorEnabled
            {
                get => this.editorVisibleFlag;
                protected set => this.editorVisibleFlag = value;
            }
        }

        #endregion
    }
}
