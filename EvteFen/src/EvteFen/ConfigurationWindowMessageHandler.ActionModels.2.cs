/*
 * Builds the view models that the configuration window handler uses for plugin actions,
 * application actions, profile macros and device events. Each action model passes an ActionString,
 * display text and grouping data up through ActionModel2 to ActionModel. ActionModel works out the
 * super group and defines a sort order. Subclasses then add reset, multi-state, profile or macro
 * details taken from their source object. The device event models copy event-argument fields into
 * plain properties. Source collections are copied into new arrays with ToArray when a model is
 * built.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using EvteFen.Devices;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        private partial class ActionIconContainer
        {
            /// <summary>
            /// Exposes the actionIconMap field directly. The setter replaces the whole dictionary
            /// reference, so any caller still holding the previous dictionary keeps seeing the old
            /// map.
            /// </summary>
            public Dictionary<string, ActionIcon> ActionIcons
            {
                get { return this.actionIconMap; }
                set { this.actionIconMap = value; }
            }
        }

        /// <summary>
        /// Pairs one macro of the given macro type with its icon so both can be handled together.
        /// </summary>
        private class MacroIconPair<TMacro> where TMacro : ApplicationProfileMacro
        {
            public TMacro Macro { get; set; }

            public ActionIcon ActionIcon { get; set; }
        }

        private class StateImage
        {
            public String StateName { get; set; }

            public String Image { get; set; }

            public String FilePath { get; set; }

            public BitmapImage BitmapImage { get; set; }
        }

        /// <summary>
        /// Links a control id to a color value. The meaning of the color bits is not interpreted
        /// here.
        /// </summary>
        private class ControlColor
        {
            public Int32 ControlId { get; set; }

            public UInt32 Color { get; set; }
        }

        /// <summary>
        /// Has no constructor, unlike the touch and encoder models, so callers fill these
        /// properties themselves.
        /// </summary>
        public class WizardDeviceButtonEventModel
        {
            public String DeviceId { get; set; }

            public Int32 ControlId { get; set; }

            public Boolean IsPressed { get; set; }

            public Boolean IsLongPress { get; set; }

            public Int32 PressDuration { get; set; }
        }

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

            /// <summary>
            /// Copies the touch event arguments field by field, so the model no longer depends on
            /// the event object after construction.
            /// </summary>
            public WizardDeviceTouchEventModel(DeviceTouchEventArgs eventArgs)
            {
                this.DeviceId = eventArgs.DeviceId;
                this.ControlId = eventArgs.ControlId;
                DeviceTouchEventType eventType = eventArgs.EventType;
                // Stores the enum's name rather than its number, so consumers receive readable
                // event types such as the enum member names.
                this.EventType = eventType.ToString();
                this.FingerNumber = eventArgs.FingerNumber;
                this.X = eventArgs.X;
                this.Y = eventArgs.Y;
                this.DeltaX = eventArgs.DeltaX;
                this.DeltaY = eventArgs.DeltaY;
            }
        }

        public class WizardDeviceEncoderEventModel
        {
            public String DeviceId { get; set; }

            public Int32 ControlId { get; set; }

            public Int32 Clicks { get; set; }

            /// <summary>
            /// Copies device, control and click count. The sign and size of Clicks are passed
            /// through unchanged.
            /// </summary>
            public WizardDeviceEncoderEventModel(DeviceEncoderEventArgs eventArgs)
            {
                this.DeviceId = eventArgs.DeviceId;
                this.ControlId = eventArgs.ControlId;
                this.Clicks = eventArgs.Clicks;
            }
        }

        /// <summary>
        /// Shared base for every action entry. The base receives the canonical ActionString text as
        /// the model's name, together with display name and description.
        /// </summary>
        private abstract class ActionModel : ActionModelBase, IComparable<ActionModel>
        {
            public String GroupName { get; set; }

            public String SuperGroupName { get; }

            public Boolean IsCommand { get; }

            public String[] ModeNames { get; }

            public Boolean IsHidden { get; }

            /// <summary>
            /// The ActionString is turned into text once for the base name. The same ActionString
            /// object is still used below to choose the super group.
            /// </summary>
            protected ActionModel(ActionString actionString, String displayName, String description, String groupName, String propertyGroupName, Boolean isCommand, IEnumerable<String> modeNames, Boolean isHidden)
                : base(actionString.ToString(), displayName, description)
            {
                this.GroupName = groupName;
                // An action whose name matches one looked-up resource name always goes into the
                // macro super group. Any other action has its super group resolved by SuperGroups
                // from the action string and the property group name.
                this.SuperGroupName = actionString.ActionName.EqualsNoCase(StringResources.Lookup(18496))
                                          ? GenericActions.MacroSuperGroupName
                                          : SuperGroups.GetSuperGroupName(actionString, propertyGroupName);
                this.IsCommand = isCommand;
                // A null list of mode names stays null. Otherwise the names are copied, so later
                // changes to the caller's sequence do not affect the model.
                this.ModeNames = modeNames?.ToArray();
                this.IsHidden = isHidden;
            }

            /// <summary>
            /// Returns a weighted sum of three case-insensitive comparisons: super group, group and
            /// display name, with the first two weights read from embedded data. For example, with
            /// weights w1 and w2, a super group that sorts lower (-1), a group that sorts higher
            /// (+1) and an equal name give -w1 + w2. The sign of the sum decides the order. The
            /// method reads other's fields without a null check.
            /// </summary>
            public Int32 CompareTo(ActionModel other)
            {
                return EmbeddedData.GetIntValue(0x12) * StringExtensions.CompareToNoCase(this.SuperGroupName, other.SuperGroupName) + EmbeddedData.GetIntValue(0x9) * StringExtensions.CompareToNoCase(this.GroupName, other.GroupName) + this.DisplayName.CompareToNoCase(other.DisplayName);
            }
        }

        /// <summary>
        /// Adds external-editor data and profile-action data on top of ActionModel.
        /// </summary>
        private abstract class ActionModel2 : ActionModel
        {
            public Boolean IsProfileAction { get; private set; }

            public String ProfileActionType { get; private set; }

            public Boolean ExternalEditorEnabled { get; protected set; }

            public String ExternalEditorUrl { get; protected set; }

            public String ExternalEditorDisplayName { get; protected set; }

            public IEnumerable<ActionEditorControlBase> ActionEditorControls { get; private set; }

            protected ActionModel2(
                    ActionString actionString,
                    String displayName,
                    String description,
                    String groupName,
                    String propertyGroupName,
                    Boolean isCommand,
                    IEnumerable<String> modeNames,
                    Boolean isHidden,
                    Boolean externalEditorEnabled,
                    String externalEditorDisplayName)
                : base(actionString, displayName, description, groupName, propertyGroupName, isCommand, modeNames, isHidden)
            {
                // The URL and editor display name are set only when the editor is enabled. When it
                // is disabled both stay null.
                this.ExternalEditorEnabled = externalEditorEnabled;
                if (this.ExternalEditorEnabled)
                {
                    // Joins a looked-up prefix, the plugin name, a looked-up separator and the
                    // action name. For plugin "Audio", action "Mute" and parameter "1", the result
                    // is prefix + "Audio" + separator + "Mute", followed by the second separator +
                    // "1" added by the branch below.
                    this.ExternalEditorUrl = StringResources.Lookup(18433) + actionString.PluginName + StringResources.Lookup(19394) + actionString.ActionName;
                    if (actionString.HasParameter)
                    {
                        this.ExternalEditorUrl += StringResources.Lookup(19435);
                        this.ExternalEditorUrl += actionString.ActionParameter;
                    }
                    this.ExternalEditorDisplayName = externalEditorDisplayName;
                }
            }

            /// <summary>
            /// Marks the model as a profile-action template and copies the action's profile action
            /// type. Only ActionEditorAction instances also get editor controls.
            /// </summary>
            protected void MakeProfileActionTemplate(PluginAction action)
            {
                this.IsProfileAction = EmbeddedData.GetIntValue(0x1) != 0;
                this.ProfileActionType = action.ProfileActionType;
                ActionEditorAction actionEditorAction = action as ActionEditorAction;
                // Non-editor actions return early. ActionEditorControls then keeps its default of
                // null.
                if (actionEditorAction == null)
                {
                    return;
                }
                // Calls a looked-up method name on the action editor. If that call cannot be made
                // or fails, ActionEditorControls is set to null instead of throwing.
                this.ActionEditorControls = actionEditorAction.ActionEditor.TryInvokeMethod<IEnumerable<ActionEditorControlBase>>(StringResources.Lookup(19433), out var result) ? result : null;
            }

            /// <summary>
            /// Must run after the base constructor, because it parses Name back into an
            /// ActionString. The profile type keeps only the plugin and action names and drops any
            /// parameter.
            /// </summary>
            protected void MakeProfileAction()
            {
                this.IsProfileAction = EmbeddedData.GetIntValue(0x1) != 0;
                ActionString actionString = new ActionString(this.Name);
                this.ProfileActionType = ActionString.ToString(actionString.PluginName, actionString.ActionName);
            }
        }

        private class CommandActionModel : ActionModel2
        {
            public Boolean IsDynamicFolderCommand { get; protected set; }

            public Boolean IsWidget { get; protected set; }

            public Boolean IsResetCommand { get; protected set; }

            public Boolean IsMultiState { get; protected set; }

            /// <summary>
            /// A parameter, when given, overrides the action's display name, description and super
            /// group. The action string includes the parameter's value, so each parameter value
            /// becomes its own entry.
            /// </summary>
            public CommandActionModel(String pluginName, PluginAction action, PluginActionParameter parameter)
                : base(
                    new ActionString(pluginName, action.Name, parameter?.Value),
                    parameter?.GetDisplayName(action) ?? action.DisplayName,
                    parameter?.Description ?? action.Description,
                    action.GetGroupName(parameter),
                    parameter?.SuperGroupName ?? action.SuperGroupName,
                    EmbeddedData.GetIntValue(0x1) != 0,
                    action.SupportedModes,
                    action.IsHidden,
                    action.ExternalEditorEnabled,
                    action.ExternalEditorDisplayName)
            {
                this.IsDynamicFolderCommand = action.IsDynamicFolderAction();
                this.IsWidget = action.IsWidget;
                this.IsResetCommand = action.IsResetAction();
                // Only parameterless profile actions become templates. Entries for individual
                // parameter values skip this step.
                if (parameter == null && action.IsProfileAction)
                {
                    this.MakeProfileActionTemplate(action);
                }
            }

            /// <summary>
            /// Application actions have no property group, modes or external editor. Their hidden
            /// and editor flags come from embedded values, and their profile type is taken from the
            /// parsed name.
            /// </summary>
            public CommandActionModel(ApplicationAction action)
                : base(new ActionString(action.Name), action.DisplayName, action.Description, action.GroupName, null, EmbeddedData.GetIntValue(0x1) != 0, null, EmbeddedData.GetIntValue(0x0) != 0, EmbeddedData.GetIntValue(0x0) != 0, null)
            {
                this.MakeProfileAction();
            }
        }

        /// <summary>
        /// IsMultiState and States are set only when the action is one of two multistate command
        /// types and its state count is above an embedded threshold. Otherwise IsMultiState stays
        /// false and States stays null.
        /// </summary>
        private class MultiStateActionModel : CommandActionModel
        {
            public PluginMultistateDynamicCommandState[] States { get; }

            public MultiStateActionModel(String pluginName, PluginAction action, PluginActionParameter parameter)
                : base(pluginName, action, parameter)
            {
                PluginMultistateDynamicCommand pluginMultistateDynamicCommand = action as PluginMultistateDynamicCommand;
                // The dynamic-command form is checked first and returns on success, so the
                // action-editor form is only tried when the first check fails.
                if (pluginMultistateDynamicCommand != null && pluginMultistateDynamicCommand.States.Count > EmbeddedData.GetIntValue(0x0))
                {
                    this.IsMultiState = EmbeddedData.GetIntValue(0x1) != 0;
                    this.States = pluginMultistateDynamicCommand.States.ToArray();
                    return;
                }
                MultistateActionEditorCommand multistateActionEditorCommand = action as MultistateActionEditorCommand;
                if (multistateActionEditorCommand != null && multistateActionEditorCommand.States.Count > EmbeddedData.GetIntValue(0x0))
                {
                    this.IsMultiState = EmbeddedData.GetIntValue(0x1) != 0;
                    this.States = multistateActionEditorCommand.States.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds the same grouping data as CommandActionModel from a plugin action, but its
        /// command flag comes from a different embedded value.
        /// </summary>
        private class ResetActionItem : ActionModel2
        {
            public String ResetCommandName { get; }

            public ResetActionItem(String pluginName, PluginAction action, PluginActionParameter parameter)
                : base(
                    new ActionString(pluginName, action.Name, parameter?.Value),
                    parameter?.GetDisplayName(action) ?? action.DisplayName,
                    parameter?.Description ?? action.Description,
                    action.GetGroupName(parameter),
                    parameter?.SuperGroupName ?? action.SuperGroupName,
                    EmbeddedData.GetIntValue(0x0) != 0,
                    action.SupportedModes,
                    action.IsHidden,
                    action.ExternalEditorEnabled,
                    action.ExternalEditorDisplayName)
            {
                if (parameter == null && action.IsProfileAction)
                {
                    this.MakeProfileActionTemplate(action);
                }
                // The reset command name reuses the plugin name and the same parameter value with
                // the action's reset action name. It is null when the action has no reset.
                this.ResetCommandName = action.HasReset ? ActionString.ToString(pluginName, action.GetResetActionName(), parameter?.Value) : null;
            }

            public ResetActionItem(ApplicationAction action)
                : base(new ActionString(action.Name), action.DisplayName, action.Description, action.GroupName, null, EmbeddedData.GetIntValue(0x1) != 0, null, EmbeddedData.GetIntValue(0x0) != 0, EmbeddedData.GetIntValue(0x0) != 0, null)
            {
                this.MakeProfileAction();
            }
        }

        /// <summary>
        /// Base for all macro models. The macro's action name becomes the ActionString, and the
        /// macro is never hidden by this constructor.
        /// </summary>
        private abstract class MacroCommandModel : ActionModel
        {
            public Boolean ShowAsSingleAction { get; }

            public String MacroName { get; }

            public MacroActionEditorCommand[] ActionEditorCommands { get; }

            /// <summary>
            /// Line breaks in the display name become spaces, so the name stays on one line in
            /// lists.
            /// </summary>
            public MacroCommandModel(ApplicationProfileMacro macro)
                : base(new ActionString(macro.GetActionName()), macro.DisplayName.ReplaceNewLineWithSpaces(), macro.Description, macro.GroupName, MacroCommandModel.FixSuperGroupName(macro.SuperGroupName), macro.IsCommand, macro.SupportedModes, EmbeddedData.GetIntValue(0x0) != 0)
            {
                this.ShowAsSingleAction = macro.ShowAsSingleAction;
                this.MacroName = macro.Name;
                // Copies the macro's editor commands into a new array.
                this.ActionEditorCommands = macro.ActionEditorCommands.ToArray();
            }

            /// <summary>
            /// Maps two looked-up super group names, compared without case, to the MIDI super
            /// group. Every other value, including an unknown name, maps to the macro super group.
            /// </summary>
            private static String FixSuperGroupName(String superGroupName)
            {
                if (superGroupName.EqualsNoCase(StringResources.Lookup(18546)) || superGroupName.EqualsNoCase(StringResources.Lookup(18445)))
                {
                    return GenericActions.MidiSuperGroupName;
                }
                return GenericActions.MacroSuperGroupName;
            }
        }

        private class MacroCommandItem : MacroCommandModel
        {
            public Boolean IsMultiState { get; }

            public MacroCommandItem(ApplicationProfileMacroCommandBase macro)
                : base(macro)
            {
                this.IsMultiState = macro.IsMultiState;
            }
        }

        private class MacroActionsItem : MacroCommandItem
        {
            /// <summary>
            /// A copy of the macro's action strings, made once in the constructor.
            /// </summary>
            public String[] Actions { get; }

            public MacroActionsItem(ApplicationProfileMacroCommand macro)
                : base(macro)
            {
                this.Actions = macro.Actions.ToArray();
            }
        }

        private class MacroMultiStateItem : MacroCommandItem
        {
            /// <summary>
            /// A copy of the macro's state list, made once in the constructor.
            /// </summary>
            public ApplicationProfileMacroMultiCommandState[] States { get; }

            public MacroMultiStateItem(ApplicationProfileMacroMultiCommand macro)
                : base(macro)
            {
                this.States = macro.States.ToArray();
            }
        }

        /// <summary>
        /// Holds the four action lists used by an adjustment macro and its click-rate limit. Each
        /// list is a new array copied from the macro when the model is built.
        /// </summary>
        private class MacroAdjustmentModel : MacroCommandModel
        {
            public String[] ActionsBefore { get; }

            public String[] ActionsLeft { get; }

            public String[] ActionsRight { get; }

            public String[] ActionsReset { get; }

            /// <summary>
            /// Copied as is from the macro. No range check is done here.
            /// </summary>
            public Int32 ClickRateLimit { get; }

            public MacroAdjustmentModel(ApplicationProfileMacroAdjustment macro)
                : base(macro)
            {
                this.ActionsBefore = macro.ActionsBefore.ToArray();
                this.ActionsLeft = macro.ActionsLeft.ToArray();
                this.ActionsRight = macro.ActionsRight.ToArray();
                this.ActionsReset = macro.ActionsReset.ToArray();
                this.ClickRateLimit = macro.ClickRateLimit;
            }
        }
    }
}
