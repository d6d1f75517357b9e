/*
 * Builds the read-only models that describe profile layouts (modes, workspaces, touch and encoder
 * pages with their controls) and the navigation command entries tied to them, across several
 * layout types (ProfileLayoutMode10, ProfileLayoutMode20 and ProfileLayoutMode7).
 * PageModelFactory's helpers append CommandActionModel entries to its Actions list, localize
 * actions through the owning plugin, and sort its collections once filled. Its small nested
 * classes each hold one captured value (a prefix, plugin, mode or device type) so their instance
 * methods can serve as LINQ predicates and projections. Page models inherit from ControlContainer,
 * which numbers controls by position, and TouchPageModel then locks device navigation buttons as
 * read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteFen
{
    public partial class ZalbevanWebSocketServer
    {
        private partial class PageModelFactory
        {
            /// <summary>
            /// For every workspace of the mode, adds a workspace navigation action, but only when
            /// the mode has more than one workspace, then one navigation action for each press
            /// page. For example, 2 workspaces with 3 press pages each give 2 + 6 = 8 actions,
            /// while 1 workspace with 3 pages gives only the 3 page actions.
            /// </summary>
            private void AppendNavigationActions(
                EvteFen.Devices.Zalbevan7Devices.ProfileLayoutMode7 mode,
                bool isFirstMode)
            {
                foreach (var workspace in mode.Workspaces)
                {
                    // Only the first mode puts its actions under a group named after the mode; for
                    // later modes the group name is null.
                    var groupName = isFirstMode ? mode.ModeName : null;
                    // A mode with a single workspace has nothing to switch between, so it gets no
                    // workspace-level entry.
                    if (mode.Workspaces.Count > 1)
                    {
                        // The parameter is the mode name and workspace name joined by
                        // WorkspaceParamSeparator, so the command can tell which mode the
                        // workspace belongs to.
                        var navigationAction = new ZalbevanWebSocketServer.CommandActionModel(
                            CommonStrings.GenericPluginName,
                            GenericPlugin.NavigationCommandAppCommand,
                            mode.ModeName + GenericPlugin.WorkspaceParamSeparator + workspace.Name,
                            workspace.DisplayName,
                            workspace.Description,
                            GenericPlugin.NavigationCommandResetActionName,
                            GenericActions.NavigationSuperGroupName,
                            groupName,
                            false);
                        this.Actions.Add(navigationAction);
                    }
                    foreach (var page in workspace.PressPages)
                    {
                        // The page parameter extends the workspace path by one level (mode,
                        // workspace, page, each joined by WorkspaceParamSeparator); here the
                        // command and reset names come from string resources rather than
                        // GenericPlugin constants.
                        var pageNavigationAction = new ZalbevanWebSocketServer.CommandActionModel(
                                    CommonStrings.GenericPluginName,
                                    StringResources.Lookup(38817),
                                    $"{mode.ModeName}{GenericPlugin.WorkspaceParamSeparator}{workspace.Name}{GenericPlugin.WorkspaceParamSeparator}{page.Name}",
                                    page.DisplayName,
                                    page.Description,
                                    StringResources.Lookup(38832),
                                    GenericActions.NavigationSuperGroupName,
                                    groupName,
                                    false);
                        this.Actions.Add(pageNavigationAction);
                    }
                }
            }

            /// <summary>
            /// Overwrites the action's display name, group name and description in place with
            /// localized text; when the plugin has no Localization the action keeps its original
            /// strings. ActionFactory.CreateAction calls this on every model it builds.
            /// </summary>
            private void TranslateAction(Plugin plugin, ZalbevanWebSocketServer.Action2 action)
            {
                if (plugin.Localization != null)
                {
                    action.DisplayName = plugin.Localization.LocalizeDisplayName(action.DisplayName);
                    action.GroupName = plugin.Localization.LocalizeGroupName(action.GroupName);
                    action.Description = plugin.Localization.GetString(action.Description);
                }
            }

            /// <summary>
            /// Sorts the four collections in place using each element type's default comparison, so
            /// the order that clients receive depends on how those model types compare.
            /// </summary>
            private void SortActions()
            {
                this.Actions.Sort();
                this.ProfileActionTemplates.Sort();
                this.ProfileActions.Sort();
                this.Macros.Sort();
            }

            /// <summary>
            /// Builds one page navigation action from the three ref structs, stores it in
            /// actionEntry.Action and appends it to Actions. The structs are passed by ref so that
            /// the assignment to actionEntry.Action reaches the caller's copy; passed by value, the
            /// created action would be lost. The parameter joins mode, workspace and page names
            /// with a separator looked up from string resources.
            /// </summary>
            private void AppendPageAction(
                string pageName,
                ProfileLayoutItem page,
                string commandName,
                string resetActionName,
                ref ModeEntry modeEntry,
                ref NavigationWorkspaceScope workspaceScope,
                ref ActionEntry actionEntry)
            {
                actionEntry.Action = new ZalbevanWebSocketServer.CommandActionModel(
                    CommonStrings.GenericPluginName,
                    commandName,
                    $"{modeEntry.Mode.ModeName}{StringResources.Lookup(38615)}{workspaceScope.Workspace.Name}{StringResources.Lookup(38615)}{pageName}",
                    page.DisplayName,
                    page.Description,
                    resetActionName,
                    GenericActions.NavigationSuperGroupName,
                    actionEntry.GroupName,
                    false);
                this.Actions.Add(actionEntry.Action);
            }

            /// <summary>
            /// One instance plus a set of static delegate fields; each instance method below is a
            /// one-line projection or predicate whose signature matches one of the fields, for use
            /// in Select and Where calls.
            /// </summary>
            private sealed class DelegateCache
            {
                public static readonly DelegateCache Instance = new DelegateCache();
                public static Func<ApplicationProfileMacroCommandBase, ZalbevanWebSocketServer.MacroActionDescriptor> MacroCommandSelector;
                public static Func<ApplicationProfileMacroAdjustment, ZalbevanWebSocketServer.MacroAdjustmentModel> MacroAdjustmentSelector;
                public static Func<KeyValuePair<string, uint>, string> ParameterNameSelector;
                public static Func<KeyValuePair<string, uint>, uint> ParameterValueSelector;
                public static Func<ProfileLayoutEncoderPage, ZalbevanWebSocketServer.EncoderPageModel> EncoderPageSelector;
                public static Func<ProfileLayoutWheelPage, ZalbevanWebSocketServer.WheelPageModel> WheelPageSelector;
                public static Func<EvteFen.Devices.Zalbevan7Devices.ProfileLayoutPage7, ZalbevanWebSocketServer.TouchPageModel> ButtonPageSelector;
                public static Func<EvteFen.Devices.Zalbevan7Devices.ProfileLayoutPage7, ZalbevanWebSocketServer.EncoderPageModel> EncoderPage7Selector;
                public static Func<PluginActionParameter, bool> HasResetSelector;
                public static Func<ApplicationProfileAction, ZalbevanWebSocketServer.ProfileActionModel> ProfileActionSelector;
                public static Func<ApplicationProfileAction, ZalbevanWebSocketServer.ProfileActionModel> TemplateActionSelector;

                /// <summary>
                /// Leaves the choice of macro command model to
                /// ModelFactory.CreateMacroCommandModel.
                /// </summary>
                internal ZalbevanWebSocketServer.MacroActionDescriptor CreateMacroModel(ApplicationProfileMacroCommandBase x)
                {
                    return ZalbevanWebSocketServer.ModelFactory.CreateMacroCommandModel(x);
                }

                internal ZalbevanWebSocketServer.MacroAdjustmentModel CreateMacroAdjustmentModel(ApplicationProfileMacroAdjustment x)
                {
                    return new ZalbevanWebSocketServer.MacroAdjustmentModel(x);
                }

                /// <summary>
                /// Used with GetParameterValue2 to split a name-to-number pair into its key and its
                /// value.
                /// </summary>
                internal string GetParameterName2(KeyValuePair<string, uint> x)
                {
                    return x.Key;
                }

                internal uint GetParameterValue2(KeyValuePair<string, uint> x)
                {
                    return x.Value;
                }

                internal ZalbevanWebSocketServer.EncoderPageModel CreateEncoderPageModel2(
                    ProfileLayoutEncoderPage x)
                {
                    return new ZalbevanWebSocketServer.EncoderPageModel(x);
                }

                internal ZalbevanWebSocketServer.WheelPageModel CreateWheelPageModel(ProfileLayoutWheelPage x)
                {
                    return new ZalbevanWebSocketServer.WheelPageModel(x);
                }

                internal ZalbevanWebSocketServer.TouchPageModel CreateButtonPageModel2(
                    EvteFen.Devices.Zalbevan7Devices.ProfileLayoutPage7 x)
                {
                    return new ZalbevanWebSocketServer.TouchPageModel(x);
                }

                internal ZalbevanWebSocketServer.EncoderPageModel CreateEncoderPage7Model(
                    EvteFen.Devices.Zalbevan7Devices.ProfileLayoutPage7 x)
                {
                    return new ZalbevanWebSocketServer.EncoderPageModel(x);
                }

                /// <summary>
                /// Predicate that keeps only parameters with a reset.
                /// </summary>
                internal bool IsResetParameter(PluginActionParameter x)
                {
                    return x.HasReset;
                }

                internal ZalbevanWebSocketServer.ProfileActionModel CreateProfileActionModel4(
                    ApplicationProfileAction x)
                {
                    return new ZalbevanWebSocketServer.ProfileActionModel(x);
                }

                internal ZalbevanWebSocketServer.ProfileActionModel CreateTemplateActionModel(
                    ApplicationProfileAction x)
                {
                    return new ZalbevanWebSocketServer.ProfileActionModel(x);
                }
            }

            /// <summary>
            /// Predicate over name-to-number pairs that keeps entries whose key starts with Prefix,
            /// ignoring case; Prefix has to be set before the method is used.
            /// </summary>
            private sealed class PluginColorFilter
            {
                public string Prefix;

                internal bool MatchesPrefix(KeyValuePair<string, uint> x)
                {
                    return x.Key.StartsWithNoCase(this.Prefix);
                }
            }

            /// <summary>
            /// Holds the profile so every button page is built with that profile's DeviceType,
            /// which TouchPageModel needs in order to find and lock its navigation buttons.
            /// </summary>
            private sealed class ButtonPageFactory
            {
                public ApplicationProfile Profile;
                public Func<ProfileLayoutButtonPage, ZalbevanWebSocketServer.TouchPageModel> PageSelector;

                internal ZalbevanWebSocketServer.TouchPageModel CreateButtonPage(
                    ProfileLayoutButtonPage x)
                {
                    return new ZalbevanWebSocketServer.TouchPageModel(x, this.Profile.DeviceType);
                }
            }

            /// <summary>
            /// Keeps modes that the owning plugin marks as customizable.
            /// </summary>
            private sealed class CustomizableModeFilter
            {
                public Plugin OwnerPlugin;

                internal bool IsModeCustomizable(ProfileLayoutMode x)
                {
                    // The name is looked up as either a mode or a sub-mode; an unknown name yields
                    // null, which GetValueOrDefault turns into false, so unknown modes are treated
                    // as not customizable.
                    bool? nullable = this.OwnerPlugin.GetModeOrSubMode(x.ModeName)?.IsCustomizable;
                    return nullable.GetValueOrDefault();
                }
            }

            /// <summary>
            /// Same test as CustomizableModeFilter: a mode passes only if the plugin finds it and
            /// reports IsCustomizable.
            /// </summary>
            private sealed class CtFamilyScope
            {
                public Plugin OwnerPlugin;

                internal bool IsSubModeCustomizable(ProfileLayoutMode x)
                {
                    bool? nullable = this.OwnerPlugin.GetModeOrSubMode(x.ModeName)?.IsCustomizable;
                    return nullable.GetValueOrDefault();
                }
            }

            /// <summary>
            /// Holds a ProfileLayoutMode20 so each workspace model built from it records the name
            /// of the mode that owns it.
            /// </summary>
            private sealed class CtModeScope
            {
                public ProfileLayoutMode20 Mode;

                internal ZalbevanWebSocketServer.WorkspaceModel CreateWorkspace4(
                    ProfileLayoutWorkspace20 x)
                {
                    return new ZalbevanWebSocketServer.WorkspaceModel(this.Mode.ModeName, x);
                }
            }

            /// <summary>
            /// Same customizable-mode test again; a name the plugin does not know counts as false.
            /// </summary>
            private sealed class ExtendedFamilyScope
            {
                public Plugin OwnerPlugin;

                internal bool IsCustomizableMode(ProfileLayoutMode x)
                {
                    bool? nullable = this.OwnerPlugin.GetModeOrSubMode(x.ModeName)?.IsCustomizable;
                    return nullable.GetValueOrDefault();
                }
            }

            /// <summary>
            /// ProfileLayoutMode7 version of CtModeScope: workspace models get the mode's name as
            /// their owner.
            /// </summary>
            private sealed class ExtendedModeScope
            {
                public EvteFen.Devices.Zalbevan7Devices.ProfileLayoutMode7 Mode;

                internal ZalbevanWebSocketServer.WorkspaceModel CreateWorkspace7(
                    EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7 x)
                {
                    return new ZalbevanWebSocketServer.WorkspaceModel(this.Mode.ModeName, x);
                }
            }

            /// <summary>
            /// Predicate matching application modes by name, ignoring case.
            /// </summary>
            private sealed class ModeNameMatcher
            {
                public string Name2;

                internal bool NameMatches(ApplicationMode x)
                {
                    return x.Name.EqualsNoCase(this.Name2);
                }
            }

            /// <summary>
            /// Holds the device type, plugin and factory needed to filter a plugin's actions by
            /// device support and to turn each action parameter into a localized model.
            /// </summary>
            private sealed class ActionFactory
            {
                public DeviceType TargetDeviceType;
                public Plugin OwnerPlugin;
                public PageModelFactory Catalog;

                internal bool IsDeviceSupported3(PluginAction x)
                {
                    return x.IsDeviceSupported(this.TargetDeviceType);
                }

                /// <summary>
                /// Multi-state is checked first, so an action that is both multi-state and a
                /// command becomes a MultiStateActionModel; only non-multi-state commands become
                /// CommandActionModel, and everything else becomes a ResetActionDescriptor. The
                /// chosen model is then localized before it is returned.
                /// </summary>
                internal ZalbevanWebSocketServer.Action2 CreateAction(PluginAction action, PluginActionParameter x)
                {
                    ZalbevanWebSocketServer.Action2 model;
                    if (PluginActionExtensions.IsMultiStateAction(action))
                    {
                        model = new ZalbevanWebSocketServer.MultiStateActionModel(this.OwnerPlugin.Name, action, x);
                    }
                    else if (action.IsCommand)
                    {
                        model = new ZalbevanWebSocketServer.CommandActionModel(this.OwnerPlugin.Name, action, x);
                    }
                    else
                    {
                        model = new ZalbevanWebSocketServer.ResetActionDescriptor(this.OwnerPlugin.Name, action, x);
                    }
                    this.Catalog.TranslateAction(this.OwnerPlugin, model);
                    return model;
                }
            }

            /// <summary>
            /// Binds one plugin action so that projecting its parameter list yields one action
            /// model per parameter, all created by the same ActionFactory.
            /// </summary>
            private sealed class ActionParameterBinder
            {
                public PluginAction Action;
                public ActionFactory ActionFactory;

                internal ZalbevanWebSocketServer.Action2 CreateActionFromParameter(PluginActionParameter x)
                {
                    return this.ActionFactory.CreateAction(this.Action, x);
                }
            }

            /// <summary>
            /// Keeps application actions whose name starts with Prefix (ignoring case) and that the
            /// factory reports as supported.
            /// </summary>
            private sealed class ProfileActionFilter
            {
                public string Prefix;
                public PageModelFactory Catalog;

                internal bool IsSupportedAction(ApplicationAction x)
                {
                    // Because && short-circuits, the support check runs only for names that
                    // already match the prefix.
                    return x.Name.StartsWithNoCase(this.Prefix)
                           && this.Catalog.IsProfileActionSupported(x.Name);
                }

                /// <summary>
                /// Builds the model with the factory's evteFen instance passed along with the
                /// action.
                /// </summary>
                internal ZalbevanWebSocketServer.ProfileActionModel CreateProfileAction2(ApplicationAction x)
                {
                    return ZalbevanWebSocketServer.ModelFactory.CreateProfileActionModel(this.Catalog.evteFen, x);
                }
            }

            /// <summary>
            /// Same prefix and support test as ProfileActionFilter, applied to the template action
            /// name of a profile action.
            /// </summary>
            private sealed class ProfileActionPluginScope
            {
                public string Prefix;
                public PageModelFactory Catalog;

                internal bool IsSupportedTemplateAction(ApplicationProfileAction x)
                {
                    return x.TemplateActionName.StartsWithNoCase(this.Prefix)
                           && this.Catalog.IsProfileActionSupported(x.TemplateActionName);
                }
            }

            /// <summary>
            /// Carries the mode being processed into AppendPageAction, which reads Mode.ModeName
            /// from it.
            /// </summary>
            private struct ModeEntry
            {
                public ProfileLayoutMode20 Mode;

                public PageModelFactory Catalog;
            }

            /// <summary>
            /// Carries the current workspace into AppendPageAction, which reads Workspace.Name from
            /// it.
            /// </summary>
            private struct NavigationWorkspaceScope
            {
                public ProfileLayoutWorkspace20 Workspace;
            }

            /// <summary>
            /// GroupName goes into AppendPageAction and Action comes back out of it, once that
            /// method has assigned the new navigation action.
            /// </summary>
            private struct ActionEntry
            {
                public ZalbevanWebSocketServer.CommandActionModel Action;

                public string GroupName;
            }
        }

        /// <summary>
        /// Snapshot of one mode: its name, its parent's name, its home workspace and the names of
        /// all its workspaces, filled by one constructor for each layout type.
        /// </summary>
        private class ModeModel
        {
            public string ModeName
            {
                get
                {
                    return this.modeName;
                }
            }

            public string ParentModeName
            {
                get
                {
                    return this.parentModeName;
                }
            }

            public string HomeWorkspaceName
            {
                get
                {
                    return this.homeWorkspaceName;
                }
            }

            public List<string> WorkspaceNames
            {
                get
                {
                    return this.workspaceNames;
                }
            }

            /// <summary>
            /// A ProfileLayoutMode10 has no workspace list, so names are built from the mode name.
            /// The name from GetWorkspaceName10(modeName, false) is always added first and becomes
            /// the home workspace; when isInitialProfile is false the variant built with true is
            /// added second. For example, an initial profile yields one name, any other profile
            /// yields two with the first as home.
            /// </summary>
            public ModeModel(
                EvteFen.Devices.Zalbevan1Devices.ProfileLayoutMode10 mode,
                bool isInitialProfile)
            {
                this.modeName = mode.ModeName;
                this.parentModeName = mode.ParentModeName;
                this.workspaceNames.Add(WorkspaceModel.GetWorkspaceName10(mode.ModeName, false));
                if (!isInitialProfile)
                {
                    this.workspaceNames.Add(WorkspaceModel.GetWorkspaceName10(mode.ModeName, true));
                }
                this.homeWorkspaceName = this.workspaceNames[0];
            }

            private readonly string modeName;
            private readonly string parentModeName;
            private readonly string homeWorkspaceName;
            private readonly List<string> workspaceNames = new List<string>();

            /// <summary>
            /// Unlike the ProfileLayoutMode10 version, the home workspace comes from the layout and
            /// need not be the first name in the list.
            /// </summary>
            public ModeModel(ProfileLayoutMode20 mode)
            {
                this.modeName = mode.ModeName;
                this.parentModeName = mode.ParentModeName;
                this.homeWorkspaceName = mode.HomeWorkspaceName;
                foreach (ProfileLayoutWorkspace20 workspace in mode.Workspaces)
                {
                    this.workspaceNames.Add(workspace.Name);
                }
            }

            /// <summary>
            /// Same copying as the ProfileLayoutMode20 version: the home workspace is taken from
            /// the layout and every workspace name is listed in order.
            /// </summary>
            public ModeModel(
                EvteFen.Devices.Zalbevan7Devices.ProfileLayoutMode7 mode)
            {
                this.modeName = mode.ModeName;
                this.parentModeName = mode.ParentModeName;
                this.homeWorkspaceName = mode.HomeWorkspaceName;
                foreach (var workspace in mode.Workspaces)
                {
                    this.workspaceNames.Add(workspace.Name);
                }
            }
        }

        /// <summary>
        /// Base for layout models, giving them an id, display name and description in three ways:
        /// an id from Helpers.NewGuid with empty texts, a given id with empty texts, or name,
        /// display name and description copied from a layout item.
        /// </summary>
        private abstract class LayoutItemBase : ZalbevanWebSocketServer.ActionModelBase
        {
            public LayoutItemBase()
                : base(Helpers.NewGuid(), "", "")
            {
            }

            public LayoutItemBase(string id)
                : base(id, "", "")
            {
            }

            public LayoutItemBase(ProfileLayoutItem page)
                : base(page.Name, page.DisplayName, page.Description)
            {
            }
        }

        /// <summary>
        /// Model of one workspace: the name of the mode that owns it and the names of its touch,
        /// encoder and wheel pages.
        /// </summary>
        private class WorkspaceModel : ZalbevanWebSocketServer.LayoutItemBase
        {
            private readonly string modeName;

            private readonly string[] touchPageNames;

            private readonly string[] encoderPageNames;

            private readonly string[] wheelPageNames;

            public string ModeName
            {
                get
                {
                    return this.modeName;
                }
            }

            public string[] TouchPageNames
            {
                get
                {
                    return this.touchPageNames;
                }
            }

            public string[] EncoderPageNames
            {
                get
                {
                    return this.encoderPageNames;
                }
            }

            public string[] WheelPageNames
            {
                get
                {
                    return this.wheelPageNames;
                }
            }

            /// <summary>
            /// Builds a workspace with exactly one touch page and one encoder page. The base gives
            /// an empty display name, so DisplayName is set afterwards from the argument.
            /// </summary>
            public WorkspaceModel(
                string modeName,
                string name,
                string touchPageName,
                string encoderPageName,
                string displayName)
                : base(name)
            {
                this.touchPageNames = new string[1]
                {
                    touchPageName
                };
                this.encoderPageNames = new string[1]
                {
                    encoderPageName
                };
                this.modeName = modeName;
                this.DisplayName = displayName;
            }

            /// <summary>
            /// ToArray copies the page names into new arrays, so the model does not change when the
            /// layout's lists change later.
            /// </summary>
            public WorkspaceModel(string modeName, ProfileLayoutWorkspace20 workspace)
                : base(workspace)
            {
                this.touchPageNames = workspace.TouchPageNames.ToArray();
                this.encoderPageNames = workspace.EncoderPageNames.ToArray();
                this.wheelPageNames = workspace.WheelPageNames.ToArray();
                this.modeName = modeName;
            }

            /// <summary>
            /// Sorts pages by type: Grid pages become touch pages and RotaryEncoder pages become
            /// encoder pages. This layout type has no wheels, so the wheel list is an empty array.
            /// </summary>
            public WorkspaceModel(
                string modeName,
                EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7 workspace)
                : base(workspace)
            {
                this.touchPageNames = workspace.GetPageNames(
                    EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Grid);
                this.encoderPageNames = workspace.GetPageNames(
                    EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.RotaryEncoder);
                this.modeName = modeName;
                this.wheelPageNames = Array.Empty<string>();
            }

            /// <summary>
            /// The flag only chooses the prefix put before the mode name:
            /// HomePluginModeWorkspacePrefix when true, PluginModeHomeWorkspacePrefix when false.
            /// </summary>
            public static string GetWorkspaceName10(string modeName, bool isFirstMode)
            {
                return isFirstMode
                           ? GenericPlugin.HomePluginModeWorkspacePrefix + modeName
                           : GenericPlugin.PluginModeHomeWorkspacePrefix + modeName;
            }
        }

        /// <summary>
        /// Shared state of every control: a numeric Id (its position in a page, or a device control
        /// code) and a flag that keeps clients from editing it.
        /// </summary>
        private class ControlBase
        {
            private int id;

            private bool isReadOnly;

            public int Id
            {
                get
                {
                    return this.id;
                }

                set
                {
                    this.id = value;
                }
            }

            public bool IsReadOnly
            {
                get
                {
                    return this.isReadOnly;
                }

                set
                {
                    this.isReadOnly = value;
                }
            }
        }

        // All profile page models with a fixed number of controls.
        private class ControlContainer<TControl> : ZalbevanWebSocketServer.LayoutItemBase
            where TControl : ZalbevanWebSocketServer.ButtonControl
        {
            private readonly TControl[] controls;

            public TControl[] Controls
            {
                get
                {
                    return this.controls;
                }
            }

            /// <summary>
            /// Makes an array of the given length whose slots start out null; controls are not
            /// created here.
            /// </summary>
            public ControlContainer(int quantity)
            {
                this.controls = new TControl[quantity];
            }

            public ControlContainer(string id, int quantity)
                : base(id)
            {
                this.controls = new TControl[quantity];
            }

            /// <summary>
            /// Copies the controls into an array and renumbers their Ids by position, 0 to n−1. Any
            /// Id set earlier, such as the control code stored by a ButtonControl constructor, is
            /// replaced by that position; three controls end up with Ids 0, 1 and 2.
            /// </summary>
            public ControlContainer(ProfileLayoutItem page, IEnumerable<TControl> controls)
                : base(page)
            {
                this.controls = controls.ToArray();
                for (int index = 0; index < this.Controls.Length; ++index)
                {
                    this.Controls[index].Id = index;
                }
            }
        }

        /// <summary>
        /// A control with a press action and a function-modifier press action, both copied at
        /// construction and read-only after that.
        /// </summary>
        private class ButtonControl : ZalbevanWebSocketServer.ControlBase
        {
            private readonly string pressAction;

            private readonly string fnPressAction;

            public string PressAction
            {
                get
                {
                    return this.pressAction;
                }
            }

            public string FnPressAction
            {
                get
                {
                    return this.fnPressAction;
                }
            }

            /// <summary>
            /// Leaves Id at 0; ControlContainer assigns the position when the page is built.
            /// </summary>
            public ButtonControl(ProfileLayoutButton button)
            {
                this.pressAction = button.PressAction;
                this.fnPressAction = button.FnPressAction;
            }

            public ButtonControl(
                DeviceControlCode controlCode,
                string pressAction,
                string fnPressAction)
            {
                // Stores the device control code, cast to int, as the control's Id.
                this.Id = (int)controlCode;
                this.pressAction = pressAction;
                this.fnPressAction = fnPressAction;
            }

            /// <summary>
            /// A ProfileLayoutControl7 has no function press action, so null is passed for it.
            /// </summary>
            public ButtonControl(EvteFen.Devices.Zalbevan7Devices.ProfileLayoutControl7 control)
                : this((DeviceControlCode)control.ControlId, control.PressAction, null)
            {
            }
        }

        /// <summary>
        /// Page of button controls; each constructor forwards to ControlContainer, either reserving
        /// empty slots or converting every layout control to a ButtonControl.
        /// </summary>
        private class TouchPageModel : ZalbevanWebSocketServer.ControlContainer<ZalbevanWebSocketServer.ButtonControl>
        {
            public TouchPageModel(int quantity)
                : base(quantity)
            {
            }

            public TouchPageModel(string id, int quantity)
                : base(id, quantity)
            {
            }

            public TouchPageModel(
                ProfileLayoutButtonPage page)
                : base(page, page.Controls.Select(x => new ZalbevanWebSocketServer.ButtonControl(x)))
            {
            }

            /// <summary>
            /// After the page is built, asks PageNavigationHelper which button indexes act as
            /// previous and next page for this device type. If that device type has none, the page
            /// is left as built; otherwise both buttons are checked and locked when they still hold
            /// their navigation actions.
            /// </summary>
            public TouchPageModel(
                ProfileLayoutButtonPage page,
                DeviceType deviceType)
                : this(page)
            {
                int prevPageControlIndex;
                int nextPageControlIndex;
                if (!PageNavigationHelper.TryGetTouchPagesNavigationControlIndexes(
                        deviceType,
                        out prevPageControlIndex,
                        out nextPageControlIndex))
                {
                    return;
                }
                this.MarkControlReadOnly(prevPageControlIndex, PageNavigationHelper.PrevPageActionName);
                this.MarkControlReadOnly(nextPageControlIndex, PageNavigationHelper.NextPageActionName);
            }

            public TouchPageModel(EvteFen.Devices.Zalbevan7Devices.ProfileLayoutPage7 page)
                : base(page, page.Controls.Select(x => new ZalbevanWebSocketServer.ButtonControl(x)))
            {
            }

            /// <summary>
            /// Same prefix choice as WorkspaceModel.GetWorkspaceName10, but with the button page
            /// name constants.
            /// </summary>
            public static string GetButtonPageName10(string modeName, bool isFirstMode)
            {
                return isFirstMode
                           ? GenericPlugin.HomePluginModeButtonPageName + modeName
                           : GenericPlugin.PluginModeHomeButtonPageName + modeName;
            }

            /// <summary>
            /// Does nothing when the index is past the end of the array or the slot is null, as
            /// happens with pages built from a quantity. A control is locked only when its press
            /// action equals the navigation action name, ignoring case, so a button given some
            /// other action stays editable.
            /// </summary>
            private void MarkControlReadOnly(int buttonIndex, string actionName)
            {
                if (this.Controls.Length <= buttonIndex)
                {
                    return;
                }
                ZalbevanWebSocketServer.ButtonControl control = this.Controls[buttonIndex];
                if (control == null
                    || !control.PressAction.EqualsNoCase(actionName))
                {
                    return;
                }
                control.IsReadOnly = true;
            }
        }

        /// <summary>
        /// Button control that also has a rotate action and a function-modifier rotate action.
        /// </summary>
        private class EncoderControl : ZalbevanWebSocketServer.ButtonControl
        {
            private readonly string rotateAction;
            private readonly string fnRotateAction;
            public string RotateAction
            {
                get
                {
                    return this.rotateAction;
                }
            }

            public string FnRotateAction
            {
                get { return this.fnRotateAction; }
            }

            /// <summary>
            /// The press actions are copied by the button constructor, which takes the encoder as a
            /// ProfileLayoutButton; the rotate action is then copied here.
            /// </summary>
            public EncoderControl(ProfileLayoutEncoder encoder)
                : base(encoder)
            {
                this.rotateAction = encoder.RotateAction;
            }

            public EncoderControl(
                DeviceControlCode controlCode,
                string pressAction,
                string fnPressAction,
                string rotateAction,
                string fnRotateAction)
                : base(controlCode, pressAction, fnPressAction)
            {
                this.rotateAction = rotateAction;
                this.fnRotateAction = fnRotateAction;
            }

            /// <summary>
            /// A ProfileLayoutControl7 encoder gets only its rotate action: both press actions and
            /// the function rotate action are null, and its Id starts out as the control code.
            /// </summary>
            public EncoderControl(EvteFen.Devices.Zalbevan7Devices.ProfileLayoutControl7 control)
                : base((DeviceControlCode)control.ControlId, null, null)
            {
                this.rotateAction = control.RotateAction;
                this.fnRotateAction = null;
            }
        }

        private partial class EncoderPageModel : ZalbevanWebSocketServer.ControlContainer<ZalbevanWebSocketServer.EncoderControl>
        {
            /// <summary>
            /// Wraps every encoder of the page in an EncoderControl; the base constructor then
            /// numbers them by position.
            /// </summary>
            public EncoderPageModel(ProfileLayoutEncoderPage page)
                : base(page, page.Controls.Select(x => new ZalbevanWebSocketServer.EncoderControl(x)))
            {
            }
            public EncoderPageModel(int quantity)
                : base(quantity)
            {
            }

            public EncoderPageModel(string id, int quantity)
                : base(id, quantity)
            {
            }
        }
    }
}
