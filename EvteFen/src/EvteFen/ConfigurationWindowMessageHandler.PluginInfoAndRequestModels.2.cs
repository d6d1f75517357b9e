/*
 * Defines the data models that the configuration window handler sends and receives about plugins,
 * languages, device settings, profile layouts and actions. Most models are filled once from a
 * source object in their constructor and then only read, such as plugin info, device settings,
 * profile controls and profile data responses. Request and record types instead expose settable
 * properties over private fields. Plugin info is built by chaining constructors: shared fields
 * come from the plugin's info, then the disabled-plugin constructor overrides the state fields.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;

using EvteFen.Devices.Zalbevan7Devices;

using Newtonsoft.Json;

public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
{
    #region ActionsEditor model

    public partial class FirmwareUpdateInfoModel
    {
        /// <summary>
        /// Reads and writes the forcedUpdate field directly, with no check or copy.
        /// </summary>
        public SoftwareUpdateInfo ForcedUpdate
        {
            get => this.forcedUpdate;
            set => this.forcedUpdate = value;
        }
    }

    public class PluginInfoModel
    {
        public bool IsEnabled { get; set; }

        public bool WillBeEnabledAtNextStartup { get; set; }

        /// <summary>
        /// Gets or sets the name of the plugin.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Gets or sets the display name of the plugin.
        /// </summary>
        public String DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the description of the plugin.
        /// </summary>
        public String Description { get; set; }

        /// <summary>
        /// Gets or sets the author of the plugin.
        /// </summary>
        public String Author { get; set; }

        /// <summary>
        /// Gets or sets the copyright of the plugin.
        /// </summary>
        public String Copyright { get; set; }

        /// <summary>
        /// Gets or sets the version of the plugin.
        /// </summary>
        public String Version { get; set; }

        /// <summary>
        /// Gets or sets the plugin homepage.
        /// </summary>
        public String Homepage { get; set; }

        /// <summary>
        /// Gets or sets the 16x16 pixel (Base64-encoded) icon of the plugin.
        /// </summary>
        public String Icon16x16 { get; set; }

        /// <summary>
        /// Gets or sets the 32x32 pixel (Base64-encoded) icon of the plugin.
        /// </summary>
        public String Icon32x32 { get; set; }

        /// <summary>
        /// Gets or sets the 48x48 pixel (Base64-encoded) icon of the plugin.
        /// </summary>
        public String Icon48x48 { get; set; }

        /// <summary>
        /// Gets or sets the 256x256 pixel (Base64-encoded) icon of the plugin.
        /// </summary>
        public String Icon256x256 { get; set; }

        /// <summary>
        /// Gets or sets the status of the plugin.
        /// </summary>
        public PluginStatusMessage PluginStatus { get; set; }

        /// <summary>
        /// Gets or sets the plugin preferences.
        /// </summary>
        public IEnumerable<PluginPreference> PluginPreferences { get; set; }

        /// <summary>
        /// Gets or sets the plugin modes.
        /// </summary>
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
        /// These get-only flags can be set only in the constructor; the package flags stay false
        /// when no package metadata is found.
        /// </summary>
        public Boolean IsAvailableInMarketplace { get; }
        public Boolean RequiresAdminInstall { get; }
        public Boolean RequiresAdminUninstall { get; }
        public Boolean RequireApplicationCloseOnInstall { get; }

        public Boolean HasHapticMapping { get; }
        public Boolean RequestsUserFeedback { get; }

        /// <summary>
        /// Chains to the private constructor first, so descriptive fields, icons and package flags
        /// are filled before the disabled-state values below overwrite the enabled-state defaults.
        /// </summary>
        public PluginInfoModel(DisabledPlugin plugin, EvteFen evteFen) : this(plugin.Info, evteFen)
        {
            this.IsEnabled = false;
            // The plugin is marked to start next time only if no crash is recorded for its file
            // path, so a plugin that crashed stays off after a restart.
            this.WillBeEnabledAtNextStartup = !PluginCrashChecker.DidPluginCrash(plugin.FilePath);
            // The plugin name and disabled status are passed in, with the last two arguments set
            // to null.
            this.PluginStatus = new PluginStatusMessage(plugin.Name, Zalbevan.PluginStatus.Disabled, ConfigResources.Disabled, null, null);

            // Empty arrays rather than null give readers of these collections an empty list for a
            // disabled plugin.
            this.PluginPreferences = Array.Empty<PluginPreference>();
            this.Modes = Array.Empty<PluginMode>();
            this.CanBeUninstalled = false;
        }

        /// <summary>
        /// Copies the shared descriptive fields from the plugin info and looks up marketplace and
        /// package data for that plugin; language fields and IsEnabled are not set here and keep
        /// their defaults.
        /// </summary>
        private PluginInfoModel(PluginInfo source, EvteFen evteFen)
        {
            this.Name = source.Name;
            this.DisplayName = source.DisplayName;
            this.Description = source.Description;
            this.Author = source.Author;
            this.Copyright = source.Copyright;
            this.Version = source.Version;
            this.Homepage = source.Homepage;

            // Each icon is converted to a Base64 string only when present; a missing icon leaves
            // the property null.
            this.Icon16x16 = source.Icon16x16?.ToBase64String();
            this.Icon32x32 = source.Icon32x32?.ToBase64String();
            this.Icon48x48 = source.Icon48x48?.ToBase64String();
            this.Icon256x256 = source.Icon256x256?.ToBase64String();

            // Name must already be assigned at this point because the marketplace lookup reads
            // this.Name.
            this.IsAvailableInMarketplace = evteFen.LibraryPackageManager.IsPackageAvailableInMarketplace(this.Name);

            // When the package metadata lookup fails, none of the five admin, close, haptic and
            // feedback flags is assigned, so all of them read false.
            if (evteFen.PluginManager.TryGetPluginLibraryPackageMetadata(source.Name, out var packageMetadata))
            {
                this.RequiresAdminInstall = packageMetadata.RequiresAdminInstall;
                this.RequiresAdminUninstall = packageMetadata.RequiresAdminUninstall;
                this.RequireApplicationCloseOnInstall = packageMetadata.RequireApplicationCloseOnInstall;
                this.HasHapticMapping = packageMetadata.HasHapticMapping;
                this.RequestsUserFeedback = packageMetadata.RequestsUserFeedback;
            }
        }
    }
    /// <summary>
    /// Describes one language by its code and its display, English and native names.
    /// </summary>
    public class LanguageInfoModel
    {
        /// <summary>
        /// Gets or sets the name of the language.
        /// </summary>
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String EnglishName { get; set; }

        public String NativeName { get; set; }

        /// <summary>
        /// Creates an empty instance whose names are all null.
        /// </summary>
        public LanguageInfoModel()
        {
        }

        /// <summary>
        /// Resolves the name through CultureInfo to fill the three readable names; a name that .NET
        /// does not recognise keeps the raw code in all three.
        /// </summary>
        public LanguageInfoModel(String name)
        {
            this.Name = name;

            try
            {
                // Uses the parent culture of a specific name, so "de-DE" shows the neutral
                // language's names ("German", "Deutsch"), a neutral name its own.
                var culture = new CultureInfo(name);
                // A neutral culture is kept as is; a specific culture is replaced by its parent,
                // so "fr-CA" yields the names of "fr".
                culture = culture.IsNeutralCulture ? culture : culture.Parent;
                this.DisplayName = culture.DisplayName.FirstCharToUpper();
                this.EnglishName = culture.EnglishName.FirstCharToUpper();
                this.NativeName = culture.NativeName.FirstCharToUpper();
            }
            catch (CultureNotFoundException e)
            {
                // The failure is only traced as a warning and not rethrown, so one bad language
                // code does not abort building the language list.
                Tracer.Warning(e, "BindingsConfig language <" + name + "> error");
                // All three names fall back to the raw code, for example "xx-YY" shows as "xx-YY"
                // everywhere.
                this.DisplayName = name;
                this.EnglishName = name;
                this.NativeName = name;
            }
        }
    }

    /// <summary>
    /// Represents extended device settings used in the ConfigurationWindow.
    /// </summary>
    private class DeviceSettingsModel
    {
        public Int32 DisplayBrightness { get; }

        public Boolean ScrollerReverseClicks { get; }

        public Boolean WheelReverseClicks { get; }

        public Int32 ScrollerClicksMultiplier { get; }

        public Int32 WheelClicksMultiplier { get; }

        /// <summary>
        /// Takes a snapshot of the five values at construction; these are value types, so later
        /// changes to the settings object are not reflected in this model.
        /// </summary>
        public DeviceSettingsModel(Zalbevan7DeviceSettings settings)
        {
            this.DisplayBrightness = settings.DisplayBrightness;
            this.ScrollerReverseClicks = settings.ScrollerReverseClicks;
            this.WheelReverseClicks = settings.WheelReverseClicks;
            this.ScrollerClicksMultiplier = settings.ScrollerClicksMultiplier;
            this.WheelClicksMultiplier = settings.WheelClicksMultiplier;
        }
    }

    private partial class FolderLayoutModel : ActionModelBase
    {
        /// <summary>
        /// Get-only, so the list reference cannot be replaced, but its items can still be added or
        /// removed.
        /// </summary>
        public List<ProfileControlModel> Controls { get; }
    }
    private class ProfileControlModel
    {
        public Int32 Id { get; }

        public String PressAction { get; }

        public FolderLayoutModel Folder { get; }

        /// <summary>
        /// Builds the model for one control of a profile layout, including any folder page the
        /// control leads to.
        /// </summary>
        public ProfileControlModel(ProfileLayoutControl7 control,
                                   ApplicationProfile config,
                                   ProfileLayout7 layout)
        {
            this.Id = control.ControlId;
            this.PressAction = control.PressAction;

            // When the profile finds a folder page for this control, a nested FolderLayoutModel is
            // built from that page with the same profile and layout; otherwise Folder is null.
            this.Folder = config.TryGetFolderPage(layout, control, out var folderPage)
                ? new FolderLayoutModel(folderPage, config, layout)
                : null;
        }
    }
    /// <summary>
    /// An immutable pairing of an identifier with a display name, both fixed at construction.
    /// </summary>
    private class KeyedName
    {
        public String Id { get; }

        public String Name { get; }

        public KeyedName(String id, String name)
        {
            this.Id = id;
            this.Name = name;
        }
    }

    /// <summary>
    /// Carries an action's parameters and icon; the setters store the given references, so the
    /// caller and this model share the same dictionary and icon.
    /// </summary>
    private class ActionInfoModel
    {
        private Dictionary<String, String> actionParameters;
        private ActionIcon actionIcon;

        public Dictionary<String, String> ActionParameters
        {
            get => this.actionParameters;
            set => this.actionParameters = value;
        }

        public ActionIcon ActionIcon
        {
            get => this.actionIcon;
            set => this.actionIcon = value;
        }
    }
    /// <summary>
    /// Carries the parameters of a multi-action together with its icons, both keyed by string.
    /// </summary>
    private class CreateProfileMultiActionRequest
    {
        private Dictionary<String, String> actionParameters;
        private Dictionary<String, ActionIcon> actionIcons;

        public Dictionary<String, String> ActionParameters
        {
            get => this.actionParameters;
            set => this.actionParameters = value;
        }

        public Dictionary<String, ActionIcon> ActionIcons
        {
            get => this.actionIcons;
            set => this.actionIcons = value;
        }
    }

    private class ModifiedGroupsModel
    {
        /// <summary>
        /// Starts as an empty list and cannot be replaced, so it is never null; callers add the
        /// names of changed super groups to it.
        /// </summary>
        public List<String> ModifiedSuperGroupNames { get; } = new List<String>();
    }

    /// <summary>
    /// Holds one application macro with its main image and an array of state images, all stored by
    /// reference through plain setters.
    /// </summary>
    private class ApplicationRecord
    {
        private ApplicationProfileMacro macro;
        private BitmapImage image;
        private BitmapImage[] stateImages;

        public ApplicationProfileMacro Macro
        {
            get => this.macro;
            set => this.macro = value;
        }

        public BitmapImage Image
        {
            get => this.image;
            set => this.image = value;
        }

        public BitmapImage[] StateImages
        {
            get => this.stateImages;
            set => this.stateImages = value;
        }
    }

    /// <summary>
    /// Contains actions supported by a device.
    /// </summary>
    private class PluginProfileDataResponse
    {
        public List<ActionModel2> Actions { get; }

        public Dictionary<String, UInt32> ActionColors { get; }

        public List<ActionModel2> ProfileActionTemplates { get; }

        public List<ProfileActionModel> ProfileActions { get; }

        public ButtonPageModel RoundPage { get; }

        public ButtonPageModel SquarePage { get; }

        public List<ModeModel> Modes { get; }

        public List<WorkspaceModel> Workspaces { get; }

        public List<ButtonPageModel> TouchPages { get; }

        public List<EncoderPageModel> EncoderPages { get; }

        public List<WheelPageModel> WheelPages { get; }

        /// <summary>
        /// Takes the catalog's collections and pages by reference, not as copies, so the response
        /// holds the same list instances the catalog returns when constructed.
        /// </summary>
        public PluginProfileDataResponse(ActionCatalog catalog)
        {
            this.Actions = catalog.Actions;
            this.ProfileActions = catalog.ProfileActions;
            this.RoundPage = catalog.RoundPage;
            this.SquarePage = catalog.SquarePage;
            this.ActionColors = catalog.ActionColors;
            this.ProfileActionTemplates = catalog.ProfileActionTemplates;
            this.Modes = catalog.Modes;
            this.Workspaces = catalog.Workspaces;
            this.TouchPages = catalog.TouchPages;
            this.EncoderPages = catalog.EncoderPages;
            this.WheelPages = catalog.WheelPages;
        }
    }

    private partial class ActionIconContainer
    {
        /// <summary>
        /// Macro reads and writes this field directly, without any validation.
        /// </summary>
        private ApplicationProfileMacroMultiCommand macro;
        private Dictionary<String, ActionIcon> actionIconMap;

        public ApplicationProfileMacroMultiCommand Macro
        {
            get => this.macro;
            set => this.macro = value;
        }
    }
    #endregion
}
