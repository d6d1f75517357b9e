/*
 * Builds the in-memory models a configuration UI works with from an application profile and the
 * plugins that provide its actions. One of three constructors picks the sources: the full profile
 * with every relevant plugin, a single plugin with no profile, or a profile narrowed to one
 * plugin. The profile-based constructors collect plugin and profile actions and macros into lists,
 * copy settings and action colors, and call CreateLayout. CreateLayout turns the
 * device-family-specific layout into modes, workspaces and pages. The results are read back
 * through the public properties.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Service.Devices.Zalbevan1Devices;
    using Service.Devices.Zalbevan7Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
    {
        private partial class PageModelFactory
        {
            /// <summary>
            /// Kept for plugin lookups in CreateLayout, which runs after construction has started,
            /// so it must be assigned before that call.
            /// </summary>
            private readonly EvteFen service;
            /// <summary>
            /// Null in the plugin-only constructor, so any path that reads it, such as
            /// GetSubModeDisplayName, is only reached from the profile-based constructors.
            /// </summary>
            private readonly SupportedApplication application;
            private readonly ApplicationProfile profile;
            private readonly ApplicationProfileInfo profileInfo;
            private readonly DictionaryNoCase<String> profileSettings;
            /// <summary>
            /// Every constructor assigns a dictionary here: an empty one, a deep copy of the
            /// profile's colors, or a filtered copy. It is never null after construction.
            /// </summary>
            private readonly Dictionary<String, UInt32> actionColors;

            public ApplicationProfileInfo ProfileInfo => this.profileInfo;
            public DictionaryNoCase<String> ProfileSettings => this.profileSettings;

            /// <summary>
            /// Filled by the AppendPluginActions calls and reordered by SortActions before the
            /// constructor returns.
            /// </summary>
            public List<ActionItemModel> Actions => this.actions;
            public Dictionary<String, UInt32> ActionColors => this.actionColors;

            public List<ActionItemModel> ProfileActionTemplates => this.profileActionTemplates;
            public List<ProfileActionModel> ProfileActions => this.profileActions;
            public List<MacroCommandModel> Macros => this.macros;

            /// <summary>
            /// Set only for the CT and extended families; the original family and the plugin-only
            /// constructor leave it null.
            /// </summary>
            public PageModel RoundPage { get; private set; }
            public PageModel SquarePage { get; private set; }
            public List<ModeDescriptor> Modes => this.modes;
            public List<WorkspaceModel> Workspaces => this.workspaces;
            public List<PageModel> TouchPages => this.touchPages;
            public List<EncoderPageModel> EncoderPages => this.encoderPages;
            public List<WheelPageModel> WheelPages => this.wheelPages;

            private readonly List<ActionItemModel> actions = new List<ActionItemModel>();
            private readonly List<ActionItemModel> profileActionTemplates = new List<ActionItemModel>();
            private readonly List<ProfileActionModel> profileActions = new List<ProfileActionModel>();
            private readonly List<MacroCommandModel> macros = new List<MacroCommandModel>();

            private readonly List<ModeDescriptor> modes = new List<ModeDescriptor>();
            private readonly List<WorkspaceModel> workspaces = new List<WorkspaceModel>();
            private readonly List<PageModel> touchPages = new List<PageModel>();
            private readonly List<EncoderPageModel> encoderPages = new List<EncoderPageModel>();
            private readonly List<WheelPageModel> wheelPages = new List<WheelPageModel>();

            public PageModelFactory(EvteFen evteFen, SupportedApplication supportedApplication, ApplicationProfile profile)
            {
                this.service = evteFen;
                this.application = supportedApplication;
                this.profile = profile;

                // Plugins are appended in a fixed order: generic, default, the profile's native
                // plugin if the lookup finds it, then any additional plugins for the device type.
                // The list is sorted later, so this order only matters before SortActions runs.
                var genericPlugin = evteFen.PluginManager.GetGenericPlugin();
                var defaultPlugin = evteFen.PluginManager.GetDefaultPlugin();

                this.AppendPluginActions(profile.DeviceType, genericPlugin);
                this.AppendPluginActions(profile.DeviceType, defaultPlugin);
                if (evteFen.PluginManager.TryGetPlugin(profile.NativePluginName, out var msftPlugin))
                {
                    this.AppendPluginActions(profile.DeviceType, msftPlugin);
                }

                foreach (var p in evteFen.PluginManager.GetAdditionalPlugins(profile.DeviceType))
                {
                    this.AppendPluginActions(profile.DeviceType, p);
                }

                // Profile actions from commands, adjustments and actions are appended with no
                // prefix here, unlike the single-plugin constructor.
                this.profileInfo = new ApplicationProfileInfo(profile, supportedApplication);
                this.AppendProfileActions(profile.ProfileCommands);
                this.AppendProfileActions(profile.ProfileAdjustments);
                this.AppendProfileActions(profile.ProfileActions);
                // Macro commands go through ActionModelFactory, while macro adjustments are
                // wrapped directly, and both end up in the same Macros list.
                this.Macros.AddRange(profile.MacroCommands.Select(m => ActionModelFactory.CreateMacroCommandModel(m)));
                this.Macros.AddRange(profile.MacroAdjustments.Select(m => new MacroAdjustmentModel(m)));

                // Layout conversion runs before colors and settings are copied and before sorting.
                // It needs the service and application fields assigned above.
                this.CreateLayout(profile, supportedApplication);

                // An empty native plugin name gives a null plugin, and then the second operand of
                // the condition below is false. In that case the full color map is deep-copied
                // whatever IsUnavailable returns.
                var plugin = String.IsNullOrEmpty(profile.NativePluginName) ? null : evteFen.PluginManager.GetPlugin(profile.NativePluginName);
                this.actionColors = plugin.IsUnavailable() && !String.IsNullOrEmpty(profile.NativePluginName)
                    ? new Dictionary<String, UInt32>()
                    : profile.GetActionColors().CreateDeepCopy();

                // Sorting comes after all appends and the layout step in this constructor.
                this.SortActions();

                this.profileSettings = profile.ProfileSettings.CreateDeepCopy();
            }

            /// <summary>
            /// Plugin-only mode: no profile or application is stored and CreateLayout is not
            /// called. ProfileInfo, RoundPage and SquarePage stay null, and every layout list stays
            /// empty.
            /// </summary>
            public PageModelFactory(EvteFen evteFen, DeviceType deviceType, Plugin plugin)
            {
                this.service = evteFen;
                this.AppendPluginActions(deviceType, plugin);

                this.application = null;
                this.profile = null;
                // Empty, not null, so callers can read colors and settings without checking the
                // mode.
                this.actionColors = new Dictionary<String, UInt32>();
                this.profileSettings = new DictionaryNoCase<String>();
                this.SortActions();
            }

            public PageModelFactory(EvteFen evteFen, SupportedApplication supportedApplication, ApplicationProfile profile, Plugin plugin)
            {
                this.service = evteFen;
                this.application = supportedApplication;
                this.profile = profile;

                this.AppendPluginActions(profile.DeviceType, plugin);

                // The prefix is the plugin name followed by the messages-template constant. It is
                // passed to every AppendProfileActions call and also used below to filter color
                // keys.
                var prefix = $"{plugin.Name}{ConstantsServicePlugin.MessagesTemplates}";
                this.AppendProfileActions(profile.ProfileCommands, prefix);
                this.AppendProfileActions(profile.ProfileAdjustments, prefix);
                this.AppendProfileActions(profile.ProfileActions, prefix);

                this.profileInfo = new ApplicationProfileInfo(profile, supportedApplication);
                this.profileSettings = profile.ProfileSettings.CreateDeepCopy();

                // Here SortActions runs before CreateLayout, the reverse of the first
                // constructor's order.
                this.SortActions();

                // Only color entries whose key starts with the plugin prefix are kept, so colors
                // belonging to other plugins' actions are dropped. An unavailable plugin yields an
                // empty map.
                this.actionColors = plugin.IsUnavailable()
                    ? new Dictionary<String, UInt32>()
                    : profile.GetActionColors().Where(kvp => kvp.Key.StartsWith(prefix)).ToDictionary(k => k.Key, v => v.Value);

                this.CreateLayout(profile, supportedApplication);
            }

            /// <summary>
            /// Branches on the device family. If the stored layout is not the type that family
            /// expects, it logs an error and builds a default layout from the application's device
            /// type and modes. Any other family throws, which makes the constructor fail.
            /// </summary>
            private void CreateLayout(ApplicationProfile profile, SupportedApplication supportedApplication)
            {
                if (profile.DeviceType.IsZalbevanOriginalFamily())
                {
                    var layout = profile.Layout as ProfileLayout10;
                    if (layout == null)
                    {
                        Tracer.Error("Unknown profile config detected, falling back to defaults");
                        layout = new ProfileLayout10(supportedApplication.DeviceType, supportedApplication.Modes);
                    }

                    // When the profile names a native plugin and the lookup returns one, only
                    // modes whose WheelPlugin equals that plugin's ClassName are converted.
                    // Otherwise every mode is kept.
                    Plugin plugin = String.IsNullOrEmpty(profile.NativePluginName) ? null : this.service.PluginManager.GetPlugin(profile.NativePluginName);

                    // Get only those modes that belong to this plugin if this is an only-one-plugin wizard
                    var layoutModes = plugin == null ? layout.LayoutModes : layout.LayoutModes.Where(l => l.WheelPlugin == plugin.ClassName).ToList();

                    foreach (ProfileLayoutMode10 layoutMode in layoutModes)
                    {
                        // Each original-family mode holds workspaces indexed by two flags: the
                        // first picks the to or from side and the second picks reversed wheel
                        // motion. These four lookups pair each from workspace with its to
                        // counterpart.
                        ProfileLayoutWorkspace10 fromPortrait = layoutMode.Workspaces[ProfileState10.GetWorkspaceIndex(false, false)];
                        ProfileLayoutWorkspace10 fromPortraitReversed = layoutMode.Workspaces[ProfileState10.GetWorkspaceIndex(false, true)];
                        ProfileLayoutWorkspace10 toPortrait = layoutMode.Workspaces[ProfileState10.GetWorkspaceIndex(true, false)];
                        ProfileLayoutWorkspace10 toPortraitReversed = layoutMode.Workspaces[ProfileState10.GetWorkspaceIndex(true, true)];

                        // A mode is a submode exactly when it names a parent mode.
                        var isSubmode = layoutMode.ParentModeName != null;

                        this.Modes.Add(new ModeDescriptor(layoutMode, isSubmode));

                        // Submodes stop after this non-reversed conversion, and only top-level
                        // modes also get a reversed one. For example, one top-level mode with one
                        // submode gives two mode descriptors and three workspaces, three touch
                        // pages and three encoder pages.
                        ConvertProfileLayoutToUiModel(layoutMode, fromPortrait, toPortrait, false, isSubmode);

                        if (isSubmode)
                        {
                            continue;
                        }

                        // isSubmode is left at its default of false, so the reversed workspace
                        // always takes the non-submode display name.
                        ConvertProfileLayoutToUiModel(layoutMode, fromPortraitReversed, toPortraitReversed, true);
                    }
                }
                else if (profile.DeviceType.IsZalbevanCtFamily())
                {
                    var layout = profile.Layout as ProfileLayout20;
                    if (layout == null)
                    {
                        Tracer.Error("Unknown profile config detected, falling back to defaults");
                        layout = new ProfileLayout20(supportedApplication.DeviceType, supportedApplication.Modes);
                    }

                    // The CT family takes its round and square pages from the layout itself.
                    this.RoundPage = new PageModel(layout.RoundPage);
                    this.SquarePage = new PageModel(layout.SquarePage);

                    Plugin plugin = String.IsNullOrEmpty(profile.NativePluginName) ? null : this.service.PluginManager.GetPlugin(profile.NativePluginName);

                    // Get only those modes that belong to this plugin if this is an only-one-plugin wizard
                    var layoutModes = plugin == null ? layout.LayoutModes : layout.LayoutModes.Where(l => l.WheelPlugin == plugin.ClassName).ToList();
                    // Counted after plugin filtering, so a layout with several modes but only one
                    // matching the plugin counts as a single mode.
                    var hasMultipleModes = layoutModes.Count > 1;
                    foreach (ProfileLayoutMode20 layoutMode in layoutModes)
                    {
                        this.Modes.Add(new ModeDescriptor(layoutMode));
                        this.Workspaces.AddRange(layoutMode.Workspaces.Select(w => new WorkspaceModel(w)));
                        this.TouchPages.AddRange(layoutMode.TouchPages.Select(p => new PageModel(p)));
                        this.EncoderPages.AddRange(layoutMode.EncoderPages.Select(p => new EncoderPageModel(p)));
                        this.WheelPages.AddRange(layoutMode.WheelPages.Select(p => new WheelPageModel(p)));
                        // Only this family passes the device type when appending navigation
                        // actions.
                        this.AppendNavigationActions(layoutMode, hasMultipleModes, profile.DeviceType);
                    }
                }
                else if (profile.DeviceType.IsZalbevanExtendedFamily())
                {
                    var layout = profile.Layout as ProfileLayout7;
                    if (layout == null)
                    {
                        Tracer.Error("Unknown profile config detected, falling back to defaults");
                        layout = new ProfileLayout7(supportedApplication.DeviceType, supportedApplication.Modes);
                    }

                    // The extended layout is not read for these pages: both get fixed names and 0
                    // as their second argument.
                    this.RoundPage = new PageModel("[Hardware mode] Round buttons", 0);
                    this.SquarePage = new PageModel("Square buttons", 0);

                    Plugin plugin = String.IsNullOrEmpty(profile.NativePluginName) ? null : this.service.PluginManager.GetPlugin(profile.NativePluginName);

                    // Get only those modes that belong to this plugin if this is an only-one-plugin wizard
                    var layoutModes = plugin == null ? layout.LayoutModes : layout.LayoutModes.Where(l => l.WheelPlugin == plugin.ClassName).ToList();
                    var hasMultipleModes = layoutModes.Count > 1;
                    foreach (ProfileLayoutMode7 layoutMode in layoutModes)
                    {
                        this.Modes.Add(new ModeDescriptor(layoutMode));
                        this.Workspaces.AddRange(layoutMode.Workspaces.Select(w => new WorkspaceModel(w)));

                        // Touch pages come from pages of the custom type and encoder pages from
                        // the encoder type. Wheel pages are not produced for this family.
                        this.TouchPages.AddRange(layoutMode.GetPages(ProfileLayoutWorkspace7PageType.CustomGuid).Select(p => new PageModel(p)));
                        this.EncoderPages.AddRange(layoutMode.GetPages(ProfileLayoutWorkspace7PageType.EncoderGuid).Select(p => new EncoderPageModel(p)));
                        this.AppendNavigationActions(layoutMode, hasMultipleModes);
                    }
                }
                else
                {
                    // Thrown with the unknown-device-type error code and the offending value in
                    // the message.
                    throw new ZalbevanException($"Unknown {nameof(DeviceType)} {profile.DeviceType}", ZalbevanErrorCodes.UnknownDeviceType);
                }
            }

            /// <summary>
            /// Builds one touch page and one encoder page from a from/to workspace pair and adds
            /// both. It then adds a workspace model that links the mode name, a name from
            /// GetWorkspaceName10 (which depends on the reversed flag) and the names of the two new
            /// pages.
            /// </summary>
            private void ConvertProfileLayoutToUiModel(ProfileLayoutMode10 layoutMode, ProfileLayoutWorkspace10 fromWorkspace, ProfileLayoutWorkspace10 toWorkspace, Boolean reversedWheelMotion, Boolean isSubmode = false)
            {
                var touchPage = this.CreateButtonPageModel(layoutMode.ModeName, fromWorkspace, toWorkspace, reversedWheelMotion);
                this.TouchPages.Add(touchPage);

                var encoderPage = this.CreateEncoderPageModel(layoutMode.ModeName, fromWorkspace, toWorkspace, reversedWheelMotion);
                this.EncoderPages.Add(encoderPage);

                // The display name depends on whether this is a submode and on the reversed flag,
                // and is resolved by GetModeDisplayName.
                var modeDisplayName = this.GetModeDisplayName(isSubmode, reversedWheelMotion, layoutMode.ModeName);
                var workspaceName = WorkspaceModel.GetWorkspaceName10(layoutMode.ModeName, reversedWheelMotion);

                this.Workspaces.Add(new WorkspaceModel(layoutMode.ModeName, workspaceName, touchPage.Name, encoderPage.Name, modeDisplayName));
            }

            /// <summary>
            /// Submodes get a name looked up from the application's modes. Top-level modes get one
            /// of two constants chosen by the reversed flag: MODE_A when reversed and MODE_B
            /// otherwise.
            /// </summary>
            private string GetModeDisplayName(bool isSubmode, bool reversed, string modeName)
            {
                if (isSubmode)
                {
                    return this.GetSubModeDisplayName(modeName);
                }

                return reversed ? MODE_A : MODE_B;
            }

            private string GetSubModeDisplayName(string modeName)
            {
                // Matches the mode name against each application mode's Id and takes the first
                // match. If none matches, or the match has a null DisplayName, the raw mode name
                // is returned.
                return this.application.Modes.FirstOrDefault(m => m.Id == modeName)?.DisplayName ?? modeName;
            }
        }
    }
}
