/*
 * Builds an editor with a file picker, a subroutine name and an arguments textbox, all keyed by
 * the constants below. RunCommand reads the three values, splits the arguments on commas, and runs
 * the script file only when it exists on disk. The command image is a fixed embedded resource.
 */
namespace Zalbevan.DefaultMacPlugin
{
    using System;
    using System.IO;

    using static Zalbevan.StringExtensions;

    public class ExecuteAppleScript : ActionEditorCommand
    {
        /// <summary>
        /// These keys link each editor control to the value RunCommand reads, so a renamed key must
        /// be changed in both places.
        /// </summary>
        private const String FileName = "applescript-filepath";
        private const String Subroutine = "applescript-subroutine";
        private const String Arguments = "applescript-arguments";

        public ExecuteAppleScript()
            : base(DeviceType.All)
        {
            this.DisplayName =  "Execute AppleScript From File";
            this.Description = "Executes the specified AppleScript script file";

            this.ActionEditor.AddControl(
                new ActionEditorFileSelector(name: ExecuteAppleScript.FileName, labelText: "AppleScript File")
                    .SetPlaceholder("AppleScript filepath")
                    .SetRequired()
                    .AddFilter("AppleScript files", "*.scpt")
                    .AddFilter("All files", "*")
                    .SetInitialDirectory(@"~/Documents"));

            this.ActionEditor.AddControl(
                new ActionEditorTextbox(name: ExecuteAppleScript.Subroutine, labelText: "Subroutine Name")
                    .SetPlaceholder("Optional subroutine name"));

            this.ActionEditor.AddControl(
                new ActionEditorTextbox(name: ExecuteAppleScript.Arguments, labelText: "Arguments", "Comma-separated list of arguments")
                    .SetPlaceholder("Optional arguments"));
        }

        protected override Boolean RunCommand(ActionEditorActionParameters actionParameters)
        {
            var fileName = actionParameters.GetString(ExecuteAppleScript.FileName);
            var subroutine = actionParameters.GetString(ExecuteAppleScript.Subroutine);
            // A null arguments value is passed on as null. Otherwise it is split on commas, so
            // "a,b" gives two arguments.
            var arguments = actionParameters.GetString(ExecuteAppleScript.Arguments) is { } argumentsCsv
                ? argumentsCsv.SplitCsv(',')
                : null;

            // A missing file logs a warning and returns false. An existing file returns true
            // whatever TryRunFromFile reports, and its output is traced.
            if (File.Exists(fileName))
            {
                AppleScript.TryRunFromFile(fileName, subroutine, arguments, out var output);
                Tracer.Trace($"Output: {output}");
                return true;
            }

            Tracer.Warning($"AppleScript file not found: {fileName}");
            return false;
        }

        /// <summary>
        /// Returns the same embedded image for every parameter set and requested size.
        /// </summary>
        protected override BitmapImage GetCommandImage(ActionEditorActionParameters actionParameters, Int32 imageWidth, Int32 imageHeight)
            => EmbeddedResources.ReadImage("Zalbevan.DefaultMacPlugin.Resources.execute-applescript.png");
    }
}
