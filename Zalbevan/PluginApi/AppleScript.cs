namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// Runs AppleScript with macOS's osascript program. The program's path is a setting
    /// (environment variable ZALBEVAN_OSASCRIPT, /usr/bin/osascript by default).
    /// </summary>
    public static class AppleScript
    {
        public const String ProgramPathVariable = "ZALBEVAN_OSASCRIPT";

        private const Int32 TimeoutMilliseconds = 30 * 1000;

        public static String ProgramPath => Environment.GetEnvironmentVariable(AppleScript.ProgramPathVariable) is { Length: > 0 } path ? path : "/usr/bin/osascript";

        /// <summary>
        /// Runs script text; false when it fails (it is traced).
        /// </summary>
        public static Boolean TryRun(String script) => AppleScript.TryRun(script, out _);

        public static Boolean TryRun(String script, out String output)
        {
            output = null;
            if (String.IsNullOrWhiteSpace(script))
            {
                return false;
            }

            return AppleScript.TryRunProgram(new[] { "-e", script }, out output);
        }

        /// <summary>
        /// Runs a script file, or one of its subroutines with the arguments (as text).
        /// </summary>
        public static Boolean TryRunFromFile(String filePath, String subroutine, String[] arguments, out String output)
        {
            output = null;
            if (String.IsNullOrEmpty(filePath))
            {
                return false;
            }

            arguments ??= Array.Empty<String>();
            if (String.IsNullOrEmpty(subroutine))
            {
                return AppleScript.TryRunProgram(new[] { filePath }.Concat(arguments).ToArray(), out output);
            }

            var argumentList = String.Join(", ", arguments.Select(AppleScript.Quote));
            var script = $"set theScript to load script (POSIX file {AppleScript.Quote(filePath)})\ntell theScript to {subroutine}({argumentList})";
            return AppleScript.TryRunProgram(new[] { "-e", script }, out output);
        }

        private static String Quote(String text) => "\"" + (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private static Boolean TryRunProgram(String[] arguments, out String output)
        {
            output = null;
            try
            {
                var startInfo = new ProcessStartInfo(AppleScript.ProgramPath)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                };
                foreach (var argument in arguments)
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using var process = Process.Start(startInfo);
                var standardOutput = process.StandardOutput.ReadToEndAsync();
                var standardError = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(AppleScript.TimeoutMilliseconds))
                {
                    process.Kill(true);
                    Tracer.Warning("AppleScript did not finish in time");
                    return false;
                }

                output = standardOutput.Result.TrimEnd('\n');
                if (process.ExitCode != 0)
                {
                    Tracer.Warning($"AppleScript failed ({process.ExitCode}): {standardError.Result.Trim()}");
                    return false;
                }

                return true;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                Tracer.Warning(ex, $"AppleScript cannot be run with {AppleScript.ProgramPath}");
                return false;
            }
        }
    }
}
