// A plugin made for the tests (it stands for a third-party plugin whose action editor records a keyboard shortcut;
// no plugin of the tree has a keyboard-key control): one command whose action editor has the keyboard-key control
// "shortcut". The service runs the recording of that control (its action-editor session). It also fills a dynamic
// button page of its own (no plugin of the tree has one), which the service gives the configuration window.
namespace ShortcutEditorPlugin
{
    using System;

    using Zalbevan;

    public class ShortcutEditorPlugin : Plugin
    {
        public override Boolean HasNoApplication => true;

        public override Boolean UsesApplicationApiOnly => true;

        public override void Load()
        {
            var page = new PluginDynamicButtonPage(this.Name, "Shortcuts", "Shortcut keys");
            page.SetActionNames(DeviceControlActionType.PressAction, new[] { ActionString.ToString(this.Name, nameof(SendShortcut)) });
            this.DynamicButtonPages.Add(page);
        }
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
