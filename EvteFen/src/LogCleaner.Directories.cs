using System;
using System.IO;
using System.Linq;
using Zalbevan;

/// <summary>
/// The clean-up of the log directories at the service's start: only the newest log files of a
/// directory are kept, up to the directory's limit.
/// </summary>
internal static partial class LogCleaner
{
    public const String DevioLogDirectoryName = "Devio";

    /// <summary>Keeps the newest log files of the service's log directory.</summary>
    private static void CleanServiceLogDirectory(Int32 maximumFileCount)
        => CleanDirectory(Tracer.GetLogFileDirectory(), maximumFileCount);

    /// <summary>Keeps the newest log files of the device I/O log directory.</summary>
    private static void CleanDevioLogDirectory(Int32 maximumFileCount)
        => CleanDirectory(Path.Combine(Tracer.GetLogFileDirectory(), DevioLogDirectoryName), maximumFileCount);

    private static void CleanDirectory(String directoryPath, Int32 maximumFileCount)
    {
        try
        {
            if (String.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
            {
                return;
            }

            var oldFiles = new DirectoryInfo(directoryPath).EnumerateFiles("*.log")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Skip(Math.Max(0, maximumFileCount))
                .ToList();
            foreach (var file in oldFiles)
            {
                IoHelpers.DeleteFile(file.FullName);
            }

            if (oldFiles.Count > 0)
            {
                Tracer.Trace($"LogCleaner: deleted {oldFiles.Count} old log file(s) in '{directoryPath}'");
            }
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, $"LogCleaner: cannot clean '{directoryPath}'");
        }
    }
}
