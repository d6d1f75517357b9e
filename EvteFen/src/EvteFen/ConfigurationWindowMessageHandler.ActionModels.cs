/*
 * Builds the read-only descriptions of plugin actions, application actions, macros and profile
 * actions that the configuration window handler sends to the client. ActionDescriptor holds the
 * naming and grouping fields and the sort order they share. ActionModel adds profile-action and
 * external-editor data. The command, multistate, plugin, macro and profile-action classes each
 * copy one source object's fields in their constructors, mostly into arrays.
 * WizardDeviceTouchEventModel flattens a device touch event into plain properties.
 * InitialDataContext exposes the collected lists, pages and counts as getters.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;

    using Newtonsoft.Json;

    using EvteFen.Devices;

    using EvteFen = global::Zalbevan.EvteFen;

    // Handles communication between the configuration window and the service
    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        public partial class WizardDeviceTouchEventModel
        {
            /// <summary>
            /// Copies one device touch event into plain settable properties; the event type is kept
            /// as its string name rather than the enum value.
            /// </summary>
            public int ControlId
            {
                get { return this.controlId; }
                set { this.controlId = value; }
            }

            public string EventType
            {
                get { return this.eventType; }
                set { this.eventType = value; }
            }

            public int FingerNumber
            {
                get { return this.fingerNumber; }
                set { this.fingerNumber = value; }
            }
            public int X
            {
                get { return this.positionX; }
                set { this.positionX = value; }
            }

            public int Y
            {
                get { return this.positionY; }
                set { this.positionY = value; }
            }
            public int DeltaX
            {
                get { return this.deltaX; }
                set { this.deltaX = value; }
            }
            public int DeltaY
            {
                get { return this.deltaY; }
                set { this.deltaY = value; }
            }

            /// <summary>
            /// Copies every value from the event arguments, including DeviceId, which is declared
            /// in another part of this class; the constructor is the only place the fields get
            /// their values.
            /// </summary>
            public WizardDeviceTouchEventModel(DeviceTouchEventArgs eventArgs)
            {
                this.DeviceId = eventArgs.DeviceId;
                this.ControlId = eventArgs.ControlId;
                this.EventType = eventArgs.EventType.ToString();
                this.FingerNumber = eventArgs.FingerNumber;
                this.X = eventArgs.X;
                this.Y = eventArgs.Y;
                this.DeltaX = eventArgs.DeltaX;
                this.DeltaY = eventArgs.DeltaY;
            }
        }
        /// <summary>
        /// Shared base for all action descriptions, adding grouping, command-vs-adjustment, mode
        /// and visibility data to the name, display name and description held by ActionInfoBase.
        /// </summary>
        private abstract class ActionDescriptor : ActionInfoBase, IComparable<ActionDescriptor>
        {
            /// <summary>
            /// GroupName has a public setter, while the other properties are set once in the
            /// constructor.
            /// </summary>
            public String GroupName { get; set; }       // Must be a variable we can modify, is used if commands are repeated
            public String SuperGroupName { get; }

            public Boolean IsCommand { get; }
            public String[] ModeNames { get; }
            public Boolean IsHidden { get; }

            /// <summary>
            /// The base receives the full action string (plugin, action and optional parameter) as
            /// its name, so two parameters of the same action get distinct names.
            /// </summary>
            protected ActionDescriptor(ActionString name, String displayName, String description, String groupName, String superGroupName, Boolean isCommand, IEnumerable<String> modeNames, Boolean isHidden) : base(name.ToString(), displayName, description)
            {
                this.GroupName = groupName;
                // Actions whose action name matches one resource string, compared without case,
                // always go under the macro super-group; every other action takes the name
                // SuperGroups.GetSuperGroupName computes from the action string and the given
                // super-group name.
                this.SuperGroupName = name.ActionName.EqualsNoCase(StringResources.GetString(9792)) ? GenericActions.MacroSuperGroupName : SuperGroups.GetSuperGroupName(name, superGroupName);
                this.IsCommand = isCommand;
                // A null modeNames leaves ModeNames null instead of an empty array, so readers
                // must check for null.
                this.ModeNames = modeNames?.ToArray();
                this.IsHidden = isHidden;
            }

            /// <summary>
            /// Sorts by super-group, then group, then display name, all without case. When each
            /// comparison returns -1, 0 or 1, the weights 4, 2 and 1 keep the earlier key in
            /// charge. For example, super-group -1, group +1 and display name +1 give -4 + 2 + 1 =
            /// -1, so the super-group still decides.
            /// </summary>
            public Int32 CompareTo(ActionDescriptor other) => 4 * this.SuperGroupName.CompareToNoCase(other.SuperGroupName) + 2 * this.GroupName.CompareToNoCase(other.GroupName) + this.DisplayName.CompareToNoCase(other.DisplayName);
        }

        /// <summary>
        /// Base for models built from plugin or application actions. It adds profile-action flags
        /// and data for an external editor page.
        /// </summary>
        private abstract class ActionModel : ActionDescriptor
        {
            public Boolean IsProfileAction { get; private set; }
            public String ProfileActionType { get; private set; }

            // Plugin editor support
            public Boolean ExternalEditorEnabled { get; protected set; }
            public String ExternalEditorUrl { get; protected set; }
            public String ExternalEditorDisplayName { get; protected set; }
            /// <summary>
            /// Stays null unless MakeProfileActionTemplate gets a list of editor controls from the
            /// action editor.
            /// </summary>
            public IEnumerable<ActionEditorControlBase> ActionEditorControls { get; private set; }

            protected ActionModel(ActionString name, String displayName, String description, String groupName, String superGroupName, Boolean isCommand, IEnumerable<String> modeNames, Boolean isHidden, Boolean externalEditorEnabled, String externalEditorDisplayName) : base(name, displayName, description, groupName, superGroupName, isCommand, modeNames, isHidden)
            {
                this.ExternalEditorEnabled = externalEditorEnabled;

                // The URL and display name are only set when the external editor is enabled;
                // otherwise both stay null.
                if (this.ExternalEditorEnabled)
                {
                    // The URL is a resource-string prefix followed by plugin name, a slash and
                    // action name. Parameterised actions append a second resource string and then
                    // the raw parameter value.
                    this.ExternalEditorUrl = StringResources.GetString(6970) + name.PluginName + "/" + name.ActionName;
                    if (name.HasParameter)
                    {
                        this.ExternalEditorUrl += StringResources.GetString(9283);
                        this.ExternalEditorUrl += name.ActionParameter;
                    }
                    this.ExternalEditorDisplayName = externalEditorDisplayName;
                }
            }

            /// <summary>
            /// Marks this model as a template the user can turn into profile actions, and takes the
            /// type from the plugin action.
            /// </summary>
            protected void MakeProfileActionTemplate(PluginAction pluginAction)
            {
                this.IsProfileAction = true;
                this.ProfileActionType = pluginAction.ProfileActionType;

                // Editor controls are only fetched for ActionEditorAction instances, by calling
                // GetEditorControls through TryInvokeMethod. If that call fails,
                // ActionEditorControls stays null.
                if (pluginAction is ActionEditorAction actionEditorAction && actionEditorAction.ActionEditor.TryInvokeMethod<IEnumerable<ActionEditorControlBase>>("GetEditorControls", out var controls))
                {
                    this.ActionEditorControls = controls;
                }
            }

            /// <summary>
            /// Used for actions that come from the application profile. The profile action type is
            /// this model's own name with the parameter removed, so it points back to the
            /// parameterless template action.
            /// </summary>
            protected void MakeProfileAction()
            {
                this.IsProfileAction = true;

                var bot = new ActionString(this.Name);
                this.ProfileActionType = ActionString.ToString(bot.PluginName, bot.ActionName, null);
            }
        }

        /// <summary>
        /// A command (IsCommand true) built either from a plugin action with an optional parameter
        /// or from an application action.
        /// </summary>
        private class CommandActionModel : ActionModel
        {
            public Boolean IsDynamicFolderCommand { get; protected set; }
            public Boolean IsWidget { get; protected set; }
            public Boolean IsResetCommand { get; protected set; }
            public Boolean IsMultiState { get; protected set; }

            /// <summary>
            /// Parameter values take precedence over the action's own display name, description and
            /// super-group. The null-coalescing falls back to the plugin action when there is no
            /// parameter or the parameter leaves the value null.
            /// </summary>
            public CommandActionModel(String pluginName, PluginAction pluginAction, PluginActionParameter actionParameter) : base
            (
                new ActionString(pluginName, pluginAction.Name, actionParameter?.Value),
                actionParameter?.GetDisplayName(pluginAction) ?? pluginAction.DisplayName,
                actionParameter?.Description ?? pluginAction.Description,
                pluginAction.GetGroupName(actionParameter), actionParameter?.SuperGroupName ?? pluginAction.SuperGroupName, true, pluginAction.SupportedModes, pluginAction.IsHidden,
                pluginAction.ExternalEditorEnabled, pluginAction.ExternalEditorDisplayName
            )
            {
                this.IsDynamicFolderCommand = pluginAction.IsDynamicFolderAction();

                // New profile support - when we have parameters we don't do anything
                if (pluginAction.IsProfileAction && (actionParameter == null))      // If there is an actionParameter, we don't do anything
                {
                    this.IsWidget = pluginAction.IsWidget;
                    this.IsResetCommand = pluginAction.IsResetAction();

                    this.MakeProfileActionTemplate(pluginAction);
                }
            }

            // Creates a profile action based on an application action
            public CommandActionModel(ApplicationAction applicationAction) : base(new ActionString(applicationAction.Name), applicationAction.DisplayName, applicationAction.Description, applicationAction.GroupName, null, true, null,
                false, false, null)
            {
                this.MakeProfileAction();
            }
        }

        /// <summary>
        /// A command that also carries the list of states for plugin actions that are multistate
        /// commands.
        /// </summary>
        private class MultiStateActionModel : CommandActionModel
        {
            public PluginMultistateDynamicCommandState[] States { get; }

            public MultiStateActionModel(String pluginName, PluginAction pluginAction, PluginActionParameter actionParameter) : base(pluginName, pluginAction, actionParameter)
            {
                // Only the two multistate action types supply states. Any other plugin action
                // leaves States null, so IsMultiState stays false.
                switch (pluginAction)
                {
                    case PluginMultistateDynamicCommand pluginMultistateDynamicCommand:
                        this.States = pluginMultistateDynamicCommand.States.ToArray();
                        break;
                    case MultistateActionEditorCommand multistateActionEditorCommand:
                        this.States = multistateActionEditorCommand.States.ToArray();
                        break;
                }

                if (this.States != null)
                {
                    this.IsMultiState = true;
                }
            }
        }

        /// <summary>
        /// A non-command plugin action (IsCommand false). It records the name of its paired reset
        /// command when the action has one.
        /// </summary>
        private class PluginActionModel : ActionModel
        {
            public String ResetCommandName { get; }

            public PluginActionModel(String pluginName, PluginAction pluginAction, PluginActionParameter actionParameter) : base
            (
                new ActionString(pluginName, pluginAction.Name, actionParameter?.Value),
                actionParameter?.GetDisplayName(pluginAction) ?? pluginAction.DisplayName,
                actionParameter?.Description ?? pluginAction.Description,
                pluginAction.GetGroupName(actionParameter), actionParameter?.SuperGroupName ?? pluginAction.SuperGroupName, false, pluginAction.SupportedModes, pluginAction.IsHidden,
                pluginAction.ExternalEditorEnabled, pluginAction.ExternalEditorDisplayName
            )
            {
                // As with commands, only a parameterless profile action becomes a profile-action
                // template; parameterised instances stay plain actions.
                if (actionParameter == null)
                {
                    if (pluginAction.IsProfileAction)
                    {
                        this.MakeProfileActionTemplate(pluginAction);
                    }
                }

                // The reset command name reuses this action's parameter value, so each
                // parameterised adjustment points at the reset for the same parameter; it is null
                // when the action has no reset.
                this.ResetCommandName = pluginAction.HasReset ? ActionString.ToString(pluginName, pluginAction.GetResetActionName(), actionParameter?.Value) : null;
            }


            /// <summary>
            /// Counterpart of the CommandActionModel constructor for application actions, but with
            /// IsCommand false.
            /// </summary>
            public PluginActionModel(ApplicationAction applicationAction) : base(new ActionString(applicationAction.Name), applicationAction.DisplayName, applicationAction.Description, applicationAction.GroupName, null, false, null,
                false, false, null)
            {
                this.MakeProfileAction();
            }
        }

        // Represents command types that are produced by the uses (sub-class of an ApplicationProfileMacroCommand)
        private abstract class MacroCommandModel : ActionDescriptor
        {
            public Boolean ShowAsSingleAction { get; }
            public String MacroName { get; }
            public MacroActionEditorCommand[] ActionEditorCommands { get; }

            /// <summary>
            /// Builds the shared fields from a macro. Line breaks in its display name become
            /// spaces, and its super-group is passed through FixSuperGroupName.
            /// </summary>
            public MacroCommandModel(ApplicationProfileMacro applicationProfileMacro) : base
            (
                new ActionString(applicationProfileMacro.GetActionName()), applicationProfileMacro.DisplayName.ReplaceNewLineWithSpaces(),
                applicationProfileMacro.Description,
                applicationProfileMacro.GroupName, MacroCommandModel.FixSuperGroupName(applicationProfileMacro.SuperGroupName), applicationProfileMacro.IsCommand,
                applicationProfileMacro.SupportedModes, false
            )
            {
                this.ShowAsSingleAction = applicationProfileMacro.ShowAsSingleAction;
                this.MacroName = applicationProfileMacro.Name;
                this.ActionEditorCommands = applicationProfileMacro.ActionEditorCommands.ToArray();
            }

            /// <summary>
            /// Comparing without case, either "Bot" or "MIDI" maps to the MIDI super-group name;
            /// any other value, including an empty one, maps to the macro super-group name.
            /// </summary>
            private static String FixSuperGroupName(String superGroupName)
            {
                if (superGroupName.EqualsNoCase("Bot"))
                {
                    return GenericActions.MidiSuperGroupName;
                }
                else if (superGroupName.EqualsNoCase("MIDI"))
                {
                    return GenericActions.MidiSuperGroupName;
                }

                return GenericActions.MacroSuperGroupName;
            }
        }

        /// <summary>
        /// Adds the multistate flag shared by single and multi command macros.
        /// </summary>
        private class MacroCommandBase : MacroCommandModel
        {
            public Boolean IsMultiState { get; }

            public MacroCommandBase(ApplicationProfileMacroCommandBase applicationProfileCommandBase) : base(applicationProfileCommandBase)
            {
                this.IsMultiState = applicationProfileCommandBase.IsMultiState;
            }
        }

        /// <summary>
        /// A macro command whose action list is copied into an array when the model is built.
        /// </summary>
        private class MacroCommandItem : MacroCommandBase
        {
            public String[] Actions { get; }

            public MacroCommandItem(ApplicationProfileMacroCommand applicationProfileCommand) : base(applicationProfileCommand)
            {
                this.Actions = applicationProfileCommand.Actions.ToArray();
            }
        }

        /// <summary>
        /// A multistate macro command; its states are copied into an array when the model is built.
        /// </summary>
        private class MacroMultiCommandItem : MacroCommandBase
        {
            public ApplicationProfileMacroMultiCommandState[] States { get; }

            public MacroMultiCommandItem(ApplicationProfileMacroMultiCommand applicationProfileMultiCommand) : base(applicationProfileMultiCommand)
            {
                this.States = applicationProfileMultiCommand.States.ToArray();
            }
        }

        /// <summary>
        /// A macro adjustment. It copies four separate action lists (before, left, right and reset)
        /// plus the click-rate limit, each taken as the macro holds it at construction.
        /// </summary>
        private class MacroAdjustmentModel : MacroCommandModel
        {
            public String[] ActionsBefore { get; }
            public String[] ActionsLeft { get; }
            public String[] ActionsRight { get; }
            public String[] ActionsReset { get; }
            public Int32 ClickRateLimit { get; }

            public MacroAdjustmentModel(ApplicationProfileMacroAdjustment applicationProfileAdjustment) : base(applicationProfileAdjustment)
            {
                this.ActionsBefore = applicationProfileAdjustment.ActionsBefore.ToArray();
                this.ActionsLeft = applicationProfileAdjustment.ActionsLeft.ToArray();
                this.ActionsRight = applicationProfileAdjustment.ActionsRight.ToArray();
                this.ActionsReset = applicationProfileAdjustment.ActionsReset.ToArray();
                this.ClickRateLimit = applicationProfileAdjustment.ClickRateLimit;
            }
        }

        /// <summary>
        /// Describes one profile action the user has already created from an application action. It
        /// is not tied to ActionModel, so it has no external-editor data.
        /// </summary>
        private class ProfileActionModel : ActionDescriptor
        {
            public Boolean IsResetCommand { get; protected set; }
            public String ResetCommandName { get; set; }

            // Profile actions are one-offs so there's nothing to work out here
            public Boolean IsProfileAction { get; }
            public String ProfileActionType { get; }
            public String ActionParameter { get; }
            public String TemplateActionName { get; }
            /// <summary>
            /// No assignment to this dictionary appears here, so it stays null unless other code
            /// sets it.
            /// </summary>
            public Dictionary<String, String> ActionParameters { get; }             // (Key (PluginActionParameterKey) *and* Value (PluginActionParameterValue), so we can send them to the client.

            public Boolean IsMultiState { get; protected set; }
            /// <summary>
            /// Declared separately from the States array in MultistateProfileActionItem, which
            /// hides this property in that subclass.
            /// </summary>
            public List<PluginMultistateDynamicCommandState> States { get; set; }

            public Int32 ClickRateLimit { get; }

            /// <summary>
            /// The mode names are always null and the action is never hidden; the grouping data
            /// comes only from the application action.
            /// </summary>
            public ProfileActionModel(ApplicationAction applicationAction, PluginAction pluginAction) : base(new ActionString(applicationAction.Name), applicationAction.DisplayName, applicationAction.Description, applicationAction.GroupName, applicationAction.SuperGroupName, applicationAction.IsCommand, null, false)
            {
                this.IsProfileAction = true;
                // The application action's own type wins. The plugin action, which may be null, is
                // used only when the application action has none, and then the result can still be
                // null.
                this.ProfileActionType = applicationAction.ProfileActionType ?? pluginAction?.ProfileActionType;

                var bot = new ActionString(applicationAction.Name);
                // Removing the parameter from the profile action's name gives the name of the
                // template action it was created from.
                this.TemplateActionName = ActionString.ToString(bot.PluginName, bot.ActionName, null);

                // A legacy parameter stored on the application action takes precedence over the
                // parameter parsed from the action name.
                this.ActionParameter = applicationAction.LegacyProfileActionParameter ?? bot.ActionParameter;      // Action-Name used as trigger (raw, i.e. non-string format)
                this.IsResetCommand = applicationAction.IsResetCommand;
                this.ResetCommandName = applicationAction.ResetCommandName;
                this.ClickRateLimit = applicationAction.ClickRateLimit;
            }
        }

        /// <summary>
        /// A profile action that also sends its multistate states. Passing null states throws
        /// inside ToArray.
        /// </summary>
        private class MultistateProfileActionItem : ProfileActionModel
        {
            public PluginMultistateDynamicCommandState[] States { get; }

            public MultistateProfileActionItem(ApplicationAction applicationAction, PluginAction pluginAction, IEnumerable<PluginMultistateDynamicCommandState> states) : base(applicationAction, pluginAction)
            {
                // IsMultiState is only set true here; the ProfileActionModel constructor leaves it
                // false.
                this.IsMultiState = true;
                this.States = states.ToArray();
            }
        }


        private partial class InitialDataContext
        {
            private readonly EvteFen evteFen;
            private readonly ApplicationProfile profile;
            private readonly ApplicationProfileInfo profileInfo;
            private readonly DictionaryNoCase<String> actionImages;
            private readonly List<ActionModel> actions;
            private readonly List<ProfileActionModel> profileActions;
            private readonly TouchPageModel firstPressPage;
            private readonly EncoderPageModel encoderPage;
            private readonly Int32 pressPageCount;
            private readonly Int32 encoderPageCount;

            public ApplicationProfileInfo ProfileInfo => this.profileInfo;
            public DictionaryNoCase<String> ActionImages => this.actionImages;
            /// <summary>
            /// The getters return the stored lists themselves, not copies, so changes made through
            /// PluginActions or ProfileActions change this context's data.
            /// </summary>
            public List<ActionModel> PluginActions => this.actions;
            public List<ProfileActionModel> ProfileActions => this.profileActions;
            public TouchPageModel FirstPressPage => this.firstPressPage;
            /// <summary>
            /// The rotate-named getters return the encoder page and the encoder page count.
            /// </summary>
            public EncoderPageModel FirstRotatePage => this.encoderPage;
            public Int32 PressPageCount => this.pressPageCount;
            public Int32 RotatePageCount => this.encoderPageCount;
        }
    }
}
