namespace Zalbevan.GenericPlugin
{
    using System;
    using System.IO;

    /// <summary>
    /// The commands that a profile action is made from when the Block page assigns something that
    /// is no plugin action (BlockMessageHandler.CreateProcessAction): a file or folder, a
    /// character, a text. Their names and parameter names are the ones the handler asks for; the
    /// profile action keeps the parameter, and the command runs with it through the native layer.
    /// "command" is not the macro's "Command" (GenericActions.CommandName): the plugin finds an
    /// action by its name as written first (Plugin.TryGetAction).
    /// </summary>
    public class OpenPathCommand : ActionEditorCommand
    {
        public const String ActionName = "command";

        public const String PathParameterName = "path";

        public OpenPathCommand()
            : base(DeviceType.All)
        {
            this.Name = ActionName;
            this.DisplayName = "Open";
            this.Description = "Opens a file or folder";
            this.SuperGroupName = GenericActions.DesktopSuperGroupName;
            this.ActionEditor.AddControl(new ActionEditorFileSelector(PathParameterName, "File or folder:").SetRequired());
        }

        protected override Boolean RunCommand(ActionEditorActionParameters actionParameters)
        {
            var path = actionParameters.GetString(PathParameterName);
            if (String.IsNullOrEmpty(path) || !(File.Exists(path) || Directory.Exists(path)))
            {
                Tracer.Warning($"{nameof(OpenPathCommand)}: no file or folder '{path}'");
                return false;
            }

            // A full path, so that no name is taken for an option of the opener.
            GenericPlugin.GetNativeMethods(this.Plugin).OpenPath(Path.GetFullPath(path));
            return true;
        }
    }

    /// <summary>
    /// Sends a character as its key (with Shift where the character needs it); its parameter is
    /// the character's code ("65" for A).
    /// </summary>
    public class KeystrokeCommand : ActionEditorCommand
    {
        public const String ActionName = "keystroke";

        public const String KeyParameterName = "key";

        public KeystrokeCommand()
            : base(DeviceType.All)
        {
            this.Name = ActionName;
            this.DisplayName = "Keystroke";
            this.Description = "Sends the key of a character";
            this.SuperGroupName = GenericActions.DesktopSuperGroupName;
            this.ActionEditor.AddControl(new ActionEditorTextbox(KeyParameterName, "Character code:").SetRequired());
        }

        protected override Boolean RunCommand(ActionEditorActionParameters actionParameters)
        {
            if (!Int32.TryParse(actionParameters.GetString(KeyParameterName), out var code) || code <= 0 || code > Char.MaxValue)
            {
                Tracer.Warning($"{nameof(KeystrokeCommand)}: invalid character code '{actionParameters.GetString(KeyParameterName)}'");
                return false;
            }

            GenericPlugin.GetNativeMethods(this.Plugin).SendKeyboardShortcut((Char)code);
            return true;
        }
    }

    /// <summary>
    /// Types its text as it is.
    /// </summary>
    public class SendTextCommand : ActionEditorCommand
    {
        public const String ActionName = "sendtext";

        public const String TextParameterName = "text";

        public SendTextCommand()
            : base(DeviceType.All)
        {
            this.Name = ActionName;
            this.DisplayName = "Send Text";
            this.Description = "Types a text";
            this.SuperGroupName = GenericActions.DesktopSuperGroupName;
            this.ActionEditor.AddControl(new ActionEditorTextbox(TextParameterName, "Text:").SetRequired());
        }

        protected override Boolean RunCommand(ActionEditorActionParameters actionParameters)
        {
            var text = actionParameters.GetString(TextParameterName);
            if (String.IsNullOrEmpty(text))
            {
                Tracer.Warning($"{nameof(SendTextCommand)}: no text");
                return false;
            }

            GenericPlugin.GetNativeMethods(this.Plugin).SendString(text);
            return true;
        }
    }
}
