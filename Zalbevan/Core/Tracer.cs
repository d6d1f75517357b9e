/*
 * Writes timestamped log lines to one file per program, named after the entry assembly and placed
 * directly in the data directory, and decides from switch files in that directory or from
 * command-line switches which lines get written. Every public write call ends in Write, which
 * formats the line, sends it to the debug output and appends it to the file under a process-wide
 * lock. The trace overloads first pass through WriteIfEnabled, whose answer is cached for about a
 * second, while warnings, errors and fatal lines skip that check. EnableLogFilePermanently creates
 * or deletes the switch file, clears that cache and raises LoggingEnabledChanged.
 */
namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading;

    // Also compiled by link into 002 (net48): depends on no other shared type.

    public enum LogCategory
    {
        /// <summary>
        /// Only Debug is declared, and IsEnabledInFile maps it to the EnableLogging switch.
        /// </summary>
        Debug
    }

    /// <summary>The level of a log line written with Tracer.Trace(message, traceType).</summary>
    public enum TraceType
    {
        Trace,
        Warning,
        Error
    }

    /// <summary>
    /// Carries the state read back after the switch file changed, not the value that was asked for.
    /// </summary>
    public class LoggingEnabledChangedEventArgs : EventArgs
    {
        public LoggingEnabledChangedEventArgs(Boolean enabled) => this.Enabled = enabled;

        public Boolean Enabled { get; }
    }

    /// <summary>
    /// The product's log: one log file per program in the data directory, extra logs under its Logs folder.
    /// Trace and Verbose lines are written while logging is enabled (by the enable file or the command line);
    /// warnings, errors and fatal errors always.
    /// </summary>
    public static class Tracer
    {
        public const String ServiceFileName = "ZalbevanService.log";

        public const String PluginFileName = "ZalbevanPluginService.log";

        public const String LogsDirectoryName = "Logs";

        public const String DataDirectoryVariable = "ZALBEVAN_DATA_DIRECTORY";

        /// <summary>
        /// Each of these names is both a file name in the data directory and a command-line switch;
        /// both are compared after leading dashes and slashes are trimmed.
        /// </summary>
        private const String EnableLoggingName = "EnableLogging";

        private const String EnableVerboseLoggingName = "EnableVerboseLogging";

        private const String EnableImageLoggingName = "EnableImageLogging";

        private const String EnableWebSocketLoggingName = "EnableWebSocketLogging";

        /// <summary>
        /// Serializes appends from threads of this process only; another process writing the same
        /// file is not held back by it.
        /// </summary>
        private static readonly Object SyncObject = new Object();

        private static String _logFileName;

        private static Boolean _logFileEnabled;

        /// <summary>
        /// Int64.MinValue means that no check has run yet or that the cache was cleared, and it
        /// forces the next IsLogFileEnabled call to look again.
        /// </summary>
        private static Int64 _logFileEnabledCheckTime = Int64.MinValue;

        public static event EventHandler<LoggingEnabledChangedEventArgs> LoggingEnabledChanged;

        public static void Verbose(String message)
        {
            // Gated only by the verbose switch, not by the main logging switch, and that switch is
            // looked up in the file system and on the command line on every call, without the
            // one-second cache.
            if (IsVerboseEnabled())
            {
                Write("VRB", message, null, null);
            }
        }

        public static void Trace(String message) => WriteIfEnabled("TRC", message, null, null);

        public static void Trace(String message, TraceType traceType)
        {
            // Error and Warning go to the writers that ignore the logging switch; any other value,
            // including one outside the enum, is written as a trace line only while logging is
            // enabled.
            switch (traceType)
            {
                case TraceType.Error:
                    Error(message);
                    break;
                case TraceType.Warning:
                    Warning(message);
                    break;
                default:
                    Trace(message);
                    break;
            }
        }

        public static void Trace(String format, params Object[] args) => WriteIfEnabled("TRC", format, args, null);

        public static void Trace(Exception exception, String message) => WriteIfEnabled("TRC", message, null, exception);

        public static void Warning(String message) => Write("WRN", message, null, null);

        public static void Warning(String format, params Object[] args) => Write("WRN", format, args, null);

        public static void Warning(Exception exception, String message) => Write("WRN", message, null, exception);

        public static void Warning(Exception exception, String format, params Object[] args) => Write("WRN", format, args, exception);

        public static void Error(String message) => Write("ERR", message, null, null);

        public static void Error(String format, params Object[] args) => Write("ERR", format, args, null);

        /// <summary>
        /// With no message, Write puts the exception directly after the level and thread id, with
        /// no space in front of it.
        /// </summary>
        public static void Error(Exception exception) => Write("ERR", null, null, exception);

        public static void Error(Exception exception, String message) => Write("ERR", message, null, exception);

        public static void Fatal(String message) => Write("FTL", message, null, null);

        public static String GetDataDirectory()
        {
            // The environment variable, when set and not empty, wins on every platform.
            var directory = Environment.GetEnvironmentVariable(DataDirectoryVariable);
            if (!String.IsNullOrEmpty(directory))
            {
                return directory;
            }

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan");
            }

            // Off Windows, with XDG_DATA_HOME unset and a home of /home/u, the result is
            // /home/u/.local/share/Zalbevan.
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (String.IsNullOrEmpty(dataHome))
            {
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }

            return Path.Combine(dataHome, "Zalbevan");
        }

        public static String GetLogFileDirectory() => Path.Combine(GetDataDirectory(), LogsDirectoryName);

        /// <summary>
        /// The main log sits in the data directory itself, not in the Logs folder that
        /// GetLogFileDirectory returns.
        /// </summary>
        public static String GetLogFilePath() => Path.Combine(GetDataDirectory(), GetLogFileName());

        /// <summary>
        /// Fixed-width digits in local time, so names built from this value sort as text in time
        /// order.
        /// </summary>
        public static String GetDateTime() => DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);

        public static String GetEnableFilePath(String name) => Path.Combine(GetDataDirectory(), TrimSwitch(name));

        public static Boolean IsEnabledInFile(String name) => File.Exists(GetEnableFilePath(name));

        /// <summary>
        /// Any other category value builds the name from its enum name, so a member called Image
        /// would map to EnableImageLogging.
        /// </summary>
        public static Boolean IsEnabledInFile(LogCategory category) => IsEnabledInFile(category == LogCategory.Debug ? EnableLoggingName : "Enable" + category + "Logging");

        public static Boolean IsEnabledInArgs(String name)
        {
            var wanted = TrimSwitch(name);
            var args = Environment.GetCommandLineArgs();
            // Starts at 1 because args[0] is the program path; "-enablelogging", "--EnableLogging"
            // and "/EnableLogging" all match EnableLogging, since both sides are trimmed and then
            // compared ignoring case.
            for (var i = 1; i < args.Length; i++)
            {
                if (String.Equals(TrimSwitch(args[i]), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static Boolean IsEnabledInFileOrArgs(String name) => IsEnabledInFile(name) || IsEnabledInArgs(name);

        public static Boolean IsLogFileEnabled()
        {
            // Checked at most once a second: Trace is called very often.
            var now = DateTime.UtcNow.Ticks;
            var checkTime = Interlocked.Read(ref _logFileEnabledCheckTime);
            // TicksPerSecond is 10,000,000, so a result found at tick T is reused until the clock
            // passes T + 10,000,000.
            if (checkTime == Int64.MinValue || now - checkTime > TimeSpan.TicksPerSecond)
            {
                // Both the file and the command line are consulted, so a switch given at start
                // keeps logging on even after the file is deleted.
                _logFileEnabled = IsEnabledInFileOrArgs(EnableLoggingName);
                Interlocked.Exchange(ref _logFileEnabledCheckTime, now);
            }

            return _logFileEnabled;
        }

        public static Boolean IsTracingEnabled() => IsLogFileEnabled();

        public static Boolean IsVerboseEnabled() => IsEnabledInFileOrArgs(EnableVerboseLoggingName);

        public static Boolean IsImageLoggingEnabled() => IsEnabledInFileOrArgs(EnableImageLoggingName);

        public static Boolean IsWebSocketLoggingEnabled() => IsEnabledInFileOrArgs(EnableWebSocketLoggingName);

        public static void EnableLogFilePermanently(Boolean enable)
        {
            var filePath = GetEnableFilePath(EnableLoggingName);
            try
            {
                if (enable)
                {
                    // Creating the directory first lets this work before anything else has written
                    // to the data directory.
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    // Only the file's existence is checked; its content stays empty.
                    File.WriteAllText(filePath, "");
                }
                else if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                Warning(ex, $"Cannot change the logging enable file '{filePath}'");
            }

            // Clearing the cache makes the next IsLogFileEnabled call read the switch again
            // instead of waiting up to a second.
            Interlocked.Exchange(ref _logFileEnabledCheckTime, Int64.MinValue);
            // Write is called directly so that this line is logged even when logging has just been
            // turned off.
            Write("TRC", $"Logging to file {(enable ? "enabled" : "disabled")}", null, null);
            // Reports the state read back: disabling while EnableLogging is on the command line
            // still reports true.
            LoggingEnabledChanged?.Invoke(null, new LoggingEnabledChangedEventArgs(IsLogFileEnabled()));
        }

        private static String GetLogFileName()
        {
            // Computed once and kept for the life of the process; an entry assembly named
            // ZalbevanService gives ZalbevanService.log, the same name as ServiceFileName.
            if (_logFileName == null)
            {
                var name = Assembly.GetEntryAssembly()?.GetName().Name;
                _logFileName = String.IsNullOrEmpty(name) ? "Zalbevan.log" : name + ".log";
            }

            return _logFileName;
        }

        /// <summary>
        /// Null becomes empty; "/EnableLogging" and "--EnableLogging" both become "EnableLogging".
        /// </summary>
        private static String TrimSwitch(String name) => (name ?? "").TrimStart('-', '/').Trim();

        private static void WriteIfEnabled(String level, String format, Object[] args, Exception exception)
        {
            if (IsLogFileEnabled())
            {
                Write(level, format, args, exception);
            }
        }

        private static void Write(String level, String format, Object[] args, Exception exception)
        {
            var text = new StringBuilder();
            text.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            // A line holds the time, the level, the managed thread id in brackets and the message,
            // then the exception's text if there is one.
            text.Append(' ').Append(level).Append(" [").Append(Environment.CurrentManagedThreadId).Append("] ");
            text.Append(FormatMessage(format, args));
            if (exception != null)
            {
                text.Append(format == null ? "" : " ").Append(exception);
            }

            text.AppendLine();

            // Debug.Write is compiled in only in builds that define DEBUG, so other builds write
            // to the file alone.
            System.Diagnostics.Debug.Write(text.ToString());

            try
            {
                lock (SyncObject)
                {
                    var filePath = GetLogFilePath();
                    // The directory is created again before each write, so logging goes on even if
                    // the data directory is deleted while the program runs.
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    File.AppendAllText(filePath, text.ToString(), Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                // The log must never break the program it logs.
            }
        }

        private static String FormatMessage(String format, Object[] args)
        {
            // Without arguments the format is returned as it is, so braces in a plain message are
            // never read as placeholders.
            if (format == null || args == null || args.Length == 0)
            {
                return format ?? "";
            }

            try
            {
                // ("Count {0}", 3) gives "Count 3"; ("Count", 3) has no "{0" and is joined to
                // "Count 3"; ("{0} of {1}", 3) throws FormatException and falls through to "{0} of
                // {1} 3".
                if (format.Contains("{0"))
                {
                    return String.Format(CultureInfo.InvariantCulture, format, args);
                }
            }
            catch (FormatException)
            {
            }

            return format + " " + String.Join(" ", args);
        }
    }
}
