// A plugin made for the tests (it stands for a third-party plugin whose action editor records a keyboard shortcut;
// no plugin of the tree has a keyboard-key control): one command whose action editor has the keyboard-key control
// "shortcut". The service runs the recording of that control (its action-editor session).
namespace ShortcutEditorPlugin
{
    using System;

    using Zalbevan;

    public class ShortcutEditorPlugin : Plugin
    {
        public override Boolean HasNoApplication => true;

        public override Boolean UsesApplicationApiOnly => true;
    }

    public class SendShortcut : ActionEditorCommand
    {
        public const String ShortcutControlName = "shortcut";

        public SendShortcut()
        {
            this.DisplayName = "Send Shortcut";
            this.ActionEditor.AddControl(new ActionEditorKeyboardKey(ShortcutControlName, "Shortcut"));
        }
    }
}
