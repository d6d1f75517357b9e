// A plugin made for the tests (it stands for a third-party plugin whose action editor records a keyboard shortcut;
// no plugin of the tree has a keyboard-key control): one command whose action editor has the keyboard-key control
// "shortcut" and a text box "name", which the plugin fills in when the shortcut changes; it lists one item in any list
// box of that editor. The service runs the recording of that control and passes the editor's events on (its
// action-editor session). It also fills a dynamic button page of its own and has a dynamic folder (no plugin of the
// tree has either): the service gives the page to the configuration window and opens the folder on a device; the
// folder notes its opening, closing and its buttons in the plugin's log, as it does the URL callbacks
// (zalbevan://plugin/ShortcutEditor/url/...) it receives; its button Two turns button One green.
namespace ShortcutEditorPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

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
            this.ServiceEvents.UrlCallbackReceived += (sender, e) => this.Log.Info($"URL callback {e.Payload}");
        }
    }

    public class SendShortcut : ActionEditorCommand
    {
        public const String ShortcutControlName = "shortcut";

        public const String NameControlName = "name";

        public SendShortcut()
        {
            this.DisplayName = "Send Shortcut";
            this.ActionEditor.AddControl(new ActionEditorKeyboardKey(ShortcutControlName, "Shortcut"));
            this.ActionEditor.AddControl(new ActionEditorTextbox(NameControlName, "Name"));
            this.ActionEditor.ControlValueChanged += (sender, e) =>
            {
                if (e.ControlName == ShortcutControlName)
                {
                    e.ActionEditorState.SetValue(NameControlName, "Send " + e.ActionEditorState.GetControlValue(ShortcutControlName));
                }
            };
            this.ActionEditor.ListboxItemsRequested += (sender, e) => e.AddItem("us", "U.S.", null);
        }
    }

    public class ShortcutFolder : PluginDynamicFolder
    {
        private Boolean _twoRun;

        public ShortcutFolder() => this.DisplayName = "Shortcut folder";

        // Its navigation (the key that leaves it) on the keys, ahead of its buttons.
        public override PluginDynamicFolderNavigation GetNavigationArea(DeviceType deviceType) => PluginDynamicFolderNavigation.ButtonsArea;

        public override IEnumerable<String> GetButtonPressActionNames() => new[] { "One", "Two" }.Select(button => ActionString.ToString(this.Plugin.Name, this.CommandName, button));

        public override Boolean Activate()
        {
            this.Plugin.Log.Info("Folder opened");
            return true;
        }

        public override Boolean Deactivate()
        {
            this.Plugin.Log.Info("Folder closed");
            return true;
        }

        public override void RunCommand(String actionParameter)
        {
            this.Plugin.Log.Info($"Folder button {actionParameter}");
            if (actionParameter == "Two")
            {
                this._twoRun = true;
                this.CommandImageChanged("One");
            }
        }

        // Once button Two has run, button One is green.
        public override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            if (actionParameter != "One" || !this._twoRun)
            {
                return null;
            }

            using var builder = new BitmapBuilder(imageSize);
            builder.Clear(new BitmapColor(0, 255, 0));
            return builder.ToImage();
        }
    }
}
