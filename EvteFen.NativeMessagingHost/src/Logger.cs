using System;
using System.Collections.Generic;
using Zalbevan;

/// <summary>
/// Provides thread-safe buffering and logging functionality that captures traces before the logging backend is ready in native code execution.
/// This allows early tracing to be buffered and flushed once the logging system becomes available.
/// </summary>
internal static class Logger
{
    /// <summary>
    /// Read and written only under syncRoot; once true it never goes back to false.
    /// </summary>
    private static bool isReady = false;

    /// <summary>
    /// Holds at most 20 entries; older entries are dropped first when the cap is exceeded.
    /// </summary>
    private static readonly List<LogEntry> pendingEntries = [];

    private static readonly Object syncRoot = new();

    /// <summary>
    /// Flushes all buffered log entries to the Tracer and marks logging as ready.
    /// This should be called once the logging system is available.
    /// </summary>
    public static void InitializeLogging()
    {
        // The lock keeps a concurrent Trace or Error from adding to the list while it is being
        // flushed and cleared.
        lock (syncRoot)
        {
            // A second call does nothing, so buffered entries are never emitted twice.
            if (isReady)
            {
                return;
            }

            // Set before flushing; any Tracer call made during the flush happens on this thread,
            // where the lock is reentrant.
            isReady = true;
            foreach (var entry in pendingEntries)
            {
                // A failing entry is skipped so that later entries are still flushed.
                try
                {
                    switch (entry.Level)
                    {
                        case LogLevel.Trace2:
                            // The original capture time is kept in the text, because the Tracer
                            // timestamp will be the flush time.
                            Tracer.Trace($"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] {entry.Message}");
                            break;

                        case LogLevel.Error2:
                            if (entry.Exception != null)
                            {
                                Tracer.Error(entry.Exception, $"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] {entry.Message}");
                            }
                            else
                            {
                                Tracer.Error($"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] {entry.Message}");
                            }
                            break;
                    }
                }
                catch
                {
                    // Skip entries that can't be logged
                    continue;
                }
            }

            // Also runs after skipped entries, so none of them is retried.
            pendingEntries.Clear();
        }
    }

    /// <summary>
    /// Logs an informational message that will be held until logging is ready.
    /// </summary>
    /// <param name="message">The message to log.</param>
    public static void Trace(String message)
    {
        lock (syncRoot)
        {
            if (isReady)
            {
                try
                {
                    Tracer.Trace(message);
                }
                catch
                {
                    // Ignore logging errors
                }
            }
            else
            {
                // Only the newest 20 messages survive until logging starts; with 21 buffered, the
                // oldest is removed.
                pendingEntries.Add(new LogEntry { Timestamp = DateTime.Now, Level = LogLevel.Trace2, Message = message });

                // Clear excessive number of log entries.
                if (pendingEntries.Count > 20)
                {
                    pendingEntries.RemoveAt(0);
                }
            }
        }
    }

    /// <summary>
    /// Logs an error message that will be held until logging is ready.
    /// </summary>
    /// <param name="message">The error message to log.</param>
    public static void Error(String message)
    {
        lock (syncRoot)
        {
            if (isReady)
            {
                try
                {
                    Tracer.Error(message);
                }
                catch
                {
                    // Ignore logging errors
                }
            }
            else
            {
                // Stored with no exception so the flush uses the message-only Error overload.
                pendingEntries.Add(new LogEntry { Timestamp = DateTime.Now, Level = LogLevel.Error2, Message = message, Exception = null });

                // Clear excessive number of log entries.
                if (pendingEntries.Count > 20)
                {
                    pendingEntries.RemoveAt(0);
                }
            }
        }
    }

    /// <summary>
    /// Logs an error message with an exception that will be held until logging is ready.
    /// </summary>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Additional message to include with the exception.</param>
    public static void Error(Exception exception, String message)
    {
        lock (syncRoot)
        {
            if (isReady)
            {
                try
                {
                    Tracer.Error(exception, message);
                }
                catch
                {
                    // Ignore logging errors
                }
            }
            else
            {
                // The exception object is held by reference until the flush.
                pendingEntries.Add(new LogEntry { Timestamp = DateTime.Now, Level = LogLevel.Error2, Message = message, Exception = exception });

                // Clear excessive number of log entries.
                if (pendingEntries.Count > 20)
                {
                    pendingEntries.RemoveAt(0);
                }
            }
        }
    }

    private struct LogEntry
    {
        public DateTime Timestamp;
        public LogLevel Level;
        public String Message;
        public Exception Exception;
    }

    private enum LogLevel
    {
        Trace2,
        Error2
    }
}
