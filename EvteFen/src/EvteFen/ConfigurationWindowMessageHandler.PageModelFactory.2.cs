/*
 * Builds, for one application profile, the action catalog and the UI models for modes, workspaces
 * and pages that the configuration window edits. The first constructor gathers actions from the
 * generic, default, native and additional plugins, then from the profile's own actions and macros.
 * It then builds the layout models and deep-copies colors and settings. The second constructor
 * keeps only one plugin's actions. CreateLayout branches on device family. For the original family
 * it splits each mode into dial and touch workspace pairs, converted through
 * ConvertProfileLayoutToUiModel and the static Create*PageModel helpers. For the other families it
 * wraps the existing pages. Every branch fills the shared item lists that the public properties
 * expose.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;

    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen.Devices.Zalbevan7Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        private partial class ActionCatalog
        {
            private readonly List<ActionModel2> actions = new List<ActionModel2>();

            private readonly List<ActionModel2> profileActionTemplates = new List<ActionModel2>();

            private readonly List<ProfileActionModel> profileActionItems = new List<ProfileActionModel>();

            private readonly List<MacroCommandModel> macroItems = new List<MacroCommandModel>();

            /// <summary>
            /// Backed by firstPressPage and assigned only in the CT and extended branches of
            /// CreateLayout, so for the original family this code leaves it unassigned.
            /// </summary>
            public ButtonPageModel RoundPage
            {
                get => this.firstPressPage;
                private set => this.firstPressPage = value;
            }

            public ButtonPageModel SquarePage
            {
                get => this.firstRotatePage;
                private set => this.firstRotatePage = value;
            }

            /// <summary>
            /// These properties return the live lists rather than copies, so a caller that adds or
            /// removes items changes the catalog itself.
            /// </summary>
            public List<ModeModel> Modes => this.modeItems;

            public List<WorkspaceModel> Workspaces => this.workspaceItems;

            public List<ButtonPageModel> TouchPages => this.touchPageItems;

            public List<EncoderPageModel> EncoderPages => this.encoderPageItems;

            public List<WheelPageModel> WheelPages => this.wheelPageItems;

            /// <summary>
            /// Actions are appended in a fixed order: generic, default, native, additional plugins,
            /// then profile commands, adjustments and actions, then macros. SortActions runs last,
            /// after every source and the layout are in place.
            /// </summary>
            public ActionCatalog(EvteFen evteFen, SupportedApplication supportedApplication, ApplicationProfile applicationProfile) // Zalbevan app profile
            {
                this.evteFen = evteFen;
                this.application = supportedApplication;
                this.profile = applicationProfile;
                this.profileInfo = new ApplicationProfileInfo(applicationProfile, supportedApplication);

                var genericPlugin = evteFen.PluginManager.GetGenericPlugin();
                this.AppendPluginActions(applicationProfile.DeviceType, genericPlugin);

                var defaultPlugin = evteFen.PluginManager.GetDefaultPlugin();
                this.AppendPluginActions(applicationProfile.DeviceType, defaultPlugin);

                // If the native plugin name cannot be resolved, its actions are skipped and
                // construction goes on without an error.
                if (evteFen.PluginManager.TryGetPlugin(applicationProfile.NativePluginName, out var nativePlugin))
                {
                    this.AppendPluginActions(applicationProfile.DeviceType, nativePlugin);
                }

                var additionalPlugins = evteFen.PluginManager.GetAdditionalPlugins(applicationProfile.DeviceType);
                foreach (var plugin in additionalPlugins)
                {
                    this.AppendPluginActions(applicationProfile.DeviceType, plugin);
                }

                this.AppendProfileActions(applicationProfile.ProfileCommands);
                this.AppendProfileActions(applicationProfile.ProfileAdjustments);
                this.AppendProfileActions(applicationProfile.ProfileActions);
                this.Macros.AddRange(applicationProfile.MacroCommands.Select(c => new MacroCommandModel(c)));
                this.Macros.AddRange(applicationProfile.MacroAdjustments.Select(c => new MacroAdjustmentModel(c)));

                this.CreateLayout(applicationProfile, supportedApplication);

                this.actionColors = applicationProfile.GetActionColors().CreateDeepCopy(true); // Deep copy the color of each action. The user can change the color while editing the profile.

                this.profileSettings = applicationProfile.ProfileSettings.CreateDeepCopy(true); // Deep copy the profile settings. The user can change stuff while editing the profile and we don't want that everything gets overridden when closing the window without saving.

                this.SortActions();
            }

            /// <summary>
            /// These fields are declared below the constructor, but field initializers run before
            /// any constructor body, so the lists already exist when CreateLayout fills them.
            /// </summary>
            private readonly List<ModeModel> modeItems = new List<ModeModel>();

            private readonly List<WorkspaceModel> workspaceItems = new List<WorkspaceModel>();

            private readonly List<ButtonPageModel> touchPageItems = new List<ButtonPageModel>();

            private readonly List<EncoderPageModel> encoderPageItems = new List<EncoderPageModel>();

            private readonly List<WheelPageModel> wheelPageItems = new List<WheelPageModel>();

            /// <summary>
            /// Builds a catalog for a single plugin: only that plugin's actions are appended, with
            /// no generic, default or additional plugins and no macros.
            /// </summary>
            public ActionCatalog(EvteFen evteFen, SupportedApplication supportedApplication, ApplicationProfile applicationProfile, Plugin plugin) // Profile of plugin actions
            {
                this.evteFen = evteFen;
                this.application = supportedApplication;
                this.profile = applicationProfile;

                // Only add the profile actions that belong to this plugin:

                String actionPrefix = $"Plugin_{plugin.Name}_";

                this.AppendPluginActions(applicationProfile.DeviceType, plugin);

                this.AppendProfileActions(applicationProfile.ProfileCommands, actionPrefix);
                this.AppendProfileActions(applicationProfile.ProfileAdjustments, actionPrefix);
                this.AppendProfileActions(applicationProfile.ProfileActions, actionPrefix);

                this.SortActions();

                // Colors are kept only for keys that start with the prefix. For a plugin named
                // Foo, a key "Plugin_Foo_Run" is kept and "Plugin_Bar_Run" is dropped.
                this.actionColors = applicationProfile.GetActionColors().Where(kvp => kvp.Key.StartsWith(actionPrefix)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                this.CreateLayout(applicationProfile, supportedApplication);
            }

            /// <summary>
            /// Dispatches on the device family, and each branch fills modeItems, workspaceItems and
            /// the page lists. Any other device type throws a ZalbevanException with CommandFailed,
            /// before any layout item is added.
            /// </summary>
            private void CreateLayout(ApplicationProfile applicationProfile, SupportedApplication supportedApplication) // Creates device specific profile layout models
            {
                if (applicationProfile.DeviceType.IsZalbevanOriginalFamily())
                {
                    var layout = applicationProfile.Layout as ProfileLayout10;

                    // A missing layout, or one of another layout type (the as cast yields null),
                    // is logged. It is then replaced by a fresh layout built from the supported
                    // application's device type and modes, so editing can continue.
                    if (layout == null)
                    {
                        Tracer.Error("DeleteProfile: layout == null");

                        layout = new ProfileLayout10(supportedApplication.DeviceType, supportedApplication.Modes, ApplicationProfileFlags.None);
                    }

                    // No plugin is looked up when the native plugin name is null or empty.
                    var plugin = String.IsNullOrEmpty(applicationProfile.NativePluginName) ? null : this.evteFen.PluginManager.GetPlugin(applicationProfile.NativePluginName);

                    // With a native plugin, only modes that have no plugin or that plugin, and are
                    // not flagged ParentModeHidden, are kept. Without one, every mode is kept,
                    // hidden ones included.
                    foreach (ProfileLayoutMode10 mode in plugin == null ? layout.LayoutModes : layout.LayoutModes.Where(x => (x.Plugin == null || x.Plugin == plugin) && (x.Flags & ProfileLayoutFlags.ParentModeHidden) == ProfileLayoutFlags.None).ToList())
                    {
                        // The two flags select four workspaces per mode. The knob/circle pair
                        // feeds the non-slim page, and the touch/touch-zoom pair feeds the slim
                        // page.
                        var workspaceKnob      = mode.Workspaces[ProfileState10.GetWorkspaceIndex(false, false)];
                        var workspaceCircle    = mode.Workspaces[ProfileState10.GetWorkspaceIndex(true, false)];
                        var workspaceTouch     = mode.Workspaces[ProfileState10.GetWorkspaceIndex(false, true)];
                        var workspaceTouchZoom = mode.Workspaces[ProfileState10.GetWorkspaceIndex(true, true)];

                        var isSubMode = mode.ParentModeName != null;
                        this.modeItems.Add(new ModeModel(mode, isSubMode));

                        // A top-level mode yields two workspaces (non-slim and slim), while a
                        // sub-mode yields only the non-slim one. For a mode with one sub-mode,
                        // that gives two mode items and three entries in each of workspaceItems,
                        // touchPageItems and encoderPageItems.
                        this.ConvertProfileLayoutToUiModel(mode, workspaceKnob,  workspaceCircle,    false, isSubMode);

                        if (isSubMode)
                        {
                            continue;
                        }

                        this.ConvertProfileLayoutToUiModel(mode, workspaceTouch, workspaceTouchZoom, true,  false);
                    }
                }
                else if (applicationProfile.DeviceType.IsZalbevanCtFamily())
                {
                    var layout = applicationProfile.Layout as ProfileLayout20;

                    if (layout == null)
                    {
                        Tracer.Error("DeleteProfile: layout (new) == null");

                        layout = new ProfileLayout20(supportedApplication.DeviceType, supportedApplication.Modes, ApplicationProfileFlags.None);
                    }

                    // The CT layout has its own round and square pages, which are wrapped
                    // directly.
                    this.RoundPage  = new ButtonPageModel(layout.RoundPage);
                    this.SquarePage = new ButtonPageModel(layout.SquarePage);

                    var plugin = String.IsNullOrEmpty(applicationProfile.NativePluginName) ? null : this.evteFen.PluginManager.GetPlugin(applicationProfile.NativePluginName);

                    var layoutModes = plugin == null ? layout.LayoutModes : layout.LayoutModes.Where(x => (x.Plugin == null || x.Plugin == plugin) && (x.Flags & ProfileLayoutFlags.ParentModeHidden) == ProfileLayoutFlags.None).ToList();

                    // True whenever more than one mode survives the filter. With a single mode it
                    // is false, which changes the workspace names and the navigation actions built
                    // below.
                    var subModesExist = layoutModes.Count > 1;

                    foreach (ProfileLayoutMode20 mode in layoutModes)
                    {
                        this.modeItems.Add(new ModeModel(mode));

                        // The Select runs at once inside AddRange, so each workspace takes the
                        // current mode's name. The key layout passed for naming is always
                        // XkeysLayout.Original here.
                        this.workspaceItems.AddRange(mode.Workspaces.Select(x => new WorkspaceModel(mode.ModeName, null, null, null, 
                                                                                       WorkspaceModel.GetWorkspaceNameCt(mode.ModeName, subModesExist, x.SubType, XkeysLayout.Original, x.ZoomFactor))));

                        this.touchPageItems.AddRange(mode.TouchPages.Select(x => new ButtonPageModel(x)));

                        this.encoderPageItems.AddRange(mode.EncoderPages.Select(x => new EncoderPageModel(x)));

                        this.wheelPageItems.AddRange(mode.WheelPages.Select(x => new WheelPageModel(x)));

                        this.AppendNavigationActions(mode, subModesExist, applicationProfile.DeviceType);
                    }
                }
                else if (applicationProfile.DeviceType.IsZalbevanExtendedFamily())
                {
                    var layout = applicationProfile.Layout as ProfileLayout7;
                    if (layout == null)
                    {
                        Tracer.Error("DeleteProfile: layout (3rd gen) == null");

                        layout = new ProfileLayout7(supportedApplication.DeviceType, supportedApplication.Modes, ApplicationProfileFlags.None);
                    }

                    // The extended layout has no round or square pages, so placeholder pages with
                    // zero controls stand in for them.
                    this.RoundPage  = new ButtonPageModel("Round", 0);
                    this.SquarePage = new ButtonPageModel("Square", 0);

                    var plugin = String.IsNullOrEmpty(applicationProfile.NativePluginName) ? null : this.evteFen.PluginManager.GetPlugin(applicationProfile.NativePluginName);

                    var layoutModes = plugin == null ? layout.LayoutModes : layout.LayoutModes.Where(x => (x.Plugin == null || x.Plugin == plugin) && (x.Flags & ProfileLayoutFlags.ParentModeHidden) == ProfileLayoutFlags.None).ToList();

                    var subModesExist = layoutModes.Count > 1;

                    foreach (ProfileLayoutMode7 mode in layoutModes)
                    {
                        this.modeItems.Add(new ModeModel(mode));

                        // The container type comes from each workspace's page type, no page names
                        // are linked, and the workspace title becomes the display name.
                        this.workspaceItems.AddRange(mode.Workspaces.Select(x => new WorkspaceModel(mode.ModeName, GetWorkspaceContainerType(x.PageType), null, null, x.Title)));

                        // Only touch pages receive the native plugin, and no wheel pages are built
                        // for this family, so WheelPages stays empty for it.
                        this.touchPageItems.AddRange(mode.GetPages(ProfileLayoutWorkspace7PageType.Touch).Select(x => new ButtonPageModel(x, plugin)));
                        this.encoderPageItems.AddRange(mode.GetPages(ProfileLayoutWorkspace7PageType.Encoder).Select(x => new EncoderPageModel(x)));

                        // Unlike the CT branch, no device type is passed to the navigation actions
                        // here.
                        this.AppendNavigationActions(mode, subModesExist);
                    }
                }
                else
                {
                    throw new ZalbevanException($"Unsupported device {applicationProfile.DeviceType}", ZalbevanErrorCodes.CommandFailed);
                }
            }

            /// <summary>
            /// Builds the button and encoder pages for one workspace pair and adds them, along with
            /// a workspace that refers to the pages by name. As a result, each call appends exactly
            /// one item to each of the three lists.
            /// </summary>
            private void ConvertProfileLayoutToUiModel(ProfileLayoutMode10      mode,
                                                       ProfileLayoutWorkspace10 workspaceDial,
                                                       ProfileLayoutWorkspace10 workspaceTouch,
                                                       Boolean                  isSlim,
                                                       Boolean                  isSubMode = false)
            {
                var buttonPageModel = CreateButtonPageModel(mode.ModeName, workspaceDial, workspaceTouch, isSlim);

                var encoderPageModel = CreateEncoderPageModel(mode.ModeName, workspaceDial, workspaceTouch, isSlim);

                var displayName = this.GetModeDisplayName(isSubMode, isSlim, mode.ModeName);

                var workspaceName = WorkspaceModel.GetWorkspaceName10(mode.ModeName, isSlim);

                this.touchPageItems.Add(buttonPageModel);
                this.encoderPageItems.Add(encoderPageModel);
                this.workspaceItems.Add(new WorkspaceModel(mode.ModeName, workspaceName, buttonPageModel.Name, encoderPageModel.Name, displayName));
            }

            /// <summary>
            /// A sub-mode takes the application's display name and ignores isSlim. Otherwise slim
            /// gives "Adjustments" and non-slim gives "Actions".
            /// </summary>
            private String GetModeDisplayName(Boolean isSubMode, Boolean isSlim, String modeName)
            {
                if (isSubMode)
                {
                    // if mode does not exist anymore (unlikely and maybe not supported) -> show internal name:
                    return this.GetSubModeDisplayName(modeName);
                }
        
                if (isSlim)
                {
                    return "Adjustments";
                }

                return "Actions";
            }

            private String GetSubModeDisplayName(String simpleModeName)
            {
                // Matching uses ordinal string equality, and if several modes share the name the
                // first one wins.
                var mode = this.application.Modes.FirstOrDefault(x => x.ModeName == simpleModeName);

                return mode?.DisplayName ?? simpleModeName;
            }

            /// <summary>
            /// Creates one control per entry of ButtonControlCodes, with Controls[i] matching
            /// ButtonControlCodes[i]. It is public and static so pages can be built without a
            /// catalog instance.
            /// </summary>
            public static ButtonPageModel CreateButtonPageModel(String modeName, ProfileLayoutWorkspace10 workspaceDial, ProfileLayoutWorkspace10 workspaceTouch, Boolean isSlim)
            {
                var buttonPageModel = new ButtonPageModel(ButtonPageModel.GetButtonPageName10(modeName, isSlim), Zalbevan1DeviceControls.ButtonControlCodes.Length);

                for (Int32 i = 0; i < Zalbevan1DeviceControls.ButtonControlCodes.Length; i++)
                {
                    var buttonCode = Zalbevan1DeviceControls.ButtonControlCodes[i];

                    // The Try results are ignored, so every code gets a control whether or not
                    // either workspace binds it.
                    workspaceDial.TryGetPressActionName(buttonCode, out var pressNameDial);
                    workspaceTouch.TryGetPressActionName(buttonCode, out var pressNameTouch);

                    buttonPageModel.Controls[i] = new ButtonControl(buttonCode, pressNameDial, pressNameTouch);
                }

                return buttonPageModel;
            }

            /// <summary>
            /// Works like CreateButtonPageModel but does four lookups per encoder, since an encoder
            /// has both a press action and a rotate action in each workspace.
            /// </summary>
            public static EncoderPageModel CreateEncoderPageModel(String modeName, ProfileLayoutWorkspace10 workspaceDial, ProfileLayoutWorkspace10 workspaceTouch, Boolean isSlim)
            {
                var encoderPageModel = new EncoderPageModel(EncoderPageModel.GetEncoderPageName10(modeName, isSlim), Zalbevan1DeviceControls.EncoderControlCodes.Length);

                for (Int32 i = 0; i < Zalbevan1DeviceControls.EncoderControlCodes.Length; i++)
                {
                    var encoderCode = Zalbevan1DeviceControls.EncoderControlCodes[i];

                    workspaceDial.TryGetPressActionName(encoderCode, out var pressNameDial);
                    workspaceDial.TryGetRotateActionName(encoderCode, out var rotateNameDial);
                    workspaceTouch.TryGetPressActionName(encoderCode, out var pressNameTouch);
                    workspaceTouch.TryGetRotateActionName(encoderCode, out var rotateNameTouch);

                    // The argument order differs from the lookup order above: press dial, press
                    // touch, rotate dial, rotate touch. Swapping them would cross the touch and
                    // rotate bindings.
                    encoderPageModel.Controls[i] = new EncoderControl(encoderCode, pressNameDial, pressNameTouch, rotateNameDial, rotateNameTouch);
                }

                return encoderPageModel;
            }
        }
    }
}
