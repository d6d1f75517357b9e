/*
 * Keeps the plugin's actions in one list guarded by a lock, mirrors them into typed collections,
 * and answers the service's lookups, runs and queries against them. The typed collections hold
 * dynamic and action-editor commands and adjustments. Lookups go through TryGetAction on a
 * snapshot from GetActions, in which each adjustment with a reset is followed by its reset
 * command. Commands and adjustments run at once through ExecuteCommand and ExecuteAdjustment, or
 * are queued and later drained by the two queue processors, which call the same methods. Calls
 * into plugin code for device events, names, images and values go through CallSafe, which logs an
 * exception and turns it into false.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public abstract partial class Plugin
    {
        /// <summary>
        /// Guards _actions only; the typed collections below are updated outside this lock.
        /// </summary>
        private readonly Object _actionsLock = new Object();

        /// <summary>
        /// Holds each action once per exact name. Reset commands are not stored; they are created
        /// anew on every GetActions.
        /// </summary>
        private readonly List<PluginAction> _actions = new List<PluginAction>();

        /// <summary>
        /// Filled by EnqueueCommand and drained by ProcessCommandQueue; the adjustment queue below
        /// pairs with EnqueueAdjustment and ProcessAdjustmentQueue in the same way.
        /// </summary>
        private readonly PluginCommandQueue _commandQueue;

        private readonly PluginAdjustmentQueue _adjustmentQueue;

        public PluginDynamicActions<PluginDynamicCommand> DynamicCommands { get; } = new PluginDynamicActions<PluginDynamicCommand>();

        public PluginDynamicActions<PluginDynamicAdjustment> DynamicAdjustments { get; } = new PluginDynamicActions<PluginDynamicAdjustment>();

        public ActionEditorActionCollection<ActionEditorCommand> ActionEditorCommands { get; } = new ActionEditorActionCollection<ActionEditorCommand>();

        public ActionEditorActionCollection<ActionEditorAdjustment> ActionEditorAdjustments { get; } = new ActionEditorActionCollection<ActionEditorAdjustment>();

        public PluginCommandFolderCollection CommandFolders { get; } = new PluginCommandFolderCollection();

        public PluginDynamicPageCollection<PluginDynamicButtonPage> DynamicButtonPages { get; } = new PluginDynamicPageCollection<PluginDynamicButtonPage>();

        public PluginDynamicPageCollection<PluginDynamicEncoderPage> DynamicEncoderPages { get; } = new PluginDynamicPageCollection<PluginDynamicEncoderPage>();

        /// <summary>
        /// Every action of the plugin (a copy).
        /// </summary>
        public IEnumerable<PluginAction> Actions => this.GetActions();

        /// <summary>
        /// The commands (dynamic and action-editor commands included).
        /// </summary>
        public IEnumerable<PluginAction> Commands => this.GetActions().Where(a => a.IsCommand);

        /// <summary>
        /// The plugin's actions, each adjustment with a reset followed by its reset command.
        /// </summary>
        public PluginAction[] GetActions()
        {
            lock (this._actionsLock)
            {
                // Returns a new array, so callers may iterate while actions are added, and each
                // call creates fresh reset actions. Example: Volume (with a reset) and Mute give
                // Volume, the reset of Volume, then Mute.
                return this._actions.SelectMany(a => a.HasReset ? new[] { a, a.CreateResetAction() } : new[] { a }).ToArray();
            }
        }

        public IEnumerable<PluginAction> EnumerateActions() => this.GetActions();

        /// <summary>
        /// The commands or adjustments that belong to a mode (all of them for an empty mode name).
        /// </summary>
        public PluginAction[] GetPluginActions(PluginMode mode, Boolean isCommand) => this.GetPluginActions(mode?.Name, isCommand);

        /// <summary>
        /// The device filter is applied after the kind and mode filter.
        /// </summary>
        public PluginAction[] GetPluginActions(PluginMode mode, Boolean isCommand, DeviceType deviceType) => this.GetPluginActions(mode?.Name, isCommand).Where(a => a.IsDeviceSupported(deviceType)).ToArray();

        /// <summary>
        /// A null or empty mode name skips the mode test, so a null mode lists every command, or
        /// every adjustment.
        /// </summary>
        public PluginAction[] GetPluginActions(String modeName, Boolean isCommand)
            => this.GetActions().Where(a => a.IsCommand == isCommand && (String.IsNullOrEmpty(modeName) || a.IsModeSupported(modeName))).ToArray();

        /// <summary>
        /// An action is found by its name in any case; of two names that differ in case only (the
        /// generic plugin's command and Command), the one written as asked is taken.
        /// </summary>
        public Boolean TryGetAction(String actionName, out PluginAction action)
        {
            var actions = this.GetActions();
            // Exact case is tried first, then any case. With command and Command both present,
            // asking Command gets Command. Asking COMMAND gets whichever of the two comes first in
            // the list.
            action = actions.FirstOrDefault(a => String.Equals(a.Name, actionName, StringComparison.Ordinal))
                ?? actions.FirstOrDefault(a => String.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));

            return action != null;
        }

        public Boolean HasAction(String actionName) => this.TryGetAction(actionName, out _);

        public Boolean TryGetDynamicAction(String actionName, out PluginDynamicAction dynamicAction)
        {
            // An action found by name but of another kind still gives false.
            dynamicAction = this.TryGetAction(actionName, out var action) ? action as PluginDynamicAction : null;
            return dynamicAction != null;
        }

        /// <summary>
        /// One parameter of an action; null when the action has no such parameter.
        /// </summary>
        public PluginActionParameter GetActionParameter(String actionName, String parameterName) => this.TryGetActionParameter(actionName, parameterName, out var parameter) ? parameter : null;

        public Boolean TryGetActionParameter(String actionName, String parameterName, out PluginActionParameter actionParameter)
        {
            // Parameter names compare in any case. An action without parameters gives null through
            // the ?. and so false.
            actionParameter = this.GetActionParameterValues(actionName)?.FirstOrDefault(p => String.Equals(p.Name, parameterName, StringComparison.OrdinalIgnoreCase));
            return actionParameter != null;
        }

        public ActionEditorAction GetActionEditorAction(String actionName) => this.TryGetActionEditorAction(actionName, out var action) ? action : null;

        public Boolean TryGetActionEditorAction(String actionName, out ActionEditorAction action)
        {
            action = this.TryGetAction(actionName, out var pluginAction) ? pluginAction as ActionEditorAction : null;
            return action != null;
        }

        /// <summary>
        /// Adds an action; an action of the same name (written the same, see TryGetAction) is
        /// replaced. With raiseEvent the service is told that the plugin's actions changed.
        /// </summary>
        public void AddAction(PluginAction action, Boolean raiseEvent)
        {
            this.AddActionInternal(action);
            if (raiseEvent)
            {
                // One event reports whether commands or adjustments changed, chosen by the added
                // action's kind.
                this.RaisePluginActionsChanged(action.IsCommand, !action.IsCommand);
            }
        }

        public void AddActions(IEnumerable<PluginAction> actions, Boolean raiseEvent)
        {
            // Materialized once, so the sequence is enumerated a single time and the event flags
            // come from the same set that was added.
            var added = actions.ToArray();
            foreach (var action in added)
            {
                this.AddActionInternal(action);
            }

            // An empty set raises nothing.
            if (raiseEvent && added.Length > 0)
            {
                this.RaisePluginActionsChanged(added.Any(a => a.IsCommand), added.Any(a => !a.IsCommand));
            }
        }

        public void ClearActions()
        {
            // The list is cleared under the lock, then the typed collections are cleared. No
            // PluginActionsChangedRequest is raised here.
            lock (this._actionsLock)
            {
                this._actions.Clear();
            }

            this.DynamicCommands.Clear();
            this.DynamicAdjustments.Clear();
            this.ActionEditorCommands.Clear();
            this.ActionEditorAdjustments.Clear();
        }

        /// <summary>
        /// Adds an action class instance (dynamic command or adjustment, action-editor action).
        /// </summary>
        public void AddDynamicAction(PluginAction action)
        {
            // The back-reference is set before the action is stored, so it is in place once
            // lookups can find the action. No event is raised.
            if (action is PluginDynamicAction dynamicAction)
            {
                dynamicAction.Plugin = this;
            }
            else if (action is ActionEditorAction actionEditorAction)
            {
                actionEditorAction.Plugin = this;
            }

            this.AddActionInternal(action);
        }

        /// <summary>
        /// Tells the service that the plugin's actions changed.
        /// </summary>
        public void PluginActionsChanged(Boolean triggerChanged, Boolean raiseEvent)
        {
            if (raiseEvent)
            {
                // triggerChanged marks both commands and adjustments as changed together. With
                // raiseEvent false the call does nothing.
                this.RaisePluginActionsChanged(triggerChanged, triggerChanged);
            }
        }

        private void RaisePluginActionsChanged(Boolean commandsModified, Boolean adjustmentsModified)
            => this.PluginActionsChangedRequest?.Invoke(this, new PluginActionsChangedEventArgs(this.Name, commandsModified, adjustmentsModified));

        private void AddActionInternal(PluginAction action)
        {
            action.CheckNullArgument(nameof(action));
            lock (this._actionsLock)
            {
                // Ordinal comparison lets command and Command coexist. A replaced action is
                // removed and the new one is appended, so it moves to the end of the order.
                this._actions.RemoveAll(a => String.Equals(a.Name, action.Name, StringComparison.Ordinal));
                this._actions.Add(action);
            }

            // Mirrors the action into the typed collection of its kind; any other PluginAction
            // goes only into the list.
            switch (action)
            {
                case PluginDynamicCommand command:
                    this.DynamicCommands.AddAction(command);
                    break;
                case PluginDynamicAdjustment adjustment:
                    this.DynamicAdjustments.AddAction(adjustment);
                    break;
                case ActionEditorCommand actionEditorCommand:
                    this.ActionEditorCommands.AddAction(actionEditorCommand);
                    break;
                case ActionEditorAdjustment actionEditorAdjustment:
                    this.ActionEditorAdjustments.AddAction(actionEditorAdjustment);
                    break;
            }
        }

        /// <summary>
        /// Creates the plugin assembly's action classes (those with a parameterless constructor);
        /// its dynamic folders are loaded by the service.
        /// </summary>
        private void AddActionClasses()
        {
            foreach (var type in this.GetOwnTypes())
            {
                if (typeof(PluginDynamicAction).IsAssignableFrom(type) || typeof(ActionEditorAction).IsAssignableFrom(type))
                {
                    // The true argument accepts a non-public parameterless constructor; a type
                    // without one throws here.
                    var action = (PluginAction)Activator.CreateInstance(type, true);
                    this.AddDynamicAction(action);
                    this.Log.Verbose($"Action class {type.FullName} added as \"{action.Name}\"");
                }
            }
        }

        private void LoadDynamicActions()
        {
            // Iterates a snapshot, so actions added during an OnLoad are not loaded in this pass.
            // A false result is only logged, and the action stays listed.
            foreach (var action in this.GetActions().OfType<PluginDynamicAction>())
            {
                if (!action.InvokeOnLoad())
                {
                    this.Log.Warning($"Action \"{action.Name}\" did not load");
                }
            }
        }

        private void UnloadDynamicActions()
        {
            foreach (var action in this.GetActions().OfType<PluginDynamicAction>())
            {
                // Unload results are not checked.
                action.InvokeOnUnload();
            }
        }

        // Parameters

        /// <summary>
        /// The parameters an action can be assigned with; null for an action without parameters.
        /// </summary>
        public virtual PluginActionParameter[] GetActionParameterValues(String actionName)
        {
            // By default only action classes supply parameters.
            if (this.TryGetAction(actionName, out var action) && action is PluginDynamicAction dynamicAction)
            {
                return dynamicAction.InvokeGetParameters();
            }

            return null;
        }

        /// <summary>
        /// Null stays null for an action without parameters.
        /// </summary>
        public PluginActionParameter[] GetActionParameters(String actionName, DeviceType deviceType)
            => this.GetActionParameterValues(actionName)?.Where(p => p.IsDeviceSupported(deviceType)).ToArray();

        // Running actions

        public void EnqueueCommand(ActionString actionString, ActionEditorActionParameters actionParameters) => this._commandQueue.Enqueue(actionString, actionParameters);

        public void EnqueueAdjustment(ActionString actionString, ActionEditorActionParameters actionParameters, Int32 diff) => this._adjustmentQueue.EnqueueOrUpdate(actionString, actionParameters, diff);

        /// <summary>
        /// Runs a command at once: an action class's own code, a reset command of an adjustment,
        /// or the plugin's RunCommand. False when the plugin has no such command or it failed.
        /// </summary>
        public Boolean ExecuteCommand(String actionName, String actionParameter, ActionEditorActionParameters actionParameters)
        {
            try
            {
                // A reset command (listed with its adjustment) runs the adjustment's reset below.
                if (!PluginAction.IsResetAction(actionName) && this.TryGetAction(actionName, out var action))
                {
                    // An action class handles the command with its own code. Any other action
                    // falls to the virtual RunCommand, which counts as success unless it throws.
                    switch (action)
                    {
                        case PluginDynamicAction dynamicAction:
                            return dynamicAction.InvokeRunCommand(actionParameter);
                        case ActionEditorAction actionEditorAction:
                            return actionEditorAction.InvokeRunCommand(actionParameters);
                    }

                    this.RunCommand(actionName, actionParameter);
                    return true;
                }

                // The reset command of an adjustment is named after it.
                if (PluginAction.IsResetAction(actionName) && this.TryGetAction(PluginAction.RemoveResetPrefix(actionName), out var adjustment))
                {
                    // Only a dynamic adjustment runs its own reset. For any other adjustment,
                    // RunCommand gets the full reset name, not the adjustment's name.
                    if (adjustment is PluginDynamicAdjustment dynamicAdjustment)
                    {
                        return dynamicAdjustment.InvokeRunCommand(actionParameter);
                    }

                    this.RunCommand(actionName, actionParameter);
                    return true;
                }

                // Reached for an unknown name, or for a reset name whose adjustment is missing.
                this.Log.Warning($"Command \"{actionName}\" not found");
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as false, so a failing command does not end
                // the queue loop in ProcessCommandQueue.
                this.Log.Error(ex, $"Command \"{actionName}\" failed");
                return false;
            }
        }

        /// <summary>
        /// Turns an adjustment at once by diff steps.
        /// </summary>
        public Boolean ExecuteAdjustment(String actionName, String actionParameter, ActionEditorActionParameters actionParameters, Int32 diff)
        {
            try
            {
                if (!this.TryGetAction(actionName, out var action))
                {
                    this.Log.Warning($"Adjustment \"{actionName}\" not found");
                    return false;
                }

                // Same dispatch as for commands: action classes use their own code, and anything
                // else goes to the virtual ApplyAdjustment.
                switch (action)
                {
                    case PluginDynamicAdjustment dynamicAdjustment:
                        return dynamicAdjustment.InvokeApplyAdjustment(actionParameter, diff);
                    case ActionEditorAdjustment actionEditorAdjustment:
                        return actionEditorAdjustment.InvokeApplyAdjustment(actionParameters, diff);
                }

                this.ApplyAdjustment(actionName, actionParameter, diff);
                return true;
            }
            catch (Exception ex)
            {
                this.Log.Error(ex, $"Adjustment \"{actionName}\" failed");
                return false;
            }
        }

        /// <summary>
        /// Runs a command declared by the plugin (configuration or AddAction).
        /// </summary>
        public virtual void RunCommand(String commandName, String parameter)
        {
        }

        /// <summary>
        /// Turns an adjustment declared by the plugin; diff is the number of steps (negative down).
        /// </summary>
        public virtual void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
        {
        }

        /// <summary>
        /// A plugin's dynamic actions of one kind (commands or adjustments).
        /// </summary>
        public class PluginDynamicActions<T> : PluginActionCollection<T> where T : PluginDynamicAction
        {
        }

        private void ProcessCommandQueue()
        {
            ActionString actionString = null;
            ActionEditorActionParameters actionParameters = null;
            // Drains until the queue reports empty. The ref variables are overwritten by each
            // dequeue, and each command's result is ignored.
            while (this._commandQueue.TryDequeue(ref actionString, ref actionParameters))
            {
                this.ExecuteCommand(actionString.ActionName, actionString.ActionParameter, actionParameters);
            }
        }

        private void ProcessAdjustmentQueue()
        {
            ActionString actionString = null;
            ActionEditorActionParameters actionParameters = null;
            var diff = 0;
            // diff carries each dequeued entry's signed step count into ExecuteAdjustment.
            while (this._adjustmentQueue.TryDequeue(ref actionString, ref actionParameters, ref diff))
            {
                this.ExecuteAdjustment(actionString.ActionName, actionString.ActionParameter, actionParameters, diff);
            }
        }

        // Device events that an action handles itself

        public Boolean TryProcessButtonEvent(String actionName, String actionParameter, DeviceButtonEvent2 buttonEvent)
            => this.TryGetAction(actionName, out var action) && action is PluginDynamicAction dynamicAction && this.CallSafe(() => dynamicAction.InvokeProcessButtonEvent(actionParameter, buttonEvent));

        /// <summary>
        /// The action-editor overloads look the action up through TryGetActionEditorAction and pass
        /// the editor parameters. They give false when the action is missing, the handler returns
        /// false or the handler throws.
        /// </summary>
        public Boolean TryProcessButtonEvent(String actionName, ActionEditorActionParameters actionParameters, DeviceButtonEvent2 buttonEvent)
            => this.TryGetActionEditorAction(actionName, out var action) && this.CallSafe(() => action.InvokeProcessButtonEvent(actionParameters, buttonEvent));

        /// <summary>
        /// The string-parameter overloads serve only dynamic actions; any other action type gives
        /// false without calling anything.
        /// </summary>
        public Boolean TryProcessEncoderEvent(String actionName, String actionParameter, DeviceEncoderEvent encoderEvent)
            => this.TryGetAction(actionName, out var action) && action is PluginDynamicAction dynamicAction && this.CallSafe(() => dynamicAction.InvokeProcessEncoderEvent(actionParameter, encoderEvent));

        public Boolean TryProcessEncoderEvent(String actionName, ActionEditorActionParameters actionParameters, DeviceEncoderEvent encoderEvent)
            => this.TryGetActionEditorAction(actionName, out var action) && this.CallSafe(() => action.InvokeProcessEncoderEvent(actionParameters, encoderEvent));

        public Boolean TryProcessTouchEvent(String actionName, String actionParameter, DeviceTouchEvent touchEvent)
            => this.TryGetAction(actionName, out var action) && action is PluginDynamicAction dynamicAction && this.CallSafe(() => dynamicAction.InvokeProcessTouchEvent(actionParameter, touchEvent));

        public Boolean TryProcessTouchEvent(String actionName, ActionEditorActionParameters actionParameters, DeviceTouchEvent touchEvent)
            => this.TryGetActionEditorAction(actionName, out var action) && this.CallSafe(() => action.InvokeProcessTouchEvent(actionParameters, touchEvent));

        // Names, images and values shown for actions

        public String GetActionDisplayName(ActionString actionString, PluginImageSize imageSize)
        {
            // The display name is chosen in this order: a non-empty name from the override or
            // action class, then the matching parameter's display name, then the action's display
            // name, and finally the raw action name. Example: for parameter mic with no own name,
            // the DisplayName of the parameter named mic (in any case) is used.
            if (this.TryGetActionDisplayName(actionString.ActionName, actionString.ActionParameter, imageSize, out var displayName) && !String.IsNullOrEmpty(displayName))
            {
                return displayName;
            }

            if (actionString.HasParameter && this.GetActionParameterValues(actionString.ActionName)?.FirstOrDefault(p => String.Equals(p.Name, actionString.ActionParameter, StringComparison.OrdinalIgnoreCase)) is { } parameter)
            {
                return parameter.DisplayName;
            }

            return this.TryGetAction(actionString.ActionName, out var action) ? action.DisplayName : actionString.ActionName;
        }

        public Boolean TryGetActionDisplayNameProxy(ActionString actionString, PluginImageSize imageSize, out String displayName)
        {
            displayName = null;
            var name = actionString.ActionName;
            var parameter = actionString.ActionParameter;
            // An empty name counts as failure. So does an exception in an override, which CallSafe
            // logs.
            return this.CallSafe(() => this.TryGetActionDisplayName(name, parameter, imageSize, out var result) ? result : null, out displayName) && !String.IsNullOrEmpty(displayName);
        }

        public Boolean TryGetActionImageProxy(ActionString actionString, PluginImageSize imageSize, out BitmapImage image)
        {
            var name = actionString.ActionName;
            var parameter = actionString.ActionParameter;
            // A null image gives false, just as an exception does.
            return this.CallSafe(() => this.TryGetActionImage(name, parameter, imageSize, out var result) ? result : null, out image) && image != null;
        }

        public Boolean TryGetActionLibraryImageProxy(ActionString actionString, out String libraryImageName, out String libraryImageFolderPath)
        {
            libraryImageName = null;
            libraryImageFolderPath = null;
            // Only dynamic actions supply library images; the LibraryImage is split into its name
            // and folder path for the caller.
            if (!this.TryGetAction(actionString.ActionName, out var action) || !(action is PluginDynamicAction dynamicAction)
                || !this.CallSafe(() => dynamicAction.InvokeGetLibraryImage(actionString.ActionParameter), out var libraryImage) || libraryImage == null)
            {
                return false;
            }

            libraryImageName = libraryImage.Name;
            libraryImageFolderPath = libraryImage.FolderPath;
            return true;
        }

        public Boolean TryGetAdjustmentValueProxy(String actionName, String actionParameter, ref PluginAdjustmentValue adjustmentValue)
        {
            // adjustmentValue is ref, not out, so on failure the caller's value is left as it was.
            if (!this.CallSafe(() => this.TryGetAdjustmentValue(actionName, actionParameter, out var result) ? result : null, out var value) || value == null)
            {
                return false;
            }

            adjustmentValue = value;
            return true;
        }

        public Boolean TryGetProfileActionData(String actionName, out PluginProfileActionData actionData)
        {
            actionData = null;
            // False for an action that is not dynamic, for a null result and for an exception.
            return this.TryGetAction(actionName, out var action) && action is PluginDynamicAction dynamicAction
                && this.CallSafe(() => dynamicAction.InvokeGetProfileActionData(), out actionData) && actionData != null;
        }

        /// <summary>
        /// The name an action shows; the action classes give theirs, a plugin may override for
        /// its declared actions.
        /// </summary>
        protected virtual Boolean TryGetActionDisplayName(String actionName, String actionParameter, PluginImageSize imageSize, out String displayName)
        {
            // By default only action classes answer; for any other action displayName stays null
            // and the result is false.
            displayName = this.TryGetAction(actionName, out var action) && action is PluginDynamicAction dynamicAction ? dynamicAction.InvokeGetDisplayName(actionParameter, imageSize) : null;
            return displayName != null;
        }

        protected virtual Boolean TryGetActionImage(String actionName, String actionParameter, PluginImageSize imageSize, out BitmapImage image)
        {
            image = this.TryGetAction(actionName, out var action) && action is PluginDynamicAction dynamicAction ? dynamicAction.InvokeGetImage(actionParameter, imageSize) : null;
            return image != null;
        }

        protected virtual Boolean TryGetAdjustmentValue(String actionName, String actionParameter, out PluginAdjustmentValue adjustmentValue)
        {
            adjustmentValue = null;
            if (this.TryGetAction(actionName, out var action) && action is PluginDynamicAdjustment adjustment)
            {
                var value = adjustment.InvokeGetAdjustmentValue(actionParameter);
                // A null raw value means no value; any other value is wrapped in a
                // PluginAdjustmentValue.
                adjustmentValue = value == null ? null : new PluginAdjustmentValue(value);
            }

            return adjustmentValue != null;
        }

        /// <summary>
        /// For calls that return Boolean: true only when the call neither throws nor returns false.
        /// </summary>
        private Boolean CallSafe(Func<Boolean> call) => this.CallSafe(call, out var result) && result;

        private Boolean CallSafe<T>(Func<T> call, out T result)
        {
            try
            {
                // Any exception is logged under the plugin's name and turns into false with result
                // at default.
                result = call();
                return true;
            }
            catch (Exception ex)
            {
                this.Log.Error(ex, $"Plugin {this.Name} call failed");
                result = default;
                return false;
            }
        }
    }
}
