/*
 * Defines private models that copy a profile's actions, macro commands and macro adjustments, plus
 * the factories and collectors that build them. ModelFactory picks a model class by looking up the
 * plugin action behind each profile action and testing its runtime type. ProfileActionCollector
 * gathers one profile's actions and macros, optionally filtered by super group name, and sorts
 * them. PageModelFactory gathers plugin actions, profile actions, macros, layout, colors and
 * settings, either for a whole profile or for a single plugin. Both do all their work in their
 * constructors, and their list properties hand out the internal lists themselves, not copies.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;
    using System.Web;


    using Newtonsoft.Json;

    using WebSocketSharp;
    using WebSocketSharp.Net;
    using WebSocketSharp.Server;

    using Action = System.Action;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ZalbevanWebSocketServer
    {
        #region Private Model Classes

        private partial class MultiCommandMacroModel : MacroCommandDescriptor
        {
            /// <summary>
            /// ToArray takes a snapshot, so later changes to command.States do not show up in this
            /// model.
            /// </summary>
            public MultiCommandMacroModel(ApplicationProfileMacroMultiCommand command)
                : base(command) =>
                this.commandStates = command.States.ToArray();

            public ApplicationProfileMacroMultiCommandState[] States => this.commandStates;
        }

        /// <summary>
        /// Holds copies of the four action lists of a macro adjustment and its click rate limit,
        /// each taken once at construction.
        /// </summary>
        private class MacroAdjustmentModel : MacroActionDescriptor
        {
            private readonly string[] actionsBefore;
            private readonly string[] actionsLeft;
            private readonly string[] actionsRight;
            private readonly string[] actionsReset;
            private readonly int clickRateLimit;

            /// <summary>
            /// Each list is copied with ToArray, so the model does not change if the adjustment's
            /// lists change later.
            /// </summary>
            public MacroAdjustmentModel(ApplicationProfileMacroAdjustment adjustment)
                : base(adjustment)
            {
                this.actionsBefore = adjustment.ActionsBefore.ToArray();
                this.actionsLeft = adjustment.ActionsLeft.ToArray();
                this.actionsRight = adjustment.ActionsRight.ToArray();
                this.actionsReset = adjustment.ActionsReset.ToArray();
                this.clickRateLimit = adjustment.ClickRateLimit;
            }

            public String[] ActionsBefore => this.actionsBefore;

            public String[] ActionsLeft => this.actionsLeft;

            public String[] ActionsRight => this.actionsRight;

            public String[] ActionsReset => this.actionsReset;

            public Int32 ClickRateLimit => this.clickRateLimit;
        }

        private partial class ProfileActionModel : ActionDescriptor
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

            /// <summary>
            /// Passes null and false as the last two base arguments. pluginAction may be null, for
            /// example when ModelFactory finds no matching plugin action.
            /// </summary>
            public ProfileActionModel(ApplicationAction applicationAction, PluginAction pluginAction) : base(
                new ActionString(applicationAction.Name),
                applicationAction.DisplayName,
                applicationAction.Description,
                applicationAction.GroupName,
                applicationAction.SuperGroupName,
                applicationAction.IsCommand,
                null,
                false)
            {            
                // The profile's own action type wins. The plugin action's type is used only when
                // it is null, and the ?. yields null when no plugin action was given.
                this.profileActionType = applicationAction.ProfileActionType ?? pluginAction?.ProfileActionType;
                
                // The name is parsed a second time here because the copy given to the base
                // constructor is not kept in this scope.
                var actionName = new ActionString(applicationAction.Name);

                this.templateActionName = ActionString.ToString(actionName.PluginName, actionName.ActionName); // strip the parameter from the name
                // A legacy parameter stored on the application action takes precedence over the
                // parameter parsed from the name.
                this.actionParameter = applicationAction.LegacyProfileActionParameter ?? actionName.ActionParameter;

                // Goes through the property, whose setter is protected, so derived models can also
                // change this value after construction.
                this.IsResetCommand = applicationAction.IsResetCommand;
                this.ResetCommandName = applicationAction.ResetCommandName;
            }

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

            /// <summary>
            /// Set for a profile action (the constructor of ZalbevanWebSocketServer.ProfileActions.cs).
            /// </summary>
            public Boolean IsProfileAction => this.isProfileAction;

            public String ProfileActionType => this.profileActionType;

            public String ActionParameter => this.actionParameter;

            public String TemplateActionName => this.templateActionName;

            /// <summary>
            /// Set for a profile action (the constructor of ZalbevanWebSocketServer.ProfileActions.cs).
            /// </summary>
            public Dictionary<String, String> ActionParameters => this.actionParameters;

            /// <summary>
            /// False unless a derived model sets it. MultistateProfileActionModel sets it to true
            /// in its constructor.
            /// </summary>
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
        }

        /// <summary>
        /// Used for actions whose plugin action is a multistate command. The state list is copied
        /// into an array when the model is built.
        /// </summary>
        private class MultistateProfileActionModel : ProfileActionModel
        {
            private readonly PluginMultistateDynamicCommandState[] states;

            public MultistateProfileActionModel(
                ApplicationAction applicationAction,
                PluginAction pluginAction,
                IEnumerable<PluginMultistateDynamicCommandState> states)
                : base(applicationAction, pluginAction)
            {
                IsMultiState = true;
                this.states = states.ToArray();
            }

            public PluginMultistateDynamicCommandState[] States => this.states;
        }

        private static partial class ModelFactory
        {
            /// <summary>
            /// Returns null when either argument is null. Otherwise it looks the action up by name
            /// and picks the model class from the plugin action's runtime type.
            /// </summary>
            public static ProfileActionModel CreateProfileActionModel(EvteFen service, ApplicationAction applicationAction)
            {
                if (service == null || applicationAction == null)
                {
                    return null;
                }

                var pluginAction = service.PluginManager.GetPluginAction(applicationAction.Name);

                // The dynamic multistate command is tested first, so an object matching both types
                // becomes a model built from PluginMultistateDynamicCommand.States.
                if (pluginAction is PluginMultistateDynamicCommand actionMultistateCommand)
                {
                    return new MultistateProfileActionModel(applicationAction, pluginAction, actionMultistateCommand.States);
                }

                if (pluginAction is MultistateActionEditorCommand actionMultistateEditorCommand)
                {
                    return new MultistateProfileActionModel(applicationAction, pluginAction, actionMultistateEditorCommand.States);
                }

                // Simple action
                return new ProfileActionModel(applicationAction, pluginAction);
            }

            /// <summary>
            /// The model argument must not be null, since IsMultiState is read straight away.
            /// </summary>
            public static MacroActionDescriptor CreateMacroCommandModel(ApplicationProfileMacroCommandBase model)
            {
                // The as casts give null when the object is not the expected subclass. That null
                // is then what the chosen constructor receives.
                if (!model.IsMultiState)
                {
                    return new MacroCommandModel(model as ApplicationProfileMacroCommand);
                }
                else
                {
                    return new MultiCommandMacroModel(model as ApplicationProfileMacroMultiCommand);
                }
            }
        }

        /// <summary>
        /// Name is fixed at construction, while DisplayName and Description stay writable through
        /// their setters.
        /// </summary>
        private abstract class ActionModelBase
        {
            private readonly String name;
            private String displayName;
            private String description;

            protected ActionModelBase(String name, String displayName, String description)
            {
                this.name = name;
                this.DisplayName = displayName;
                this.Description = description;
            }

            public String Name => this.name;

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
        }

        /// <summary>
        /// All collecting happens in the constructor. Afterwards ProfileActions and Macros hold the
        /// filtered, sorted results.
        /// </summary>
        private class ProfileActionCollector
        {
            private readonly EvteFen evteFen;
            private readonly ApplicationProfile profile;
            private readonly String superGroupName;
            private readonly List<ProfileActionModel> profileActions = new List<ProfileActionModel>();
            private readonly List<MacroActionDescriptor> macros = new List<MacroActionDescriptor>();

            public ProfileActionCollector(EvteFen service, ApplicationProfile profile, String superGroupName)
            {
                this.evteFen = service;
                this.profile = profile;
                this.superGroupName = superGroupName;

                this.AppendProfileActions(profile.ProfileCommands);
                this.AppendProfileActions(profile.ProfileAdjustments);
                this.AppendProfileActions(profile.ProfileActions);
                // Sorting only after all three appends orders the merged list as a whole.
                // List.Sort without a comparer needs the element type to be comparable, or it
                // throws InvalidOperationException.
                this.ProfileActions.Sort();

                this.AppendMacroCommands();
                this.AppendMacroAdjustments();
                // Macros are sorted separately, so commands and adjustments are interleaved by
                // their own ordering, not kept in append order.
                this.Macros.Sort();
            }

            public List<ProfileActionModel> ProfileActions => this.profileActions;

            public List<MacroActionDescriptor> Macros => this.macros;

            /// <summary>
            /// Used for ApplicationAction lists. Each entry goes through ModelFactory, which looks
            /// up the plugin action and may return a multistate model.
            /// </summary>
            private void AppendProfileActions(List<ApplicationAction> applicationActions)
            {
                var profileActionModels = applicationActions.Where(a => this.IsInSuperGroup(a.SuperGroupName)).Select(applicationAction => ModelFactory.CreateProfileActionModel(this.evteFen, applicationAction));

                this.ProfileActions.AddRange(profileActionModels);
            }

            /// <summary>
            /// Overload for ApplicationProfileAction lists. It builds each model directly, with no
            /// plugin lookup.
            /// </summary>
            private void AppendProfileActions(List<ApplicationProfileAction> applicationProfileActions)
            {
                var profileActionModels = applicationProfileActions.Where(a => this.IsInSuperGroup(a.SuperGroupName)).Select(model => new ProfileActionModel(model));

                this.ProfileActions.AddRange(profileActionModels);
            }

            private void AppendMacroCommands()
            {
                var macroCommandModels = this.profile.MacroCommands.Where(a => this.IsInSuperGroup(a.SuperGroupName)).Select(model => ModelFactory.CreateMacroCommandModel(model));

                this.Macros.AddRange(macroCommandModels);
            }

            private void AppendMacroAdjustments()
            {
                var macroAdjustmentModels = this.profile.MacroAdjustments.Where(a => this.IsInSuperGroup(a.SuperGroupName)).Select(model => new MacroAdjustmentModel(model));

                this.Macros.AddRange(macroAdjustmentModels);
            }

            /// <summary>
            /// With a null or empty filter every item passes. For example, a collector built with
            /// superGroupName null keeps all actions and macros.
            /// </summary>
            private Boolean IsInSuperGroup(String filterSuperGroupName)
            {
                if (!String.IsNullOrEmpty(this.superGroupName))
                {
                    // Otherwise an item passes only when its super group name matches this one
                    // through EqualsNoCase.
                    return this.superGroupName.EqualsNoCase(filterSuperGroupName);
                }

                return true;
            }
        }

        private partial class PageModelFactory
        {
            private readonly EvteFen evteFen;
            private readonly SupportedApplication supportedApplication;
            private readonly ApplicationProfile applicationProfile;
            private readonly ApplicationProfileInfo profileInfo;
            private readonly DictionaryNoCase<String> profileSettings;
            private readonly List<Action2> actions = new List<Action2>();
            private readonly List<Action2> profileActionTemplates = new List<Action2>();
            private readonly List<ProfileActionModel> profileActions = new List<ProfileActionModel>();
            private readonly List<MacroActionDescriptor> macros = new List<MacroActionDescriptor>();
            /// <summary>
            /// Filled only at the end of either constructor, after the plugin and profile actions
            /// have been collected.
            /// </summary>
            private readonly Dictionary<String, UInt32> actionColors;

            private TouchPageModel roundPage;
            private TouchPageModel squarePage;
            private readonly List<ModeModel> modes = new List<ModeModel>();
            private readonly List<WorkspaceModel> workspaces = new List<WorkspaceModel>();
            private readonly List<TouchPageModel> touchPages = new List<TouchPageModel>();
            private readonly List<EncoderPageModel> encoderPages = new List<EncoderPageModel>();
            private readonly List<WheelPageModel> wheelPages = new List<WheelPageModel>();

            /// <summary>
            /// Whole-profile constructor. It adds plugin actions in a fixed order: the generic
            /// plugin, the default plugin, the native plugin if found, then the additional plugins.
            /// </summary>
            public PageModelFactory(EvteFen service, SupportedApplication application, ApplicationProfile profile)
            {
                this.evteFen = service;
                this.supportedApplication = application;
                this.applicationProfile = profile;
                this.profileInfo = new ApplicationProfileInfo(profile, application);

                // We add all actions (from plugins and extensions) that are supported for the current device type
                var genericPlugin = this.evteFen.PluginManager.GetGenericPlugin();
                var defaultPlugin = this.evteFen.PluginManager.GetDefaultPlugin();

                this.AppendPluginActions(profile.DeviceType, genericPlugin);
                this.AppendPluginActions(profile.DeviceType, defaultPlugin);

                // A profile whose native plugin name is not found simply adds no native actions.
                // No error is raised.
                if (this.evteFen.PluginManager.TryGetPlugin(profile.NativePluginName, out var nativePlugin))
                {
                    this.AppendPluginActions(profile.DeviceType, nativePlugin);
                }

                var additionalPlugins = this.evteFen.PluginManager.GetAdditionalPlugins(profile.DeviceType);

                // Additional plugins are added in the order the plugin manager's array returns
                // them.
                for (var i = 0; i < additionalPlugins.Length; i++)
                {
                    var plugin = additionalPlugins[i];
                    this.AppendPluginActions(profile.DeviceType, plugin);
                }

                // We add all other actions: profile actions, profile macro commands, profile macro adjustments
                this.AppendProfileActions(profile.ProfileCommands);
                this.AppendProfileActions(profile.ProfileAdjustments);
                this.AppendProfileActions(profile.ProfileActions);

                // Unlike ProfileActionCollector, macros here are not filtered by super group, and
                // this list is not sorted in this constructor.
                this.Macros.AddRange(profile.MacroCommands.Select(ModelFactory.CreateMacroCommandModel));
                this.Macros.AddRange(profile.MacroAdjustments.Select(model => new MacroAdjustmentModel(model)));

                // CreateLayout runs after all actions and macros have been added and before colors
                // and settings are copied.
                this.CreateLayout(profile, application);

                this.actionColors = profile.GetActionColors().CreateDeepCopy(tracked: true); // We need to make sure the original dictionary is not modified

                // Settings are copied the same way as the colors, so later edits through
                // ProfileSettings do not reach profile.ProfileSettings.
                this.profileSettings = profile.ProfileSettings.CreateDeepCopy(tracked: true);

                // In this constructor sorting comes last, after layout creation. The single-plugin
                // constructor sorts before copying colors and building the layout.
                this.SortActions();
            }

            public ApplicationProfileInfo ProfileInfo => this.profileInfo;

            public DictionaryNoCase<String> ProfileSettings => this.profileSettings;

            public List<Action2> Actions => this.actions;

            public Dictionary<String, UInt32> ActionColors => this.actionColors;

            public List<Action2> ProfileActionTemplates => this.profileActionTemplates;

            public List<ProfileActionModel> ProfileActions => this.profileActions;

            public List<MacroActionDescriptor> Macros => this.macros;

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

            public List<ModeModel> Modes => this.modes;

            public List<WorkspaceModel> Workspaces => this.workspaces;

            public List<TouchPageModel> TouchPages => this.touchPages;

            public List<EncoderPageModel> EncoderPages => this.encoderPages;

            public List<WheelPageModel> WheelPages => this.wheelPages;

            /// <summary>
            /// Single-plugin constructor. It never assigns ProfileInfo or ProfileSettings, which
            /// stay null, and it adds no macros.
            /// </summary>
            public PageModelFactory(EvteFen service, SupportedApplication application, ApplicationProfile profile, Plugin plugin)
            {
                this.evteFen = service;
                this.supportedApplication = application;
                this.applicationProfile = profile;

                // we add all actions from the specified plugin that are supported for the current device type
                this.AppendPluginActions(profile.DeviceType, plugin);

                // now we add only the actions from the specified profile that use the specified super group name
                var superGroupName = $"{PluginNames.SuperGroupPrefix}{plugin.Name}{PluginNames.ExtensionPluginSuffix}";

                // These calls pass superGroupName, so only profile actions in the plugin's
                // extension super group are added.
                this.AppendProfileActions(profile.ProfileCommands, superGroupName);
                this.AppendProfileActions(profile.ProfileAdjustments, superGroupName);
                this.AppendProfileActions(profile.ProfileActions, superGroupName);

                this.SortActions();

                // Keeps only color entries whose key starts with the super group name.
                // ToDictionary builds a new dictionary from them.
                this.actionColors = profile.GetActionColors().Where(pair => pair.Key.StartsWith(superGroupName)).ToDictionary(pair => pair.Key, pair => pair.Value); // We need to make sure the original dictionary is not modified

                // Here the layout is created last, after sorting and color filtering.
                this.CreateLayout(profile, application);
            }
        }

        #endregion
    }
}
