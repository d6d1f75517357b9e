namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A control of an action editor: the user gives one value of the action with it; Name is
    /// the key the value is kept under.
    /// </summary>
    public abstract class ActionEditorControlBase
    {
        protected ActionEditorControlBase(String name, String labelText, String description)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.LabelText = labelText;
            this.Description = description;
        }

        public Int32 Id { get; set; }

        public String Name { get; }

        public String LabelText { get; }

        public String Description { get; }

        public String Placeholder { get; protected set; }

        public Boolean IsRequired { get; protected set; }

        /// <summary>
        /// The kind of control, as the editor window shows it.
        /// </summary>
        public String Type => this.GetType().Name.Replace("ActionEditor", "");
    }

    public abstract class ActionEditorControl<T> : ActionEditorControlBase where T : ActionEditorControl<T>
    {
        protected ActionEditorControl(String name, String labelText, String description)
            : base(name, labelText, description)
        {
        }

        public T SetPlaceholder(String placeholder)
        {
            this.Placeholder = placeholder;
            return (T)this;
        }

        public T SetRequired(Boolean isRequired = true)
        {
            this.IsRequired = isRequired;
            return (T)this;
        }
    }

    public class ActionEditorTextbox : ActionEditorControl<ActionEditorTextbox>
    {
        public ActionEditorTextbox(String name, String labelText, String description = null)
            : base(name, labelText, description)
        {
        }
    }

    /// <summary>
    /// Picks a file; the filters name the file kinds offered ("name", "ext1;ext2").
    /// </summary>
    public class ActionEditorFileSelector : ActionEditorControl<ActionEditorFileSelector>
    {
        private readonly List<KeyValuePair<String, String>> _filters = new List<KeyValuePair<String, String>>();

        public ActionEditorFileSelector(String name, String labelText, String description = null)
            : base(name, labelText, description)
        {
        }

        public IReadOnlyList<KeyValuePair<String, String>> Filters => this._filters;

        public String InitialDirectory { get; private set; }

        public ActionEditorFileSelector AddFilter(String displayName, String extensions)
        {
            this._filters.Add(new KeyValuePair<String, String>(displayName, extensions));
            return this;
        }

        public ActionEditorFileSelector SetInitialDirectory(String directoryPath)
        {
            this.InitialDirectory = directoryPath;
            return this;
        }
    }

    /// <summary>
    /// What a keyboard-key control records: a key with modifiers, or a typed character.
    /// </summary>
    public enum ActionEditorKeyboardKeyBehavior
    {
        Key = 0,
        KeyboardChar = 1,
    }

    /// <summary>
    /// The same behaviours under the other spelling some callers use.
    /// </summary>
    public static class ActionEditorKeyboardKeyBehaviour
    {
        public const ActionEditorKeyboardKeyBehavior Key = ActionEditorKeyboardKeyBehavior.Key;

        public const ActionEditorKeyboardKeyBehavior KeyboardChar = ActionEditorKeyboardKeyBehavior.KeyboardChar;
    }

    /// <summary>
    /// Records a key (with modifiers) or a character; the service runs the recording.
    /// </summary>
    public class ActionEditorKeyboardKey : ActionEditorControl<ActionEditorKeyboardKey>
    {
        public ActionEditorKeyboardKey(String name, String labelText, ActionEditorKeyboardKeyBehavior behavior = ActionEditorKeyboardKeyBehavior.Key, String description = null)
            : base(name, labelText, description)
        {
            this.Behavior = behavior;
        }

        public ActionEditorKeyboardKeyBehavior Behavior { get; }
    }
}
