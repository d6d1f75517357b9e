/*
 * Builds the view models that the configuration window uses for an application profile's actions,
 * macros and device pages. ActionModelFactory turns profile actions, macros and plugin action
 * strings into typed models. It picks a multi-state class when the plugin action or macro has
 * states, and it localizes plugin models as it builds them. ActionListBuilder sends profile
 * commands, adjustments and actions, then macro commands and macro adjustments, through one
 * super-group filter into two sorted lists. ProfileImageBuilder works out the layout mode,
 * workspace and first press and rotate pages, preferring a matching device's live state over the
 * profile's stored layout. ActionCatalog holds the profile info, settings, colors and lists that
 * result.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Newtonsoft.Json.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Shared base for named actions. Name is fixed once the constructor has run, while
        /// DisplayName and Description can still be replaced afterwards.
        /// </summary>
        private abstract class ActionModelBase
        {
            private readonly String name;
            private String displayName;
            private String description;

            public string Name => this.name;
            public string DisplayName
            {
                get => this.displayName;
                set => this.displayName = value;
            }
            public string Description
            {
                get => this.description;
                set => this.description = value;
            }

            protected ActionModelBase(String name, String displayName, String description)
            {
                this.name = name;
                this.DisplayName = displayName;
                this.Description = description;
            }
        }

        /// <summary>
        /// One application profile action. The parsed action name, display name, description, group
        /// names and command flag go to the base. This class adds the profile action type, the
        /// parameter, the reset command and the click rate limit.
        /// </summary>
        private class ProfileActionModel : ActionModel
        {
            private Boolean isResetCommand;
            private String resetCommandName;
            private readonly Boolean isProfileAction;
            private readonly String profileActionType;
            private readonly String actionParameter;
            private readonly String templateActionName;
            private readonly Dictionary<String, String> actionParameters;
            private Boolean isMultiState;
            private List<PluginMultistateDynamicCommandState> states;
            private readonly Int32 clickRateLimit;

            public Boolean IsResetCommand
            {
                get => this.isResetCommand;
                protected set => this.isResetCommand = value;
            }
            public String ResetCommandName
            {
                get => this.resetCommandName;
                set => this.resetCommandName = value;
            }
            public Boolean IsProfileAction => this.isProfileAction;
            public String ProfileActionType => this.profileActionType;
            public String ActionParameter => this.actionParameter;
            public String TemplateActionName => this.templateActionName;
            public Dictionary<String, String> ActionParameters => this.actionParameters;
            public Boolean IsMultiState
            {
                get => this.isMultiState;
                protected set => this.isMultiState = value;
            }
            public List<PluginMultistateDynamicCommandState> States
            {
                get => this.states;
                set => this.states = value;
            }
            public Int32 ClickRateLimit => this.clickRateLimit;

            /// <summary>
            /// The action name is parsed twice, once for the base and once here. For a name that
            /// parses into plugin P, action A and parameter X, TemplateActionName is built from P
            /// and A alone. X becomes ActionParameter unless a legacy parameter is present.
            /// </summary>
            public ProfileActionModel(ApplicationAction action, PluginAction pluginAction) : base(new ActionString(action.Name), action.DisplayName, action.Description, action.GroupName, action.SuperGroupName, action.IsCommand, null, false)
            {
                // The action's own type wins. The plugin action is null when the caller did no
                // plugin lookup or the lookup found nothing, and the type is then null unless the
                // action carries one.
                this.profileActionType = action.ProfileActionType ?? pluginAction?.ProfileActionType;
                var actionString = new ActionString(action.Name);
                this.templateActionName = ActionString.ToString(actionString.PluginName, actionString.ActionName, null);
                // A legacy parameter replaces the one parsed from the name, even when the name
                // carries its own parameter.
                this.actionParameter = action.LegacyProfileActionParameter ?? actionString.ActionParameter;
                this.IsResetCommand = action.IsResetCommand;
                this.ResetCommandName = action.ResetCommandName;
                this.clickRateLimit = action.ClickRateLimit;
            }
        }

        /// <summary>
        /// Profile action backed by a plugin action that has states. Its States hides the base List
        /// property with an array, so code that holds the object as ProfileActionModel reads the
        /// base list instead.
        /// </summary>
        private class MultiStateProfileActionModel : ProfileActionModel
        {
            private readonly PluginMultistateDynamicCommandState[] states;

            public PluginMultistateDynamicCommandState[] States => this.states;

            public MultiStateProfileActionModel(ApplicationAction action, PluginAction pluginAction, IEnumerable<PluginMultistateDynamicCommandState> states) : base(action, pluginAction)
            {
                // IsMultiState has a protected setter, so only derived models such as this one can
                // mark themselves multi-state.
                this.IsMultiState = true;
                // ToArray copies the states now, so later changes to the source collection do not
                // reach this model. A null sequence makes ToArray throw ArgumentNullException.
                this.states = states.ToArray();
            }
        }

        /// <summary>
        /// Resolves, entirely in its constructor, which layout mode, workspace and first press and
        /// rotate pages to show for a profile. It also counts that workspace's pages of each kind.
        /// </summary>
        private class ProfileImageBuilder
        {
            /// <summary>
            /// Carries the chosen layout mode and workspace name into the static helpers. Passing
            /// it by ref lets them read the same values without copying the struct.
            /// </summary>
            private struct LayoutLookup
            {
                public global::EvteFen.Devices.Zalbevan7Devices.ProfileLayoutMode7 layoutMode;
                public String workspaceName;
            }

            /// <summary>
            /// EvteFen names the aliased service class here, which is why the device types are
            /// reached through the global:: qualified namespace.
            /// </summary>
            private readonly EvteFen service;
            private readonly ApplicationProfile profile;
            private readonly ApplicationProfileInfo profileInfo;
            private readonly DictionaryNoCase<String> actionImages;
            private readonly List<ActionModel2> pluginActions;
            private readonly List<ProfileActionModel> profileActions;
            private readonly ButtonPageModel firstPressPage;
            private readonly EncoderPageModel firstRotatePage;
            private readonly Int32 pressPageCount;
            private readonly Int32 rotatePageCount;

            public ApplicationProfileInfo ProfileInfo => this.profileInfo;
            public DictionaryNoCase<String> ActionImages => this.actionImages;
            public List<ActionModel2> PluginActions => this.pluginActions;
            public List<ProfileActionModel> ProfileActions => this.profileActions;
            public ButtonPageModel FirstPressPage => this.firstPressPage;
            public EncoderPageModel FirstRotatePage => this.firstRotatePage;
            public Int32 PressPageCount => this.pressPageCount;
            public Int32 RotatePageCount => this.rotatePageCount;
            public ProfileImageBuilder(EvteFen evteFen, ApplicationProfile profile, PluginImageSize imageSize)
            {
                var layoutLookup = default(LayoutLookup);
                this.actionImages = new DictionaryNoCase<String>();
                this.pluginActions = new List<ActionModel2>();
                this.profileActions = new List<ProfileActionModel>();
                this.service = evteFen;
                // Only extended-family device types can be converted. Any other type stops here
                // with a load-data error before device state is read.
                if (!profile.DeviceType.IsZalbevanExtendedFamily())
                {
                    throw new ZalbevanException("Zalbevan CT and TX file conversion is not supported.", ZalbevanErrorCodes.LoadDataError);
                }
                this.profile = profile;

                // Finds a device state with the same device type and a profile of the same name,
                // compared without case. It is null when nothing matches.
                var deviceState = this.service.StateManager.GetDeviceStates().Where(this.MatchesDevice).FirstOrDefault();

                var profileState7 = deviceState?.ProfileState as global::EvteFen.Devices.Zalbevan7Devices.ProfileState7;

                if (profileState7 != null)
                {
                    // The cast gives null when the live layout mode is not a ProfileLayoutMode7,
                    // which sends the code on to the stored-layout fallback below.
                    layoutLookup.layoutMode = deviceState?.ProfileState.LayoutMode as global::EvteFen.Devices.Zalbevan7Devices.ProfileLayoutMode7;
                }

                if (layoutLookup.layoutMode == null)
                {
                    // Clearing profileState7 means the workspace and page names below come from
                    // the stored layout rather than from a live state whose layout mode could not
                    // be used.
                    profileState7 = null;
                    // Falls back to the profile's first stored layout mode. An empty list or a
                    // different layout type leaves it null and leads to the throw below.
                    layoutLookup.layoutMode = profile.Layout.LayoutModes.FirstOrDefault() as global::EvteFen.Devices.Zalbevan7Devices.ProfileLayoutMode7;
                }

                if (layoutLookup.layoutMode == null)
                {
                    throw new ZalbevanException("Profile layout mode not found.", ZalbevanErrorCodes.ProfileLayoutModeNotFound);
                }
                this.profileInfo = new ApplicationProfileInfo(profile, null);

                // Without live state, the workspace is the layout's home workspace, or else the
                // first workspace's name. With no home workspace and no workspaces, it is null.
                layoutLookup.workspaceName = profileState7?.WorkspaceName ?? layoutLookup.layoutMode?.HomeWorkspaceName ?? layoutLookup.layoutMode.Workspaces.FirstOrDefault()?.Name;
                // Without live state, each page name is taken from the first workspace's first
                // page of that kind, not from the home workspace.
                var pressPageName = profileState7?.PressPageName ?? layoutLookup.layoutMode.Workspaces.FirstOrDefault()?.PressPages.FirstOrDefault()?.Name;
                var rotatePageName = profileState7?.RotatePageName ?? layoutLookup.layoutMode.Workspaces.FirstOrDefault()?.RotatePages.FirstOrDefault()?.Name;
                // Each first page falls back as described in TryGetLayoutPage. It is null only
                // when the layout mode has no page of that kind at all.
                this.firstPressPage = TryGetLayoutPage(pressPageName, global::EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Press, DeviceControlActionType.PressButton, out var pressPage, ref layoutLookup) ? new ButtonPageModel(pressPage, null) : null;
                this.firstRotatePage = TryGetLayoutPage(rotatePageName, global::EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Rotate, DeviceControlActionType.RotationNotched, out var rotatePage, ref layoutLookup) ? new EncoderPageModel(rotatePage) : null;
                this.pressPageCount = CountPages(global::EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Press, ref layoutLookup);
                this.rotatePageCount = CountPages(global::EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Rotate, ref layoutLookup);
            }
            /// <summary>
            /// A device matches when its type equals the profile's device type and its open profile
            /// has the same name, ignoring case.
            /// </summary>
            private Boolean MatchesDevice(DeviceState deviceState)
            {
                return deviceState.DeviceInfo.Type == this.profile.DeviceType && deviceState.ApplicationProfile.Name.EqualsNoCase(this.profile.Name);
            }
            /// <summary>
            /// Looks the page up by workspace, type and name. On a miss it takes the first page of
            /// that type from the whole layout mode, so a stale or null name still yields a page.
            /// It returns false only when that fallback also finds nothing.
            /// </summary>
            private static Boolean TryGetLayoutPage(String pageName, global::EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType pageType, DeviceControlActionType actionType, out global::EvteFen.Devices.Zalbevan7Devices.ProfileLayoutPage7 page, ref LayoutLookup layoutLookup)
            {
                if (!layoutLookup.layoutMode.TryGetPage(layoutLookup.workspaceName, pageType, pageName, out page))
                {
                    page = layoutLookup.layoutMode.GetPages(pageType).FirstOrDefault();
                }
                return page != null;
            }
            /// <summary>
            /// Counts only the pages in the chosen workspace, unlike the page lookup fallback,
            /// which ignores the workspace. A workspace with three press pages gives a press count
            /// of 3.
            /// </summary>
            private static Int32 CountPages(global::EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType pageType, ref ProfileImageBuilder.LayoutLookup layoutLookup)
            {
                return layoutLookup.layoutMode.GetPages(layoutLookup.workspaceName, pageType).Count();
            }
        }

        /// <summary>
        /// Collects a profile's actions and macros into two lists, keeping only items that pass the
        /// super-group filter.
        /// </summary>
        private class ActionListBuilder
        {
            private readonly EvteFen evteFen;
            private readonly ApplicationProfile profile;
            private readonly String superGroup;
            private readonly List<ProfileActionModel> profileActionItems = new List<ProfileActionModel>();
            private readonly List<MacroCommandModel> macroItems = new List<MacroCommandModel>();

            public List<ProfileActionModel> ProfileActions => this.profileActionItems;
            public List<MacroCommandModel> Macros => this.macroItems;
            /// <summary>
            /// All three action sources are appended before one sort, so the list is ordered across
            /// sources rather than per source. Macro commands and adjustments likewise share one
            /// sorted list.
            /// </summary>
            public ActionListBuilder(EvteFen evteFen, ApplicationProfile profile, String superGroup)
            {
                this.evteFen = evteFen;
                this.profile = profile;
                this.superGroup = superGroup;
                this.AppendProfileActions(profile.ProfileCommands);
                this.AppendProfileActions(profile.ProfileAdjustments);
                this.AppendProfileActions(profile.ProfileActions);
                this.ProfileActions.Sort();
                this.AppendMacroCommands();
                this.AppendMacroAdjustments();
                this.Macros.Sort();
            }
            private void AppendProfileActions(List<ApplicationAction> actions)
            {
                // The factory returns null only for a null action, given that evteFen is set
                // here. A null action would put a null entry in the list ahead of the sort.
                var items = actions.Where((action => this.IsInSuperGroup(action.SuperGroupName))).Select((action => ConfigurationWindowMessageHandler.ActionModelFactory.CreateProfileActionModel(this.evteFen, action)));
                this.ProfileActions.AddRange(items);
            }
            /// <summary>
            /// These actions skip the plugin lookup. They are built with a null plugin action and
            /// never become multi-state models.
            /// </summary>
            private void AppendProfileActions(List<ApplicationProfileAction> actions)
            {
                var items = actions.Where((action => this.IsInSuperGroup(action.SuperGroupName))).Select((action => new ProfileActionModel(action, null)));
                this.ProfileActions.AddRange(items);
            }
            private void AppendMacroCommands()
            {
                var items = this.profile.MacroCommands.Where((macro => this.IsInSuperGroup(macro.SuperGroupName))).Select(ActionModelFactory.CreateMacroCommandModel);
                this.Macros.AddRange(items);
            }
            private void AppendMacroAdjustments()
            {
                var items = this.profile.MacroAdjustments.Where((macro => this.IsInSuperGroup(macro.SuperGroupName))).Select((macro => new MacroAdjustmentModel(macro)));
                this.Macros.AddRange(items);
            }
            /// <summary>
            /// A null or empty filter admits every item. Otherwise names compare without case, so a
            /// filter of "Edit" admits "edit" but not null.
            /// </summary>
            private Boolean IsInSuperGroup(String superGroupName)
            {
                return !String.IsNullOrEmpty(this.superGroup) ? this.superGroup.EqualsNoCase(superGroupName) : true;
            }
        }

        /// <summary>
        /// Picks the concrete model class for profile actions, macros and plugin actions, and
        /// localizes the plugin models it creates.
        /// </summary>
        private static class ActionModelFactory
        {
            public static ProfileActionModel CreateProfileActionModel(EvteFen evteFen, ApplicationAction action)
            {
                if (evteFen == null || action == null)
                {
                    return null;
                }
                // The plugin action is looked up by the full action name. Its runtime type decides
                // between a multi-state and a plain model.
                var pluginAction = evteFen.PluginManager.GetPluginAction(action.Name);
                // A null plugin action matches neither type pattern and falls through to default,
                // giving a plain model with no plugin data.
                switch (pluginAction)
                {
                    case PluginMultistateDynamicCommand dynamicCommand:
                        {
                            return new MultiStateProfileActionModel(action, pluginAction, dynamicCommand.States);
                        }
                    case MultistateActionEditorCommand editorCommand:
                        {
                            return new MultiStateProfileActionModel(action, pluginAction, editorCommand.States);
                        }
                    default:
                        {
                            return new ProfileActionModel(action, pluginAction);
                        }
                }
            }
            /// <summary>
            /// The macro's IsMultiState flag, not its runtime type, chooses between the multi-state
            /// item and the plain actions item.
            /// </summary>
            public static MacroCommandModel CreateMacroCommandModel(ApplicationProfileMacroCommandBase macro)
            {
                return macro.IsMultiState ? new MacroMultiStateItem(macro as ApplicationProfileMacroMultiCommand) : new MacroActionsItem(macro as ApplicationProfileMacroCommand);
            }
            public static ActionModel2 CreatePluginActionModel(EvteFen evteFen, ActionString actionString)
            {
                // Yields null unless both the plugin and its named action are found.
                if (evteFen.PluginManager.TryGetPlugin(actionString.PluginName, out var plugin) && plugin.TryGetAction(actionString.ActionName, out var pluginAction))
                {
                    PluginActionParameter foundParameter = null;
                    // A parameter is resolved only when the action takes one, the string carries
                    // one and the plugin knows it. Otherwise the model is still built, with a null
                    // parameter. A parameter on an action that takes none is therefore ignored.
                    var actionParameter = pluginAction.HasParameter && actionString.HasParameter && plugin.TryGetActionParameter(actionString.ActionName, actionString.ActionParameter, ref foundParameter) ? foundParameter : null;
                    return ConfigurationWindowMessageHandler.ActionModelFactory.CreatePluginActionModel(plugin, pluginAction, actionParameter);
                }
                return null;
            }
            public static ActionModel2 CreatePluginActionModel(Plugin plugin, PluginAction pluginAction, PluginActionParameter actionParameter)
            {
                ActionModel2 actionModel;
                // Multi-state is checked first, so a multi-state command becomes a
                // MultiStateActionModel and not a CommandActionModel.
                if (pluginAction.IsMultiStateAction())
                {
                    actionModel = new MultiStateActionModel(plugin.Name, pluginAction, actionParameter);
                }
                else
                {
                    // Any single-state action that is not a command becomes a reset item.
                    actionModel = pluginAction.IsCommand ? new CommandActionModel(plugin.Name, pluginAction, actionParameter) : new ResetActionItem(plugin.Name, pluginAction, actionParameter);
                }
                TranslatePluginAction(plugin, actionModel);
                return actionModel;
            }

            /// <summary>
            /// Without localization the model keeps its untranslated texts.
            /// </summary>
            private static void TranslatePluginAction(Plugin plugin, ActionModel2 actionModel)
            {
                if (plugin.Localization != null && actionModel != null)
                {
                    // DisplayName and GroupName go through the localization object's own methods,
                    // while Description goes through the plugin's LocalizeString.
                    actionModel.DisplayName = plugin.Localization.LocalizeDisplayName(actionModel.DisplayName);
                    actionModel.GroupName = plugin.Localization.LocalizeGroupName(actionModel.GroupName);
                    actionModel.Description = plugin.LocalizeString(actionModel.Description);
                }
            }
        }

        private partial class ActionCatalog
        {
            /// <summary>
            /// Holds the catalog for one application and profile. All fields except the two
            /// first-page fields are read-only after construction.
            /// </summary>
            private readonly EvteFen evteFen;
            private readonly SupportedApplication application;
            private readonly ApplicationProfile profile;
            private readonly ApplicationProfileInfo profileInfo;
            private readonly DictionaryNoCase<String> profileSettings;
            private readonly Dictionary<String, UInt32> actionColors;
            private ButtonPageModel firstPressPage;
            private ButtonPageModel firstRotatePage;

            public ApplicationProfileInfo ProfileInfo => this.profileInfo;
            public DictionaryNoCase<String> ProfileSettings => this.profileSettings;
            /// <summary>
            /// These properties return the list and dictionary instances themselves, so a caller
            /// that changes them changes the catalog's contents.
            /// </summary>
            public List<ActionModel2> Actions => this.actions;
            public Dictionary<String, UInt32> ActionColors => this.actionColors;
            public List<ActionModel2> ProfileActionTemplates => this.profileActionTemplates;
            public List<ProfileActionModel> ProfileActions => this.profileActionItems;
            public List<MacroCommandModel> Macros => this.macroItems;
        }
    }
}
