/*
 * Defines an action editor command that runs an AppleScript file, optionally calling a named
 * subroutine with comma-separated arguments. The constructor builds the three editor controls, and
 * RunCommand reads their values back through the same name constants. It then checks that the file
 * exists, runs the script and traces the returned text.
 */
namespace Zalbevan.DefaultMacPlugin
{
    using System;

    public class ExecuteAppleScript : ActionEditorCommand
    {
        private const String ScriptFilePathName = "applescript-filepath";
        private const String SubroutineName = "applescript-subroutine";
        private const String ArgumentsName = "applescript-arguments";

        public ExecuteAppleScript()
            : base(DeviceType.All)
        {
            this.DisplayName = ("Execute AppleScript File");
            this.Description = ("Execute a macOS AppleScript file");

            // The file selector is required and filters on .scpt and .applescript files, with an
            // all-files fallback.
            this.ActionEditor.AddControl(
               new ActionEditorFileSelector(ScriptFilePathName, "Script File Path:", null)
                  .SetPlaceholder("Select a file")
                  .SetRequired()
                  .AddFilter("AppleScript Files","scpt;applescript")
                  .AddFilter("All Files", "*.*")
                  .SetInitialDirectory("%HomeMedia%"));

            this.ActionEditor.AddControl(
                new ActionEditorTextbox(SubroutineName, "Sub-routine Name:")
                    .SetPlaceholder("Enter subroutine name")
            );

            this.ActionEditor.AddControl(
                new ActionEditorTextbox(ArgumentsName, "Arguments: (comma separated)")
                    .SetPlaceholder("Enter comma separated arguments")
            );
        }

        protected override Boolean RunCommand(ActionEditorActionParameters actionParameters)
        {
            var scriptFilePath = actionParameters.GetString(ScriptFilePathName);

            // If the path does not point to an existing file, a warning is logged and the command
            // reports failure before any script runs.
            if (!System.IO.File.Exists(scriptFilePath))
            {
                Tracer.Warning($"Script file doesn't exist: {scriptFilePath}");
                return false;
            }

            var subroutine = actionParameters.GetString(SubroutineName);
            // The arguments text is split on commas into the list that is passed to the script.
            var arguments = actionParameters.GetString(ArgumentsName).SplitCsv(',');

            // The success flag from TryRunFromFile is not used: once the file exists, the command
            // returns true and only outText is traced.
            AppleScript.TryRunFromFile(scriptFilePath, subroutine, arguments, out String outText);

            Tracer.Trace($"AppleScript returned ({outText})");

            return true;
        }

        /// <summary>
        /// Every button image is the same embedded 16x16 icon, whatever the parameters or requested
        /// size.
        /// </summary>
        protected override BitmapImage GetCommandImage(ActionEditorActionParameters actionParameters, Int32 imageWidth, Int32 imageHeight)
            => EmbeddedResources.ReadImage("Zalbevan.DefaultMacPlugin.Resources.icon16x16.png");
    }
}
