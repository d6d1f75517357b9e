namespace Zalbevan
{
    using System;
    using System.Linq;

    using Foundation;

    /// <summary>
    /// Runs AppleScript: a script's text, or a handler of a script file with text arguments.
    /// </summary>
    public static class AppleScript
    {
        public static Boolean TryRun(String script) => TryRun(script, out _);

        public static Boolean TryRun(String script, out String output)
        {
            output = null;
            if (String.IsNullOrEmpty(script))
            {
                return false;
            }

            try
            {
                using (var appleScript = new NSAppleScript(script))
                {
                    var result = appleScript.ExecuteAndReturnError(out var errorInfo);
                    if (errorInfo != null)
                    {
                        Tracer.Warning($"AppleScript failed: {errorInfo.Description}");
                        return false;
                    }

                    output = result?.StringValue;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "AppleScript failed");
                return false;
            }
        }

        /// <summary>
        /// Runs the script file, or, when a subroutine is named, that handler of it with the
        /// arguments as text.
        /// </summary>
        public static Boolean TryRunFromFile(String filePath, String subroutine, String[] arguments, out String output)
        {
            var file = $"POSIX file \"{Escape(filePath)}\"";
            var script = String.IsNullOrEmpty(subroutine)
                ? $"run script ({file})"
                : $"tell (load script ({file})) to {subroutine}({String.Join(", ", (arguments ?? new String[0]).Select(a => $"\"{Escape(a?.Trim())}\""))})";

            return TryRun(script, out output);
        }

        private static String Escape(String text) => (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
