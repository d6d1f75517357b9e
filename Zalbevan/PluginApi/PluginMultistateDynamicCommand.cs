/*
 * Defines commands whose current state is kept separately for each assignment. Each command owns
 * one MultistateStates, which holds the ordered list of states and maps an assignment key to a
 * state index. Plugin dynamic commands use the action parameter as the key. Action-editor commands
 * build the key from the parameter values sorted by name, so the same values in a different order
 * share a state. Setting a state notifies the plugin only when the stored index actually changes.
 * Toggling steps to the next state and wraps back to the first.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// One state of a command with states (e.g. On and Off); each state can have its own image.
    /// </summary>
    public class PluginMultistateDynamicCommandState
    {
        public PluginMultistateDynamicCommandState(String name, String displayName, String description)
        {
            this.Name = name;
            // A null or empty display name falls back to the state's name.
            this.DisplayName = String.IsNullOrEmpty(displayName) ? name : displayName;
            this.Description = description;
        }

        public String Name { get; }

        public String DisplayName { get; }

        public String Description { get; }
    }

    /// <summary>
    /// The states of a command and which one is current for each assignment (key).
    /// </summary>
    internal sealed class MultistateStates
    {
        private readonly Object _lock = new Object();

        /// <summary>
        /// Keys compare ignoring case, so the parameters "Mute" and "mute" share one current state;
        /// a null key is stored as the empty string.
        /// </summary>
        private readonly Dictionary<String, Int32> _currentIndexes = new Dictionary<String, Int32>(StringComparer.OrdinalIgnoreCase);

        public List<PluginMultistateDynamicCommandState> States { get; } = new List<PluginMultistateDynamicCommandState>();

        public PluginMultistateDynamicCommandState Add(String name, String displayName, String description)
        {
            var state = new PluginMultistateDynamicCommandState(name, displayName, description);
            this.States.Add(state);
            return state;
        }

        public Int32 GetIndex(String key)
        {
            lock (this._lock)
            {
                // A key that was never set reads as index 0, the first state.
                return this._currentIndexes.TryGetValue(key ?? "", out var index) ? index : 0;
            }
        }

        /// <summary>
        /// The stored index is clamped to the last state, so a stored 3 with two states gives state
        /// 1; with no states the result is null.
        /// </summary>
        public PluginMultistateDynamicCommandState GetState(String key) => this.States.Count == 0 ? null : this.States[Math.Min(this.GetIndex(key), this.States.Count - 1)];

        /// <summary>
        /// Sets the current state; false for an index out of range or no change.
        /// </summary>
        public Boolean SetIndex(String key, Int32 index)
        {
            // Checked before taking the lock; with no states every index is rejected.
            if (index < 0 || index >= this.States.Count)
            {
                return false;
            }

            lock (this._lock)
            {
                // GetIndex takes the same lock again, which a C# lock allows on the same thread. A
                // key that was never set counts as index 0, so setting 0 on it stores the value
                // but returns false.
                var changed = this.GetIndex(key) != index;
                this._currentIndexes[key ?? ""] = index;
                return changed;
            }
        }

        /// <summary>
        /// Steps forward and wraps around: with 3 states and current index 2, (2 + 1) % 3 gives 0.
        /// With no states it returns 0, which SetIndex then rejects.
        /// </summary>
        public Int32 Next(String key) => this.States.Count == 0 ? 0 : (this.GetIndex(key) + 1) % this.States.Count;
    }

    /// <summary>
    /// A command with states; each assignment (parameter) has a current state, and the service
    /// draws the state's image.
    /// </summary>
    public abstract class PluginMultistateDynamicCommand : PluginDynamicCommand
    {
        /// <summary>
        /// Each command instance has its own states and its own current index for each assignment.
        /// </summary>
        private readonly MultistateStates _states = new MultistateStates();

        protected PluginMultistateDynamicCommand()
            : base()
        {
        }

        protected PluginMultistateDynamicCommand(String displayName, String description, String groupName)
            : base(displayName, description, groupName)
        {
        }

        public IReadOnlyList<PluginMultistateDynamicCommandState> States => this._states.States;

        public Boolean HasStates() => this._states.States.Count > 0;

        public PluginMultistateDynamicCommandState AddState(String name, String displayName, String description = null) => this._states.Add(name, displayName, description);

        /// <summary>
        /// A null parameter shares the empty-string key.
        /// </summary>
        public PluginMultistateDynamicCommandState GetCurrentState(String actionParameter) => this._states.GetState(actionParameter);

        /// <summary>
        /// stateName is left untouched when the command has no states.
        /// </summary>
        public Boolean TryGetCurrentStateName(String actionParameter, ref String stateName)
        {
            var state = this.GetCurrentState(actionParameter);
            if (state == null)
            {
                return false;
            }

            stateName = state.Name;
            return true;
        }

        public void SetCurrentState(String actionParameter, Int32 stateIndex)
        {
            // The plugin hears only of real changes; when Plugin is null the new index is still
            // stored.
            if (this._states.SetIndex(actionParameter, stateIndex))
            {
                this.Plugin?.OnActionStateChanged(this.Name, actionParameter, stateIndex, this._states.States[stateIndex].Name);
            }
        }

        /// <summary>
        /// Moves to the next state in order, wrapping from the last state back to the first.
        /// </summary>
        public void ToggleCurrentState(String actionParameter) => this.SetCurrentState(actionParameter, this._states.Next(actionParameter));
    }

    /// <summary>
    /// An action-editor command with states; the current state is kept per assignment (its
    /// values).
    /// </summary>
    public abstract class MultistateActionEditorCommand : ActionEditorCommand
    {
        /// <summary>
        /// The same per-assignment state keeping as the dynamic command, keyed by the joined
        /// parameter values.
        /// </summary>
        private readonly MultistateStates _states = new MultistateStates();

        protected MultistateActionEditorCommand()
            : base()
        {
        }

        public IReadOnlyList<PluginMultistateDynamicCommandState> States => this._states.States;

        public Boolean HasStates() => this._states.States.Count > 0;

        public PluginMultistateDynamicCommandState AddState(String name, String displayName, String description = null) => this._states.Add(name, displayName, description);

        /// <summary>
        /// A null parameters object maps to the empty-string key.
        /// </summary>
        public PluginMultistateDynamicCommandState GetCurrentState(ActionEditorActionParameters actionParameters) => this._states.GetState(MultistateActionEditorCommand.GetKey(actionParameters));

        public Boolean TryGetCurrentStateName(ActionEditorActionParameters actionParameters, ref String stateName)
        {
            var state = this.GetCurrentState(actionParameters);
            if (state == null)
            {
                return false;
            }

            stateName = state.Name;
            return true;
        }

        public void SetCurrentState(ActionEditorActionParameters actionParameters, Int32 stateIndex)
        {
            var key = MultistateActionEditorCommand.GetKey(actionParameters);
            if (this._states.SetIndex(key, stateIndex))
            {
                // The notification carries the joined key string in place of the parameters
                // object.
                this.Plugin?.OnActionStateChanged(this.Name, key, stateIndex, this._states.States[stateIndex].Name);
            }
        }

        /// <summary>
        /// The key is built twice, once here and once in SetCurrentState; both give the same string
        /// for the same parameters.
        /// </summary>
        public void ToggleCurrentState(ActionEditorActionParameters actionParameters) => this.SetCurrentState(actionParameters, this._states.Next(MultistateActionEditorCommand.GetKey(actionParameters)));

        /// <summary>
        /// An assignment is known by its values, in name order.
        /// </summary>
        private static String GetKey(ActionEditorActionParameters actionParameters)
            => actionParameters == null ? "" : String.Join("\n", actionParameters.Parameters.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => $"{p.Key}={p.Value}"));
    }
}
