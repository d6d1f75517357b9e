namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The state of one control in the editor window, as the window sends it.
    /// </summary>
    public class ActionEditorControlState
    {
        public String Name { get; set; }

        public String Value { get; set; }

        public Boolean IsEnabled { get; set; } = true;

        public Boolean IsVisible { get; set; } = true;
    }

    /// <summary>
    /// A change the plugin asks the editor window to make to a control.
    /// </summary>
    public class ActionEditorMessage
    {
        public ActionEditorMessage(String controlName, String type, String value)
        {
            this.ControlName = controlName;
            this.Type = type;
            this.Value = value;
        }

        /// <summary>
        /// What changes ("value": the control's value).
        /// </summary>
        public String Type { get; }

        public String ControlName { get; }

        public String Value { get; }
    }

    /// <summary>
    /// The editor's controls while it is open: the plugin reads their values and changes them,
    /// and the changes go back to the window as messages.
    /// </summary>
    public class ActionEditorState
    {
        private readonly DictionaryNoCase<ActionEditorControlState> _controls = new DictionaryNoCase<ActionEditorControlState>();

        public ActionEditorState(IEnumerable<ActionEditorControlState> controlStates)
        {
            foreach (var controlState in controlStates ?? Enumerable.Empty<ActionEditorControlState>())
            {
                if (!String.IsNullOrEmpty(controlState?.Name))
                {
                    this._controls[controlState.Name] = controlState;
                }
            }
        }

        // Read by the service by name.
        private List<ActionEditorMessage> Messages { get; } = new List<ActionEditorMessage>();

        public String GetControlValue(String controlName) => this._controls.TryGetValue(controlName, out var state) ? state.Value : null;

        public ActionEditorActionParameters GetActionParameters()
        {
            var parameters = new ActionEditorActionParameters();
            foreach (var control in this._controls.Values)
            {
                parameters.Parameters[control.Name] = control.Value;
            }

            return parameters;
        }

        public void SetValue(String controlName, String value) => this.Change(controlName, "value", value, s => s.Value = value);

        private void Change(String controlName, String type, String value, Action<ActionEditorControlState> apply)
        {
            if (!this._controls.TryGetValue(controlName, out var state))
            {
                state = new ActionEditorControlState { Name = controlName };
                this._controls[controlName] = state;
            }

            apply(state);
            this.Messages.Add(new ActionEditorMessage(controlName, type, value));
        }
    }

    public class ActionEditorListboxItem
    {
        public ActionEditorListboxItem(String name, String displayName, String description)
        {
            this.Name = name;
            this.DisplayName = String.IsNullOrEmpty(displayName) ? name : displayName;
            this.Description = description;
        }

        public String Name { get; }

        public String DisplayName { get; }

        public String Description { get; }
    }

    /// <summary>
    /// The editor asks for the items of a list box; the plugin adds them.
    /// </summary>
    public class ActionEditorListboxItemsRequestedEventArgs : EventArgs
    {
        private readonly List<ActionEditorListboxItem> _items = new List<ActionEditorListboxItem>();

        public ActionEditorListboxItemsRequestedEventArgs(ActionEditorState actionEditorState, String controlName)
        {
            this.ActionEditorState = actionEditorState;
            this.ControlName = controlName;
        }

        public ActionEditorState ActionEditorState { get; }

        public String ControlName { get; }

        public IReadOnlyList<ActionEditorListboxItem> Items => this._items;

        /// <summary>
        /// The item to select; null keeps the current one.
        /// </summary>
        public String SelectedItemName { get; set; }

        public String ErrorMessage { get; set; }

        public void AddItem(String name, String displayName, String description) => this._items.Add(new ActionEditorListboxItem(name, displayName, description));
    }

    public class ActionEditorStateEventArgs : EventArgs
    {
        public ActionEditorStateEventArgs(ActionEditorState actionEditorState, String controlName)
        {
            this.ActionEditorState = actionEditorState;
            this.ControlName = controlName;
        }

        public ActionEditorState ActionEditorState { get; }

        /// <summary>
        /// The control whose value changed; null for events of the whole editor.
        /// </summary>
        public String ControlName { get; }
    }

    public class ActionEditorFinishedEventArgs : EventArgs
    {
        public ActionEditorFinishedEventArgs(Boolean propertiesChanged) => this.PropertiesChanged = propertiesChanged;

        public Boolean PropertiesChanged { get; }
    }
}
