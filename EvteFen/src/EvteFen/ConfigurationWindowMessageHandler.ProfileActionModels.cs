/*
 * Builds the view models the configuration window shows for an application profile.
 * InitialDataContext picks a layout mode, workspace and starting press and rotate pages for an
 * extended-family device profile. It prefers the live device state and otherwise falls back to the
 * profile's first layout mode. ModelFactory turns profile actions, macros and plugin actions into
 * model objects, choosing multistate variants where the action supports states and applying plugin
 * localization. ProfileActionsQuery gathers a profile's actions and macros that belong to a super
 * group and sorts them. PageModelFactory holds the profile data and page models that are handed
 * back to the window.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using EvteFen.Devices.Zalbevan7Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        private partial class InitialDataContext
        {
            /// <summary>
            /// Carries the chosen layout mode and workspace name together, passed by ref so the
            /// static helpers TryFindPage and CountPages both resolve against the same workspace.
            /// </summary>
            private struct LayoutContext
            {
                public ProfileLayoutMode7 layoutMode;

                public string workspaceName;
            }

            public InitialDataContext(EvteFen evteFen, ApplicationProfile profile, PluginImageSize imageSize)
            {
                this.evteFen = evteFen;
                this.profile = profile;

                // Profiles for other device families are rejected before any device state is read,
                // so the rest of the constructor can assume version-7 layout types.
                if (!profile.DeviceType.IsZalbevanExtendedFamily())
                {
                    throw new ZalbevanException(RM.Format("ProfileNotZalbevanExtendedFamilyDevice", new Object[0]), (ZalbevanErrorCodes)155, null);
                }

                // Takes the first running device whose device type equals the profile's and whose
                // profile name matches case-insensitively; the result is null when no such device
                // is connected.
                var deviceState = this.evteFen.StateManager.GetDeviceStates().Where(this.MatchesProfile).FirstOrDefault();
                var profileState = deviceState?.ProfileState as ProfileState7;
                // The live layout mode is read only when the state really is a ProfileState7; a
                // state of another type leaves both values null.
                var profileLayoutMode = profileState != null ? deviceState?.ProfileState.LayoutMode as ProfileLayoutMode7 : null;

                // If either value is missing, the live state is dropped entirely, so its workspace
                // and page names are never mixed with the profile's first stored layout mode.
                if (profileState == null || profileLayoutMode == null)
                {
                    profileState = null;
                    profileLayoutMode = profile.Layout.LayoutModes.FirstOrDefault() as ProfileLayoutMode7;
                }

                // Assigned before the early return, so profile info exists even when no layout is
                // found; the page models then stay null and the page counts stay zero.
                this.profileInfo = new ApplicationProfileInfo(profile, null);

                if (profileLayoutMode == null)
                {
                    Tracer.Warning($"Device layout missing: device: {profile.DeviceType}, ApplicationName: {profile.ApplicationName}, Profile: {profile.Name}");

                    return;
                }

                // Workspace falls back in order: the state's workspace, then the layout's home
                // workspace, then the first workspace's name; it is null if the layout has no
                // workspaces.
                var layoutContext = new LayoutContext
                {
                    layoutMode = profileLayoutMode,
                    workspaceName = (profileState?.WorkspaceName ?? (profileLayoutMode.HomeWorkspaceName ?? profileLayoutMode.Workspaces.FirstOrDefault()?.Name))
                };
                // Without a live state, the default press page is the first press page of the
                // first workspace, which need not be the home workspace chosen above.
                var pressPageName = profileState?.PressPageName
                ?? profileLayoutMode
                    .Workspaces
                    .FirstOrDefault()
                    ?.PressPages
                    .FirstOrDefault()
                    ?.Name;
                var rotatePageName = profileState?.RotatePageName
                                   ?? profileLayoutMode.Workspaces.FirstOrDefault()?.RotatePages.FirstOrDefault()?.Name;

                // Null only when TryFindPage finds no press page at all, neither by name in the
                // workspace nor through the fallback lookup.
                this.firstPressPage = TryFindPage(pressPageName, ProfileLayoutWorkspace7PageType.Press, DeviceControlActionType.ApplyAdjustment, out var page, ref layoutContext)
                    ? new TouchPageModel(page, null)
                    : null;

                this.encoderPage = (TryFindPage(rotatePageName, ProfileLayoutWorkspace7PageType.Rotate, DeviceControlActionType.EncoderRotate, out var page2, ref layoutContext)
                            ? new EncoderPageModel(page2)
                            : null);

                // Counts cover only the chosen workspace, while the page lookups above can fall
                // back beyond it, so a found page does not imply a nonzero count.
                this.pressPageCount = CountPages(ProfileLayoutWorkspace7PageType.Press, ref layoutContext);
                this.encoderPageCount = CountPages(ProfileLayoutWorkspace7PageType.Rotate, ref layoutContext);
            }

            /// <summary>
            /// Match requires the same device type and the same profile name, ignoring case.
            /// </summary>
            private Boolean MatchesProfile(DeviceState deviceState)
            {
                return deviceState.DeviceInfo.Type == this.profile.DeviceType
                    && deviceState.ApplicationProfile.Name.EqualsNoCase(this.profile.Name);
            }

            /// <summary>
            /// First asks the layout mode for the page with this name or index in the context's
            /// workspace. If that fails, it takes the first page of the type that GetPages returns
            /// without a workspace name. It returns true only when either lookup yields a page.
            /// </summary>
            private static Boolean TryFindPage(String nameOrPageIndex,
                                              ProfileLayoutWorkspace7PageType pageType,
                                               DeviceControlActionType expectedActionType,
                                              out ProfileLayoutPage7 page,
                                              ref LayoutContext layoutContext)
            {
                if (!layoutContext.layoutMode.TryGetPage(layoutContext.workspaceName, pageType, nameOrPageIndex, out page))
                {
                    page = layoutContext.layoutMode.GetPages(pageType).FirstOrDefault();
                }

                return page != null;
            }

            /// <summary>
            /// Counts pages of the given type in the context's workspace only.
            /// </summary>
            private static Int32 CountPages(ProfileLayoutWorkspace7PageType pageType, ref LayoutContext layoutContext)
            {
                return layoutContext.layoutMode.GetPages(layoutContext.workspaceName, pageType).Count();
            }
        }

        private static class ModelFactory
        {
            /// <summary>
            /// Returns null for a null application or action. Otherwise it looks up the plugin
            /// action by the action's name. Either multistate command type yields a
            /// MultistateProfileActionItem carrying that command's states; any other result,
            /// including a failed lookup, gets a plain ProfileActionModel.
            /// </summary>
            public static ProfileActionModel CreateProfileActionModel(EvteFen evteFen, ApplicationAction action)
            {
                if (evteFen == null || action == null)
                {
                    return null;
                }

                var pluginAction = evteFen.PluginManager.GetPluginAction(action.Name);

                if (pluginAction is PluginMultistateDynamicCommand multistateCommand)
                {
                    return new MultistateProfileActionItem(action, pluginAction, multistateCommand.States);
                }

                if (pluginAction is MultistateActionEditorCommand editorCommand)
                {
                    return new MultistateProfileActionItem(action, pluginAction, editorCommand.States);
                }

                return new ProfileActionModel(action, pluginAction);
            }

            /// <summary>
            /// The IsMultiState flag alone decides which model type is built; the cast matching
            /// that flag is expected to succeed.
            /// </summary>
            public static MacroCommandModel CreateMacroCommandModel(ApplicationProfileMacroCommandBase macroCommand)
            {
                if (!macroCommand.IsMultiState)
                {
                    return new MacroCommandItem(macroCommand as ApplicationProfileMacroCommand);
                }

                return new MacroMultiCommandItem(macroCommand as ApplicationProfileMacroMultiCommand);
            }

            /// <summary>
            /// Returns null when the plugin or its action cannot be found by the names in the
            /// action string.
            /// </summary>
            public static ActionModel CreatePluginActionModel(EvteFen evteFen, ActionString actionString)
            {
                if (!evteFen.PluginManager.TryGetPlugin(actionString.PluginName, out var plugin)
                    || !plugin.TryGetAction(actionString.ActionName, out var pluginAction))
                {
                    return null;
                }

                PluginActionParameter foundParameter = null;
                // Because of short-circuiting, the parameter lookup runs only when both the action
                // and the string carry a parameter; in every other case the model is built with no
                // parameter.
                var actionParameter = pluginAction.HasParameter
                                      && actionString.HasParameter
                                      && plugin.TryGetActionParameter(actionString.ActionName, actionString.ActionParameter, ref foundParameter)
                    ? foundParameter
                    : null;

                return CreatePluginActionModel(plugin, pluginAction, actionParameter);
            }

            /// <summary>
            /// The multistate check comes before IsCommand, so a multistate command becomes a
            /// MultiStateActionModel. Every branch then passes through localization before the
            /// model is returned.
            /// </summary>
            public static ActionModel CreatePluginActionModel(Plugin plugin, PluginAction pluginAction, PluginActionParameter actionParameter)
            {
                ActionModel actionModel;

                if (pluginAction.IsMultiStateAction())
                {
                    actionModel = new MultiStateActionModel(plugin.Name, pluginAction, actionParameter);
                }
                else if (pluginAction.IsCommand)
                {
                    actionModel = new CommandActionModel(plugin.Name, pluginAction, actionParameter);
                }
                else
                {
                    actionModel = new PluginActionModel(plugin.Name, pluginAction, actionParameter);
                }

                TranslatePluginAction(plugin, actionModel);

                return actionModel;
            }

            /// <summary>
            /// Does nothing when the plugin has no localization. Otherwise display and group names
            /// go through the plugin's Localization object, while the description uses the plugin's
            /// own LocalizeString, overwriting each property in place.
            /// </summary>
            private static void TranslatePluginAction(Plugin plugin, ActionModel actionModel)
            {
                if (plugin.Localization == null || actionModel == null)
                {
                    return;
                }

                actionModel.DisplayName = plugin.Localization.LocalizeDisplayName(actionModel.DisplayName);
                actionModel.GroupName = plugin.Localization.LocalizeGroupName(actionModel.GroupName);
                actionModel.Description = plugin.LocalizeString(actionModel.Description);
            }
        }

        /// <summary>
        /// Name is fixed at construction, while DisplayName and Description stay settable so they
        /// can be replaced later, for example by localized text.
        /// </summary>
        private abstract class ActionInfoBase
        {
            public string Name { get; }

            public String DisplayName { get; set; }

            public string Description { get; set; }

            protected ActionInfoBase(string name, String displayName, string description)
            {
                this.Name = name;
                this.DisplayName = displayName;
                this.Description = description;
            }
        }

        /// <summary>
        /// Does all of its work in the constructor; the two lists are filled and sorted once and
        /// exposed directly.
        /// </summary>
        private class ProfileActionsQuery
        {
            private readonly EvteFen evteFen;

            public List<ProfileActionModel> ProfileActions => this.profileActionList;

            public List<MacroCommandModel> Macros => this.macroList;

            private readonly List<ProfileActionModel> profileActionList = new List<ProfileActionModel>();

            private readonly List<MacroCommandModel> macroList = new List<MacroCommandModel>();

            private readonly ApplicationProfile profile;
            private readonly string superGroup;

            public ProfileActionsQuery(EvteFen evteFen, ApplicationProfile profile, string superGroup)
            {
                this.evteFen = evteFen;
                this.profile = profile;
                this.superGroup = superGroup;
                // All three action sources are appended before one sort, so the final order comes
                // from the models' own comparison and not from the order of appending; macros are
                // handled the same way.
                this.AppendProfileActions(profile.ProfileCommands);
                this.AppendProfileActions(profile.ProfileAdjustments);
                this.AppendProfileActions(profile.ProfileActions);
                this.ProfileActions.Sort();
                this.AppendMacroCommands();
                this.AppendMacroAdjustments();
                this.Macros.Sort();
            }

            /// <summary>
            /// This overload sends each application action through ModelFactory, so plugin lookups
            /// and multistate detection apply to it.
            /// </summary>
            private void AppendProfileActions(List<ApplicationAction> actions)
            {
                this.ProfileActions.AddRange(
                                             actions
                                                .Where(a => this.IsInSuperGroup(a.SuperGroupName))
                                                .Select(a => ModelFactory.CreateProfileActionModel(this.evteFen, a)));
            }

            /// <summary>
            /// This overload wraps profile-defined actions directly, with no plugin lookup.
            /// </summary>
            private void AppendProfileActions(List<ApplicationProfileAction> actions)
            {
                this.ProfileActions.AddRange(
                                             actions
                                                .Where(a => this.IsInSuperGroup(a.SuperGroupName))
                                                .Select(a => new ProfileActionModel(a)));
            }

            private void AppendMacroCommands()
            {
                this.Macros.AddRange(
                                     this.profile.MacroCommands.Where(a => this.IsInSuperGroup(a.SuperGroupName)).Select(a => ModelFactory.CreateMacroCommandModel(a)));
            }

            private void AppendMacroAdjustments()
            {
                this.Macros.AddRange(
                                     this.profile.MacroAdjustments.Where(a => this.IsInSuperGroup(a.SuperGroupName)).Select(a => new MacroAdjustmentModel(a)));
            }

            /// <summary>
            /// A null or empty super group disables filtering, so every item passes. Otherwise
            /// names are compared ignoring case: with superGroup "Edit", an action whose super
            /// group is "edit" is kept and one with "View" is dropped.
            /// </summary>
            private Boolean IsInSuperGroup(String actionSuperGroup)
            {
                return !String.IsNullOrEmpty(this.superGroup)
                       ? this.superGroup.EqualsNoCase(actionSuperGroup)
                       : true;
            }
        }

        private partial class PageModelFactory
        {
            private readonly EvteFen evteFen;

            private readonly SupportedApplication application;

            private readonly ApplicationProfile profile;

            private readonly ApplicationProfileInfo profileInfo;

            /// <summary>
            /// Profile settings keyed by name; the dictionary type suggests keys are compared
            /// without regard to case.
            /// </summary>
            private readonly DictionaryNoCase<String> settings;

            /// <summary>
            /// Maps an action key to a packed 32-bit colour value.
            /// </summary>
            private readonly Dictionary<String, UInt32> actionColors;

            private TouchPageModel roundPage;

            private TouchPageModel squarePage;

            public ApplicationProfileInfo ProfileInfo => this.profileInfo;

            public DictionaryNoCase<String> ProfileSettings => this.settings;

            public List<ActionModel> Actions => this.actionList;

            public Dictionary<String, UInt32> ActionColors => this.actionColors;

            public List<ActionModel> ProfileActionTemplates => this.actionTemplates;

            public List<ProfileActionModel> ProfileActions => this.profileActionList;

            public List<MacroCommandModel> Macros => this.macroList;

            /// <summary>
            /// Setter is private, so only the factory itself assigns the round and square touch
            /// pages.
            /// </summary>
            public TouchPageModel RoundPage
            {
                get => this.roundPage;
                private set => this.roundPage = value;
            }

            public TouchPageModel SquarePage
            {
                get => this.squarePage;
                private set => this.squarePage = value;
            }

            /// <summary>
            /// These list properties return the live lists, so callers share and can modify the
            /// same instances.
            /// </summary>
            public List<ProfileMode> Modes => this.modeList;

            public List<WorkspaceModel> Workspaces => this.workspaceList;

            public List<TouchPageModel> TouchPages => this.touchPageList;

            public List<EncoderPageModel> EncoderPages => this.encoderPageList;

            public List<WheelPageModel> WheelPages => this.wheelPageList;
        }
    }
}
