/*
 * Builds the read-only models that the config handler exposes for plugin actions, application
 * actions and profile macros, and collects them for one profile. The ActionItemModel family turns
 * a PluginAction plus an optional parameter into command or adjustment models. The
 * ProfileActionModel family wraps an ApplicationAction together with the plugin action found under
 * its name. The macro models copy a macro's lists into arrays. ModelFactories does all of its work
 * in its constructor: it filters each profile list by super group, appends models, and sorts
 * profile actions and macros as two separate lists.
 */
#nullable disable
#pragma warning disable IDE0057
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
{
    private abstract partial class ActionItemModel : ActionItemBase
    {
        /// <summary>
        /// Assigned only in the constructor, and only when the external editor is enabled for the
        /// action.
        /// </summary>
        public string ExternalEditorUrl
        {
            get => this.externalEditorUrlValue;
            protected set => this.externalEditorUrlValue = value;
        }

        /// <summary>
        /// Shares its backing field with the action label. The constructor sets it from the last
        /// argument only when the external editor is enabled.
        /// </summary>
        public string ExternalEditorDisplayName
        {
            get => this.actionLabel;
            protected set => this.actionLabel = value;
        }

        /// <summary>
        /// Filled only by MakeProfileActionTemplate for actions backed by an ActionEditorAction. It
        /// becomes null when the method invocation on the editor does not succeed.
        /// </summary>
        public IEnumerable<ActionEditorControlBase> ActionEditorControls
        {
            get => this.actionEditorControls;
            private set => this.actionEditorControls = value;
        }

        /// <summary>
        /// Arguments a to h go straight to ActionItemBase. i switches the external editor on, and j
        /// is its display name. The editor URL joins resource strings with the plugin and action
        /// names. With plugin P, action A and parameter x it becomes resource 5365 + "P" + resource
        /// 2974 + "A" + resource 2919 + "x". Without a parameter, the last two pieces are left off.
        /// </summary>
        protected ActionItemModel(ActionString a, string b, string c, string d, string e, bool f, IEnumerable<string> g, bool h, bool i, string j) :
            base(a, b, c, d, e, f, g, h)
        {
            this.ExternalEditorEnabled = i;

            if (i)
            {
                this.ExternalEditorUrl = StringResources.GetString(5365) + a.PluginName + StringResources.GetString(2974) + a.ActionName;

                if (a.HasParameter)
                {
                    this.ExternalEditorUrl = this.ExternalEditorUrl + StringResources.GetString(2919) + a.ActionParameter;
                }

                this.ExternalEditorDisplayName = j;
            }
        }

        /// <summary>
        /// Marks the model as a profile action template and copies the plugin's profile action
        /// type. For editor-based actions, it asks the editor for its controls by invoking a method
        /// whose name comes from a resource string, so no compile-time reference to that method is
        /// needed.
        /// </summary>
        protected void MakeProfileActionTemplate(PluginAction a)
        {
            this.IsProfileAction = true;

            this.ProfileActionType = a.ProfileActionType;

            if (a is ActionEditorAction c)
            {
                this.ActionEditorControls = ObjectExtensions.TryInvokeMethod(c.ActionEditor, StringResources.GetString(2917), out IEnumerable<ActionEditorControlBase> d) ? d : null;
            }
        }

        /// <summary>
        /// Derives the profile action type from the model's own name with the parameter removed.
        /// The name is parsed into plugin, action and parameter, then rebuilt with a null
        /// parameter. A name for plugin P, action A, parameter x yields the string for P and A
        /// alone.
        /// </summary>
        protected void MakeProfileAction()
        {
            this.IsProfileAction = true;

            var a = new ActionString(this.Name);

            this.ProfileActionType = ActionString.ToString(a.PluginName, a.ActionName, null);
        }
    }

    /// <summary>
    /// Command-side model. It passes true in the base-constructor slot where other callers pass
    /// IsCommand, whereas ActionModel passes false there.
    /// </summary>
    private class CommandActionModel : ActionItemModel
    {
        public bool IsDynamicFolderCommand
        {
            get;
            protected set;
        }

        public bool IsWidget
        {
            get;
            protected set;
        }

        public bool IsResetCommand
        {
            get;
            protected set;
        }

        public bool IsMultiState
        {
            get;
            protected set;
        }

        /// <summary>
        /// When a parameter c is present, its display name, description and super group take
        /// precedence over the plugin action's own values. The group name is resolved by the plugin
        /// action with c taken into account.
        /// </summary>
        public CommandActionModel(string a, PluginAction b, PluginActionParameter c) :
            base(new ActionString(a, b.Name, c?.Value),
                 c?.GetDisplayName(b) ?? b.DisplayName,
                 c?.Description ?? b.Description,
                 b.GetGroupName(c),
                 c?.SuperGroupName ?? b.SuperGroupName,
                 true,
                 b.SupportedModes,
                 b.IsHidden,
                 b.ExternalEditorEnabled,
                 b.ExternalEditorDisplayName)
        {
            this.IsDynamicFolderCommand = b.IsDynamicFolderAction();

            this.IsWidget = b.IsWidget;

            this.IsResetCommand = b.IsResetAction();

            // Only an unparameterized entry of a profile-capable plugin action becomes a template.
            // Parameterized entries stay ordinary commands.
            if (c == null)
            {
                if (b.IsProfileAction)
                {
                    this.MakeProfileActionTemplate(b);
                }
            }
        }

        /// <summary>
        /// Builds a command from an application action, with no super group, no modes, not hidden
        /// and no external editor. The result is always marked as a profile action.
        /// </summary>
        public CommandActionModel(ApplicationAction a) :
            base(new ActionString(a.Name), a.DisplayName, a.Description, a.GroupName, null, true, null, false, false, null)
        {
            this.MakeProfileAction();
        }
    }

    /// <summary>
    /// Adds state data to a command. IsMultiState and States are set only when the plugin action
    /// has at least one state. Otherwise States stays null and the model behaves like a plain
    /// CommandActionModel.
    /// </summary>
    private class MultiStateActionModel : CommandActionModel
    {
        private readonly PluginMultistateDynamicCommandState[] stateArray;

        public PluginMultistateDynamicCommandState[] States => this.stateArray;

        public MultiStateActionModel(string a, PluginAction b, PluginActionParameter c)
            : base(a, b, c)
        {
            // A dynamic multistate command is checked before an editor-based one, so its states
            // win if an action matches both types.
            if (b is PluginMultistateDynamicCommand d && d.States.Count > 0)
            {
                this.IsMultiState = true;

                this.stateArray = d.States.ToArray();
            }
            else if (b is MultistateActionEditorCommand e && e.States.Count > 0)
            {
                this.IsMultiState = true;

                this.stateArray = e.States.ToArray();
            }
        }
    }

    /// <summary>
    /// Adjustment-side counterpart of CommandActionModel, which also carries the name of the paired
    /// reset command.
    /// </summary>
    private class ActionModel : ActionItemModel
    {
        private readonly string resetCommandText;

        public string ResetCommandName => this.resetCommandText;

        public ActionModel(string a, PluginAction b, PluginActionParameter c) :
            base(new ActionString(a, b.Name, c?.Value),
                 c?.GetDisplayName(b) ?? b.DisplayName,
                 c?.Description ?? b.Description,
                 b.GetGroupName(c),
                 c?.SuperGroupName ?? b.SuperGroupName,
                 false,
                 b.SupportedModes,
                 b.IsHidden,
                 b.ExternalEditorEnabled,
                 b.ExternalEditorDisplayName)
        {
            if (c == null)
            {
                if (b.IsProfileAction)
                {
                    this.MakeProfileActionTemplate(b);
                }
            }

            // The reset command name reuses the plugin name and parameter value, so the reset
            // targets the same parameterized instance. With no reset, the name is null.
            this.resetCommandText = b.HasReset ? ActionString.ToString(a, b.GetResetActionName(), c?.Value) : null;
        }

        public ActionModel(ApplicationAction a) :
            base(new ActionString(a.Name), a.DisplayName, a.Description, a.GroupName, null, false, null, false, false, null)
        {
            this.MakeProfileAction();
        }
    }

    /// <summary>
    /// Base for macro models. ToArray makes copies, so later changes to the macro's own lists do
    /// not show up here. Line breaks in the display name become spaces, and the super group is
    /// normalized.
    /// </summary>
    private abstract class MacroCommandModel : ActionItemBase
    {
        private readonly bool showSingleFlag;

        private readonly string macroNameValue;

        private readonly MacroActionEditorCommand[] actionCommandArray;

        public bool ShowAsSingleAction => this.showSingleFlag;

        public string MacroName => this.macroNameValue;

        public MacroActionEditorCommand[] ActionEditorCommands => this.actionCommandArray;

        public MacroCommandModel(ApplicationProfileMacro a) :
            base(new ActionString(a.GetActionName()), a.DisplayName.ReplaceNewLineWithSpaces(), a.Description, a.GroupName, FixSuperGroupName(a.SuperGroupName), a.IsCommand, a.SupportedModes, false)
        {
            this.showSingleFlag = a.ShowAsSingleAction;

            this.macroNameValue = a.Name;

            this.actionCommandArray = a.ActionEditorCommands.ToArray();
        }

        /// <summary>
        /// A super group that matches either of two resource strings, ignoring case, maps to the
        /// MIDI super group. Every other value maps to the macro super group, so the macro's own
        /// super group name is not kept.
        /// </summary>
        private static string FixSuperGroupName(string a) =>
            a.EqualsNoCase(StringResources.GetString(2249)) || a.EqualsNoCase(StringResources.GetString(3875))
                ? GenericActions.MidiSuperGroupName
                : GenericActions.MacroSuperGroupName;
    }

    /// <summary>
    /// Adds the multistate flag. CreateMacroCommandModel uses this flag to choose between
    /// single-list and per-state macro models.
    /// </summary>
    private class MacroCommandModelBase : MacroCommandModel
    {
        private readonly bool multiStateFlag;

        public bool IsMultiState => this.multiStateFlag;

        public MacroCommandModelBase(ApplicationProfileMacroCommandBase a)
            : base(a)
        {
            this.multiStateFlag = a.IsMultiState;
        }
    }

    /// <summary>
    /// Single-state macro command that holds one flat list of action names.
    /// </summary>
    private class MacroCommandModel2 : MacroCommandModelBase
    {
        private readonly string[] actionList;

        public string[] Actions => this.actionList;

        public MacroCommandModel2(ApplicationProfileMacroCommand a)
            : base(a)
        {
            this.actionList = a.Actions.ToArray();
        }
    }

    /// <summary>
    /// Multistate macro command that holds a copy of the macro's state entries.
    /// </summary>
    private class MacroMultiCommandModel : MacroCommandModelBase
    {
        private readonly ApplicationProfileMacroMultiCommandState[] stateList;

        public ApplicationProfileMacroMultiCommandState[] States => this.stateList;

        public MacroMultiCommandModel(ApplicationProfileMacroMultiCommand a)
            : base(a)
        {
            this.stateList = a.States.ToArray();
        }
    }

    /// <summary>
    /// Adjustment macro that keeps separate action lists for before, left, right and reset, plus
    /// the click rate limit, all copied at construction.
    /// </summary>
    private class MacroAdjustmentModel : MacroCommandModel
    {
        private readonly string[] beforeActions;

        private readonly string[] leftActions;

        private readonly string[] rightActions;

        private readonly string[] resetActions;

        private readonly int clickRateLimitValue;

        public string[] ActionsBefore => this.beforeActions;

        public string[] ActionsLeft => this.leftActions;

        public string[] ActionsRight => this.rightActions;

        public string[] ActionsReset => this.resetActions;

        public int ClickRateLimit => this.clickRateLimitValue;

        public MacroAdjustmentModel(ApplicationProfileMacroAdjustment a)
            : base(a)
        {
            this.beforeActions = a.ActionsBefore.ToArray();

            this.leftActions = a.ActionsLeft.ToArray();

            this.rightActions = a.ActionsRight.ToArray();

            this.resetActions = a.ActionsReset.ToArray();

            this.clickRateLimitValue = a.ClickRateLimit;
        }
    }

    /// <summary>
    /// Wraps an application action together with the plugin action looked up by its name. b may be
    /// null when no plugin action is found, and the constructor allows for that.
    /// </summary>
    private class ProfileActionModel : ActionItemBase
    {
        public bool IsResetCommand
        {
            get;
            protected set;
        }

        public string ResetCommandName
        {
            get;
            set;
        }

        private readonly bool profileActionFlag;

        private readonly string profileActionTypeValue;

        private readonly string actionParameterValue;

        private readonly string templateActionNameValue;

        private readonly Dictionary<string, string> actionParameterMap;

        public bool IsProfileAction => this.profileActionFlag;

        public string ProfileActionType => this.profileActionTypeValue;

        public string ActionParameter => this.actionParameterValue;

        public string TemplateActionName => this.templateActionNameValue;

        public Dictionary<string, string> ActionParameters => this.actionParameterMap;

        /// <summary>
        /// IsMultiState and the States list are set by derived classes or callers. The constructor
        /// of this class leaves them unset.
        /// </summary>
        private bool multiStateFlag;

        public bool IsMultiState
        {
            get => this.multiStateFlag;
            protected set => this.multiStateFlag = value;
        }

        private List<PluginMultistateDynamicCommandState> stateList;

        public List<PluginMultistateDynamicCommandState> States
        {
            get => this.stateList;
            set => this.stateList = value;
        }

        public ProfileActionModel(ApplicationAction a, PluginAction b)
            : base(new ActionString(a.Name), a.DisplayName, a.Description, a.GroupName, a.SuperGroupName, a.IsCommand, null, false)
        {
            // The application's own profile action type is preferred. The plugin's type is used
            // only when the application has none, and the null-conditional covers a missing plugin
            // action.
            this.profileActionTypeValue = a.ProfileActionType ?? b?.ProfileActionType;

            var c = new ActionString(a.Name);

            // The template name is the action name rebuilt without its parameter, naming the
            // template it was created from.
            this.templateActionNameValue = ActionString.ToString(c.PluginName, c.ActionName, null);

            // A legacy parameter, when present, overrides the parameter parsed from the name.
            this.actionParameterValue = a.LegacyProfileActionParameter ?? c.ActionParameter;

            this.ResetCommandName = a.ResetCommandName;

            this.IsResetCommand = a.IsResetCommand;
        }
    }

    private class MultistateProfileActionModel : ProfileActionModel
    {
        private readonly PluginMultistateDynamicCommandState[] stateArray;

        /// <summary>
        /// Declares a new States array that hides the base class's States list. Code holding a
        /// ProfileActionModel reference reads the base list, not this array.
        /// </summary>
        public PluginMultistateDynamicCommandState[] States =>
            this.stateArray;

        /// <summary>
        /// Marks the model as multistate regardless of the number of states, so an empty state
        /// sequence still produces IsMultiState true with an empty array.
        /// </summary>
        public MultistateProfileActionModel(ApplicationAction a, PluginAction b, IEnumerable<PluginMultistateDynamicCommandState> c)
            : base(a, b)
        {
            this.IsMultiState = true;

            this.stateArray = c.ToArray();
        }
    }

    private static class ActionModelFactory
    {
        /// <summary>
        /// Returns null when either argument is null. Otherwise the plugin action is looked up by
        /// the application action's name, and multistate plugin types get the multistate model. The
        /// dynamic command type is checked before the editor command type.
        /// </summary>
        public static ProfileActionModel CreateProfileActionModel(Zalbevan.EvteFen a, ApplicationAction b)
        {
            if (a == null || b == null)
            {
                return null;
            }

            var c = a.PluginManager.GetPluginAction(b.Name);

            if (c is PluginMultistateDynamicCommand d)
            {
                return new MultistateProfileActionModel(b, c, d.States);
            }

            if (c is MultistateActionEditorCommand e)
            {
                return new MultistateProfileActionModel(b, c, e.States);
            }

            return new ProfileActionModel(b, c);
        }

        /// <summary>
        /// Chooses the per-state or the single-list model from the macro's IsMultiState flag.
        /// </summary>
        public static MacroCommandModel CreateMacroCommandModel(ApplicationProfileMacroCommandBase a) =>
            a.IsMultiState
                ? (MacroCommandModel)new MacroMultiCommandModel(a as ApplicationProfileMacroMultiCommand)
                : new MacroCommandModel2(a as ApplicationProfileMacroCommand);
    }

    /// <summary>
    /// Shared name, display name and description holder. The name is fixed at construction, while
    /// the display name and description can be changed later.
    /// </summary>
    private abstract class ActionInfoBase
    {
        private readonly string nameValue;

        private string displayNameValue;

        private string descriptionValue;

        public string Name
        {
            get => this.nameValue;
        }

        public string DisplayName
        {
            get => this.displayNameValue;
            set => this.displayNameValue = value;
        }

        public string Description
        {
            get => this.descriptionValue;
            set => this.descriptionValue = value;
        }

        protected ActionInfoBase(string a, string b, string c)
        {
            this.nameValue = a;

            this.DisplayName = b;

            this.Description = c;
        }
    }

    private partial class ModelFactories
    {
        /// <summary>
        /// Owned by this instance and filled once by the constructor.
        /// </summary>
        private readonly List<ProfileActionModel> profileActionList = [];

        private readonly List<MacroCommandModel> macroList = [];

        public List<ProfileActionModel> ProfileActions => this.profileActionList;

        public List<MacroCommandModel> Macros => this.macroList;

        private readonly Zalbevan.EvteFen evteFen;

        private readonly ApplicationProfile profile;

        /// <summary>
        /// A null or empty value disables super group filtering.
        /// </summary>
        private readonly string superGroupFilter;

        /// <summary>
        /// The three profile lists are all appended before a single sort, so they end up ordered
        /// together. Macro commands and macro adjustments are sorted as a separate list. Both sorts
        /// use the default comparer of the element type. Each AppendProfileActions call goes to one
        /// of the two overloads according to the list's element type.
        /// </summary>
        public ModelFactories(Zalbevan.EvteFen a, ApplicationProfile b, string c)
        {
            this.evteFen = a;

            this.profile = b;

            this.superGroupFilter = c;

            this.AppendProfileActions(b.ProfileCommands);

            this.AppendProfileActions(b.ProfileAdjustments);

            this.AppendProfileActions(b.ProfileActions);

            this.ProfileActions.Sort();

            this.AppendMacroCommands();

            this.AppendMacroAdjustments();

            this.Macros.Sort();
        }

        /// <summary>
        /// Application actions go through ActionModelFactory, which needs the plugin manager to
        /// resolve each action's plugin counterpart.
        /// </summary>
        private void AppendProfileActions(List<ApplicationAction> a)
        {
            var b = a
                .Where(a => this.IsInSuperGroup(a.SuperGroupName))
                .Select(a => ZalbevanConfigMessageHandler.ActionModelFactory.CreateProfileActionModel(this.evteFen, a));

            this.ProfileActions.AddRange(b);
        }

        /// <summary>
        /// Profile actions are built by the shared ModelFactory instance rather than
        /// ActionModelFactory.
        /// </summary>
        private void AppendProfileActions(List<ApplicationProfileAction> a)
        {
            var b = a
                .Where(a => this.IsInSuperGroup(a.SuperGroupName))
                .Select(a => ModelFactory.Instance.CreateActionModel(a));

            this.ProfileActions.AddRange(b);
        }

        /// <summary>
        /// Reads the macro commands straight from the stored profile, filtered by super group like
        /// the other lists.
        /// </summary>
        private void AppendMacroCommands()
        {
            var a = this.profile.MacroCommands
                .Where(a => this.IsInSuperGroup(a.SuperGroupName))
                .Select(a => ModelFactory.Instance.CreateMacroCommandModel2(a));

            this.Macros.AddRange(a);
        }

        private void AppendMacroAdjustments()
        {
            var a = this.profile.MacroAdjustments
                .Where(a => this.IsInSuperGroup(a.SuperGroupName))
                .Select(a => ModelFactory.Instance.CreateMacroAdjustmentModel(a));

            this.Macros.AddRange(a);
        }

        /// <summary>
        /// Accepts everything when no filter is set. Otherwise the super group must equal the
        /// filter ignoring case, so the filter "Tools" accepts "tools".
        /// </summary>
        private bool IsInSuperGroup(string a) =>
            string.IsNullOrEmpty(this.superGroupFilter) || this.superGroupFilter.EqualsNoCase(a);

        private sealed partial class ModelFactory
        {
            /// <summary>
            /// Single shared instance used by the append methods to create models.
            /// </summary>
            public static readonly ModelFactory Instance = new ModelFactory();
        }
    }
}
