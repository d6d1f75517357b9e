/*
 * Defines the request and response shapes, device event models and action descriptors that the
 * WebSocket server works with. The required-parameter helpers on WebSocketRequest turn a failed
 * lookup into the exception from GetParameterException. WebSocketResponse takes its Id, Name and
 * elapsed milliseconds from the request it answers. The device event models copy event arguments
 * into flat property objects. The ActionDescriptor hierarchy describes plugin, application and
 * macro actions with a super group, a group, an optional external editor link and profile-action
 * data, and sorts them by super group, then group, then display name.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using WebSocketSharp;
    using WebSocketSharp.Server;

    using EvteFen.Devices;
    using System.Runtime.Caching;

    public partial class ZalbevanWebSocketServer
    {
        #region WebSocket classes (request / response)

        public partial class WebSocketRequest
        {
            /// <summary>
            /// Either returns true or throws, so callers can use the out value without checking the
            /// result; the false branch of TryGetParameterString never reaches the caller.
            /// </summary>
            public bool TryGetRequiredParameterString(String parameterName, out String parameterValue)
            {
                if (!TryGetParameterString(parameterName, out parameterValue))
                {
                    throw this.GetParameterException(parameterName);
                }
                return true;
            }

            /// <summary>
            /// Same check as TryGetRequiredParameterString, but returns the value directly.
            /// </summary>
            public String GetRequiredParameterString(String parameterName)
            {
                if (!TryGetParameterString(parameterName, out var parameterValue))
                {
                    throw this.GetParameterException(parameterName);
                }
                return parameterValue;
            }

            /// <summary>
            /// Throws whenever TryGetParameterInt32 reports failure, so the caller never sees a
            /// silent zero.
            /// </summary>
            public Int32 GetRequiredParameterInt32(String parameterName)
            {
                if (!TryGetParameterInt32(parameterName, out var parameterValue))
                {
                    throw this.GetParameterException(parameterName);
                }
                return parameterValue;
            }

            public UInt32 GetRequiredParameterUInt32(String parameterName)
            {
                if (!TryGetParameterUInt32(parameterName, out var parameterValue))
                {
                    throw this.GetParameterException(parameterName);
                }
                return parameterValue;
            }

            public Boolean GetRequiredParameterBoolean(String parameterName)
            {
                if (!TryGetParameterBoolean(parameterName, out var parameterValue))
                {
                    throw this.GetParameterException(parameterName);
                }
                return parameterValue;
            }

            /// <summary>
            /// Only a missing parameter throws, via GetRequiredParameterString. A present value is
            /// parsed case-insensitively, and a value that Enum.TryParse rejects returns
            /// default(T), the zero value of the enum, instead of throwing.
            /// </summary>
            public T GetRequiredParameterEnum<T>(String parameterName)
                where T : struct, IConvertible
            {
                return Enum.TryParse(this.GetRequiredParameterString(parameterName), true, out T parameterValue) ? parameterValue : default;
            }

            /// <summary>
            /// Set from DateTime.Now when the request object is built; one tick is 100 nanoseconds.
            /// </summary>
            private Int64 createdTicks = DateTime.Now.Ticks;

            /// <summary>
            /// Keys compare with OrdinalIgnoreCase, so "Id" and "id" name the same parameter.
            /// </summary>
            private readonly Dictionary<String, String> parameters = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
        }

        public class WebSocketResponse
        {
            public Int32 Id { get; set; }

            public String Name { get; set; }

            public Int64 ResponseTime { get; set; }

            public Object Data { get; set; }

            public Boolean Failed { get; set; }

            /// <summary>
            /// Starts as an empty string rather than null, so a successful response still carries
            /// an ErrorMessage value.
            /// </summary>
            public String ErrorMessage { get; set; } = "";

            public Int32 ErrorCode { get; set; }

            /// <summary>
            /// Leaves ResponseTime at 0 and Failed at false; no request timing is involved.
            /// </summary>
            public WebSocketResponse(Int32 id, String name, Object data)
            {
                this.Id = id;
                this.Name = name;
                this.Data = data;
            }

            public WebSocketResponse(WebSocketRequest request)
            {
                // A null request gives Id -1 and an empty Name instead of throwing.
                this.Id = request?.Id ?? -1;
                this.Name = request?.Name ?? "";
                // Dividing ticks by 10000 gives whole milliseconds, truncated; for example,
                // 25,000,000 elapsed ticks become 2500 ms. With a null request, both operands read
                // the current time, so the result is about 0.
                this.ResponseTime = (DateTime.Now.Ticks - (request?.CreatedTicks ?? DateTime.Now.Ticks)) / 10000;
            }

            /// <summary>
            /// Chains to the request constructor first, so Id, Name and ResponseTime are set before
            /// Data.
            /// </summary>
            public WebSocketResponse(WebSocketRequest request, Object data)
                : this(request)
            {
                this.Data = data;
            }

            /// <summary>
            /// Marks a failed response; Data stays null and the timing still comes from the chained
            /// constructor.
            /// </summary>
            public WebSocketResponse(WebSocketRequest request, String errorMessage, Int32 errorCode)
                : this(request)
            {
                this.Failed = true;
                this.ErrorMessage = errorMessage;
                this.ErrorCode = errorCode;
            }
        }

        #endregion

        #region Control color and button event

        /// <summary>
        /// Pairs a control id with a color held as an unsigned 32-bit value.
        /// </summary>
        private class ControlColorInfo
        {
            public Int32 ControlId { get; set; }

            public UInt32 Color { get; set; }
        }

        public partial class WizardDeviceButtonEventModel
        {
            public String DeviceId { get; set; }

            public Int32 ControlId { get; set; }

            public Boolean IsPressed { get; set; }

            public Boolean IsLongPress { get; set; }

            public Int32 PressDuration { get; set; }
        }

        #endregion

        #region Encoder event

        public class WizardDeviceEncoderEventModel
        {
            public String DeviceId { get; set; }

            public Int32 ControlId { get; set; }

            public Int32 Clicks { get; set; }

            /// <summary>
            /// Copies the values once at construction; later changes to eventArgs do not reach this
            /// model.
            /// </summary>
            public WizardDeviceEncoderEventModel(DeviceEncoderEventArgs eventArgs)
            {
                this.DeviceId = eventArgs.DeviceId;
                this.ControlId = eventArgs.ControlId;
                this.Clicks = eventArgs.Clicks;
            }
        }

        #endregion

        #region Touch event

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

            public WizardDeviceTouchEventModel(DeviceTouchEventArgs eventArgs)
            {
                this.DeviceId = eventArgs.DeviceId;
                this.ControlId = eventArgs.ControlId;
                // The event type is stored through ToString, so the model holds text rather than
                // the original type.
                this.EventType = eventArgs.EventType.ToString();
                this.FingerNumber = eventArgs.FingerNumber;
                this.X = eventArgs.X;
                this.Y = eventArgs.Y;
                this.DeltaX = eventArgs.DeltaX;
                this.DeltaY = eventArgs.DeltaY;
            }
        }

        #endregion

        #region Plugin action wizard model

        /// <summary>
        /// Base for every action entry; it fixes the super group at construction and defines the
        /// sort order used through IComparable.
        /// </summary>
        private abstract class ActionDescriptor
            : ActionModelBase,
              IComparable<ActionDescriptor>
        {
            public String GroupName { get; set; }

            public String SuperGroupName { get; }

            public Boolean IsCommand { get; }

            public String[] ModeNames { get; }

            public Boolean IsHidden { get; }

            protected ActionDescriptor(
                ActionString actionString,
                String displayName,
                String description,
                String groupName,
                String superGroupName,
                Boolean isCommand,
                IEnumerable<String> modes,
                Boolean isHidden)
                : base(actionString.ToString(), displayName, description)
            {
                this.GroupName = groupName;
                // An action named GenericActions.MacroName always gets the macro super group,
                // whatever superGroupName was passed; any other action takes its super group from
                // SuperGroups.GetSuperGroupName.
                this.SuperGroupName = actionString.ActionName.EqualsNoCase(GenericActions.MacroName) ? GenericActions.MacroSuperGroupName : SuperGroups.GetSuperGroupName(actionString, superGroupName);
                this.IsCommand = isCommand;
                // A null modes sequence leaves ModeNames null, not an empty array.
                this.ModeNames = modes?.ToArray();
                this.IsHidden = isHidden;
            }

            /// <summary>
            /// Weights each comparison so that, when CompareToNoCase yields -1, 0 or 1, super group
            /// decides first and group second: 18 outweighs 9 + 1, and 9 outweighs 1. Example:
            /// equal super groups, group -1 and display name +1 give -9 + 1 = -8, so this entry
            /// sorts first.
            /// </summary>
            public Int32 CompareTo(ActionDescriptor other)
                => 18 * this.SuperGroupName.CompareToNoCase(other.SuperGroupName) + 9 * this.GroupName.CompareToNoCase(other.GroupName) + this.DisplayName.CompareToNoCase(other.DisplayName);
        }

        /// <summary>
        /// Adds the external editor link and profile-action data on top of ActionDescriptor.
        /// </summary>
        private abstract class Action2
            : ActionDescriptor
        {
            public Boolean IsProfileAction { get; private set; }

            public String ProfileActionType { get; private set; }

            public Boolean ExternalEditorEnabled { get; protected set; }

            public String ExternalEditorUrl { get; protected set; }

            public String ExternalEditorDisplayName { get; protected set; }

            public IEnumerable<ActionEditorControlBase> ActionEditorControls { get; private set; }

            protected Action2(
                ActionString actionString,
                String displayName,
                String description,
                String groupName,
                String superGroupName,
                Boolean isCommand,
                IEnumerable<String> modes,
                Boolean isHidden,
                Boolean externalEditorEnabled,
                String externalEditorDisplayName)
                : base(actionString, displayName, description, groupName, superGroupName, isCommand, modes, isHidden)
            {
                this.ExternalEditorEnabled = externalEditorEnabled;
                // When the editor is disabled, ExternalEditorUrl and ExternalEditorDisplayName
                // stay null.
                if (!this.ExternalEditorEnabled)
                {
                    return;
                }

                this.ExternalEditorUrl = "editor://" + actionString.PluginName + "?action=" + actionString.ActionName;
                if (actionString.HasParameter)
                {
                    this.ExternalEditorUrl += "&param=";
                    this.ExternalEditorUrl += actionString.ActionParameter;
                }

                this.ExternalEditorDisplayName = externalEditorDisplayName;
            }

            /// <summary>
            /// Marks the descriptor as a profile-action template. Editor controls are fetched only
            /// for ActionEditorAction instances, and they stay null when TryInvokeMethod fails or
            /// the action is of another type.
            /// </summary>
            protected void MakeProfileActionTemplate(PluginAction action)
            {
                this.IsProfileAction = true;
                this.ProfileActionType = action.ProfileActionType;
                if (action is ActionEditorAction actionEditorAction)
                {
                    this.ActionEditorControls = actionEditorAction.ActionEditor.TryInvokeMethod("GetTemplateActionEditorControls", out IEnumerable<ActionEditorControlBase> ret) ? ret : null;
                }
            }

            /// <summary>
            /// Parses Name back into an ActionString and rebuilds it with a null parameter, so
            /// ProfileActionType keeps only the plugin and action names.
            /// </summary>
            protected void MakeProfileAction()
            {
                this.IsProfileAction = true;
                ActionString actionString = new ActionString(this.Name);
                this.ProfileActionType = ActionString.ToString(actionString.PluginName, actionString.ActionName, null);
            }
        }

        private partial class CommandActionModel
            : Action2
        {
            public Boolean IsDynamicFolderCommand { get; protected set; }

            public Boolean IsWidget { get; protected set; }

            public Boolean IsResetCommand { get; protected set; }

            public Boolean IsMultiState { get; protected set; }

            /// <summary>
            /// Values from the action parameter, when present, take priority over the action's own
            /// display name, description and super group; the descriptor is always marked as a
            /// command.
            /// </summary>
            public CommandActionModel(String pluginName, PluginAction action, PluginActionParameter actionParameter)
                : base(new ActionString(pluginName, action.Name, actionParameter?.Value), actionParameter?.GetDisplayName(action) ?? action.DisplayName, actionParameter?.Description ?? action.Description, action.GetGroupName(actionParameter), actionParameter?.SuperGroupName ?? action.SuperGroupName, true, action.SupportedModes, action.IsHidden, action.ExternalEditorEnabled, action.ExternalEditorDisplayName)
            {
                this.IsDynamicFolderCommand = action.IsDynamicFolderAction();
                this.IsResetCommand = action.IsResetAction();
                this.IsWidget       = action.IsWidget;
                // Only an action without a parameter can become a profile-action template;
                // parameterised entries never set IsProfileAction here.
                if (actionParameter == null)
                {
                    if (action.IsProfileAction)
                    {
                        this.MakeProfileActionTemplate(action);
                    }
                }
            }

            /// <summary>
            /// Application actions get no super-group hint, no modes, are never hidden, never use
            /// the external editor, and are always made profile actions.
            /// </summary>
            public CommandActionModel(ApplicationAction applicationAction)
                : base(new ActionString(applicationAction.Name), applicationAction.DisplayName, applicationAction.Description, applicationAction.GroupName, null, true, null, false, false, null)
            {
                this.MakeProfileAction();
            }
        }

        /// <summary>
        /// Looks for states on two action types in turn. The first type with at least one state
        /// wins; if neither has any, States stays null and IsMultiState stays false.
        /// </summary>
        private class MultiStateActionModel
            : CommandActionModel
        {
            private readonly PluginMultistateDynamicCommandState[] states;
            public PluginMultistateDynamicCommandState[] States => this.states;

            public MultiStateActionModel(String pluginName, PluginAction action, PluginActionParameter actionParameter)
                : base(pluginName, action, actionParameter)
            {
                PluginMultistateDynamicCommand ourAction = action as PluginMultistateDynamicCommand;
                if (ourAction != null && ourAction.States.Count > 0)
                {
                    // Copies the states into an array, so later changes to the action's collection
                    // do not reach this model.
                    this.states = ourAction.States.ToArray();
                    this.IsMultiState = true;
                    return;
                }

                MultistateActionEditorCommand theirAction = action as MultistateActionEditorCommand;
                if (theirAction != null && theirAction.States.Count > 0)
                {
                    this.states = theirAction.States.ToArray();
                    this.IsMultiState = true;
                }
            }
        }

        /// <summary>
        /// The plugin constructor marks the entry as not a command, while the application-action
        /// constructor passes true.
        /// </summary>
        private class ResetActionDescriptor
            : Action2
        {
            private readonly String resetCommandName;
            public String ResetCommandName => this.resetCommandName;

            public ResetActionDescriptor(String pluginName, PluginAction action, PluginActionParameter actionParameter)
                : base(new ActionString(pluginName, action.Name, actionParameter?.Value), actionParameter?.GetDisplayName(action) ?? action.DisplayName, actionParameter?.Description ?? action.Description, action.GetGroupName(actionParameter), actionParameter?.SuperGroupName ?? action.SuperGroupName, false, action.SupportedModes, action.IsHidden, action.ExternalEditorEnabled, action.ExternalEditorDisplayName)
            {
                if (actionParameter == null)
                {
                    if (action.IsProfileAction)
                    {
                        this.MakeProfileActionTemplate(action);
                    }
                }

                // Builds the reset command's action string with the same plugin and parameter,
                // using the reset action's name; it is null when the action has no reset.
                this.resetCommandName = action.HasReset ? ActionString.ToString(pluginName, action.GetResetActionName(), actionParameter?.Value) : null;
            }

            public ResetActionDescriptor(ApplicationAction applicationAction)
                : base(new ActionString(applicationAction.Name), applicationAction.DisplayName, applicationAction.Description, applicationAction.GroupName, null, true, null, false, false, null)
            {
                this.MakeProfileAction();
            }
        }

        /// <summary>
        /// Describes a profile macro; its action name comes from the macro, and newlines in the
        /// display name become spaces.
        /// </summary>
        private abstract class MacroActionDescriptor
            : ActionDescriptor
        {
            private readonly Boolean showAsSingleAction;
            public Boolean ShowAsSingleAction => this.showAsSingleAction;

            private readonly String macroName;
            public String MacroName => this.macroName;

            private readonly MacroActionEditorCommand[] actionEditorCommands;
            public MacroActionEditorCommand[] ActionEditorCommands => this.actionEditorCommands;

            public MacroActionDescriptor(ApplicationProfileMacro macro)
                : base(new ActionString(macro.GetActionName()), macro.DisplayName.ReplaceNewLineWithSpaces(), macro.Description, macro.GroupName, FixSuperGroupName(macro.SuperGroupName), macro.IsCommand, macro.SupportedModes, false)
            {
                this.showAsSingleAction = macro.ShowAsSingleAction;
                this.macroName = macro.Name;
                // Takes a snapshot of the macro's editor commands at construction time.
                this.actionEditorCommands = macro.ActionEditorCommands.ToArray();
            }

            /// <summary>
            /// Every value other than the MIDI super group, null included, is turned into the macro
            /// super group. Example: "Audio" becomes GenericActions.MacroSuperGroupName.
            /// </summary>
            private static String FixSuperGroupName(String superGroupName)
            {
                if (!superGroupName.EqualsNoCase(GenericActions.MidiSuperGroupName))
                {
                    return GenericActions.MacroSuperGroupName;
                }
                return GenericActions.MidiSuperGroupName;
            }
        }

        private class MacroCommandDescriptor
            : MacroActionDescriptor
        {
            private readonly Boolean isMultiState;
            public Boolean IsMultiState => this.isMultiState;

            /// <summary>
            /// Records whether the macro is multi-state in addition to the shared macro data.
            /// </summary>
            public MacroCommandDescriptor(ApplicationProfileMacroCommandBase macro)
                : base(macro)
            {
                this.isMultiState = macro.IsMultiState;
            }
        }

        private class MacroCommandModel
            : MacroCommandDescriptor
        {
            private readonly String[] actions;
            public String[] Actions => this.actions;

            public MacroCommandModel(ApplicationProfileMacroCommand macro)
                : base(macro)
            {
                // Stores the macro's action strings as an array copied at construction.
                this.actions = macro.Actions.ToArray();
            }
        }

        private partial class MultiCommandMacroModel
            : MacroCommandDescriptor
        {
            /// <summary>
            /// Holds the state entries for a macro that runs several commands; nothing in this part
            /// sets it.
            /// </summary>
            private readonly ApplicationProfileMacroMultiCommandState[] commandStates;
        }

        #endregion
    }
}
