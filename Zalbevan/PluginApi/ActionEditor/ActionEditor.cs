namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The editor of an action's values: its controls, and the events the plugin handles while
    /// the user edits (the service raises them through the Invoke methods).
    /// </summary>
    public class ActionEditor
    {
        private readonly List<ActionEditorControlBase> _controls = new List<ActionEditorControlBase>();

        private readonly ActionEditorAction _owner;

        public ActionEditor(ActionEditorAction owner)
        {
            this._owner = owner;
        }

        public event EventHandler<ActionEditorStateEventArgs> Started;

        public event EventHandler<ActionEditorFinishedEventArgs> Finished;

        public event EventHandler<ActionEditorStateEventArgs> ControlValueChanged;

        public event EventHandler<ActionEditorStateEventArgs> ControlsStateRequested;

        public event EventHandler<ActionEditorListboxItemsRequestedEventArgs> ListboxItemsRequested;

        /// <summary>
        /// Adds a control; its Id is its position.
        /// </summary>
        public ActionEditor AddControl(ActionEditorControlBase control)
        {
            control.CheckNullArgument(nameof(control));
            if (this._controls.Any(c => String.Equals(c.Name, control.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException($"Action editor already has a control named '{control.Name}'", nameof(control));
            }

            control.Id = this._controls.Count;
            this._controls.Add(control);
            return this;
        }

        /// <summary>
        /// Adds a control, replacing one of the same name.
        /// </summary>
        public ActionEditor AddControlEx(ActionEditorControlBase control)
        {
            control.CheckNullArgument(nameof(control));
            var index = this._controls.FindIndex(c => String.Equals(c.Name, control.Name, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                control.Id = index;
                this._controls[index] = control;
                return this;
            }

            return this.AddControl(control);
        }

        /// <summary>
        /// Tells the editor window that the controls changed.
        /// </summary>
        public void ControlsInvalidated() => this._owner?.Plugin?.OnActionEditorControlsInvalidated(this._owner.Name);

        /// <summary>
        /// Tells the editor window to ask again for a list box's items.
        /// </summary>
        public void ListboxItemsChanged(String controlName) => this._owner?.Plugin?.OnActionEditorListboxItemsChanged(this._owner.Name, controlName);

        public IEnumerable<ActionEditorControlBase> GetControlsInternal() => this._controls.ToArray();

        // Read by the service by name: the controls a new assignment of the action starts with.
        private IEnumerable<ActionEditorControlBase> GetTemplateActionEditorControls() => this.GetControlsInternal();

        public Boolean InvokeActionEditorStartedEvent(ActionEditorState actionEditorState)
        {
            this.Started?.Invoke(this, new ActionEditorStateEventArgs(actionEditorState, null));
            return true;
        }

        public Boolean InvokeActionEditorFinishedEvent(Boolean propertiesChanged)
        {
            this.Finished?.Invoke(this, new ActionEditorFinishedEventArgs(propertiesChanged));
            return true;
        }

        public Boolean InvokeActionEditorControlValueChangedEvent(ActionEditorState actionEditorState, String controlName)
        {
            this.ControlValueChanged?.Invoke(this, new ActionEditorStateEventArgs(actionEditorState, controlName));
            return true;
        }

        public Boolean InvokeActionEditorControlsStateRequestedEvent(ActionEditorState actionEditorState)
        {
            this.ControlsStateRequested?.Invoke(this, new ActionEditorStateEventArgs(actionEditorState, null));
            return true;
        }

        public ActionEditorListboxItemsRequestedEventArgs InvokeActionEditorListboxItemsRequestedEvent(ActionEditorState actionEditorState, String controlName)
        {
            var args = new ActionEditorListboxItemsRequestedEventArgs(actionEditorState, controlName);
            this.ListboxItemsRequested?.Invoke(this, args);
            return args;
        }
    }
}
