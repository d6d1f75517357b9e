/*
 * Registers an action editor command with one text box for AppleScript source and runs that text
 * inline through AppleScript.TryRun. The constant ScriptParam ties the text box created in the
 * constructor to the parameter that RunCommand reads back.
 */
namespace Zalbevan.DefaultMacPlugin
{
    using System;

    //This class creates an actions editor to enter applescript
    public class AppleScriptInlineDynamicAction : ActionEditorCommand
    {
        const String ScriptParam = "script";

        public AppleScriptInlineDynamicAction() : base(DeviceType.None)
        {
            this.DisplayName = ("Execute AppleScript");
            this.GroupName = ("AppleScript");

            this.ActionEditor.AddControlEx(
                new ActionEditorTextbox(ScriptParam, "AppleScript")
            );

            this.Description = "Execute inline AppleScript";
        }

        protected override Boolean RunCommand(ActionEditorActionParameters actionParameters)
        {
            var scriptToExecute = "";

            // If the script parameter is absent, the command reports failure without running
            // anything; otherwise the result comes from AppleScript.TryRun.
            if (!actionParameters.TryGetString(ScriptParam, out scriptToExecute))
            {
                return false;
            }

            return AppleScript.TryRun(scriptToExecute);
        }

    }
}
