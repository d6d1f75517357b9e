/*
 * Registers a single textbox in the action editor under the AppleScriptText key. RunCommand reads
 * the typed text back by that same key and hands it to AppleScript.TryRun.
 */
namespace Zalbevan.DefaultMacPlugin
{
    using System;

    using static Zalbevan.StringExtensions;

    /// <summary>
    /// Runs AppleScript text typed into the action editor. It is offered only for
    /// DeviceType.Zalbevan.
    /// </summary>
    public class AppleScriptInlineDynamicAction : ActionEditorCommand
    {
        /// <summary>
        /// This key names the textbox control and is also used to look up its value in RunCommand,
        /// so both uses must stay the same.
        /// </summary>
        private const String AppleScriptText = "script";

        public AppleScriptInlineDynamicAction()
            : base(DeviceType.Zalbevan)
        {
            this.DisplayName = "AppleScript";
            this.Description = "Herlper Command to execute inline AppleScripts";
            this.GroupName = "AppleScript";

            this.ActionEditor.AddControlEx(
                new ActionEditorTextbox(name: AppleScriptInlineDynamicAction.AppleScriptText, labelText: "AppleScript"));
        }

        /// <summary>
        /// When the key yields a string, the command's result is TryRun's result; when TryGetString
        /// fails, nothing runs and true is returned.
        /// </summary>
        protected override Boolean RunCommand(ActionEditorActionParameters actionParameters)
            => actionParameters.TryGetString(AppleScriptInlineDynamicAction.AppleScriptText, out var script) ? AppleScript.TryRun(script) : true;
    }
}
