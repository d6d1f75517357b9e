namespace EvteFen
{
    using System;
    using System.Diagnostics;

    using Zalbevan;

    /// <summary>
    /// Runs an AppleScript through the system's osascript tool; what the script prints to its error
    /// output comes back as the error.
    /// </summary>
    public static class AppleScript
    {
        public const String ToolPath = "/usr/bin/osascript";

        public static Boolean TryRun(String script, out String error)
        {
            error = null;
            try
            {
                var startInfo = new ProcessStartInfo(ToolPath)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                };
                startInfo.ArgumentList.Add("-e");
                startInfo.ArgumentList.Add(script);

                using var process = Process.Start(startInfo);
                var output = process.StandardOutput.ReadToEndAsync();
                error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0 && String.IsNullOrEmpty(error))
                {
                    error = $"osascript exited with {process.ExitCode}";
                }

                // The script's own output (here: the shell command's folded output) counts as an error text.
                var text = output.Result;
                if (String.IsNullOrEmpty(error) && !String.IsNullOrWhiteSpace(text))
                {
                    error = text.Trim();
                }

                return String.IsNullOrEmpty(error);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "AppleScript: cannot run osascript");
                error = ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// What a download is for (the package name), handed back with the download's events.
    /// </summary>
    public class PackageRef<T>
    {
        public PackageRef(T value)
        {
            this.Value = value;
        }

        public T Value { get; }

        public override String ToString() => this.Value?.ToString();
    }
}
