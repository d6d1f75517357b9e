/*
 * Holds log messages until InitializeLogging is called, then replays them to Tracer and forwards
 * later messages straight through. One lock guards both the enabled flag and the cache, so a
 * message logged during the replay waits and is written after the cached ones. Before
 * initialization at most 40 entries are kept, and the oldest is dropped first. Exceptions thrown
 * by Tracer are swallowed, so a logging call never passes one to its caller.
 */
using System;
using System.Collections.Generic;
using Zalbevan;

internal static class Log
{
    private enum LogLevel
    {
        Trace2,
        Error2
    }

    private struct LogEntry
    {
        public DateTime Timestamp;
        public LogLevel Level;
        public string Message;
        public Exception Exception;
    }

    /// <summary>
    /// Once set to true it never returns to false, so entries are cached only before the first
    /// InitializeLogging call.
    /// </summary>
    private static bool _tracerEnabled = false;
    private static readonly List<LogEntry> _cache;
    private static readonly Object _cacheLock;

    public static void InitializeLogging()
    {
        lock (_cacheLock)
        {
            // A second call returns here, so cached entries are replayed only once.
            if (_tracerEnabled == true)
            {
                return;
            }

            _tracerEnabled = true;

            foreach (LogEntry log in _cache)
            {
                try
                {
                    switch (log.Level)
                    {
                        case LogLevel.Trace2:
                            // Replayed entries carry their original local capture time in a CACHED
                            // prefix, because Tracer receives them only now.
                            Tracer.Trace($"[CACHED {log.Timestamp:HH:mm:ss.fff}] {log.Message}");
                            break;
                        case LogLevel.Error2:
                            if (log.Exception != null)
                            {
                                Tracer.Error(log.Exception, $"[CACHED {log.Timestamp:HH:mm:ss.fff}] {log.Message}");
                            }
                            else
                            {
                                Tracer.Error($"[CACHED {log.Timestamp:HH:mm:ss.fff}] {log.Message}");
                            }
                            break;
                    }
                }
                catch
                {
                    // Failed to write cached log entry to Tracer
                }
            }

            // The lock is still held and the flag is already set, so nothing new can be cached
            // between the replay and this clear.
            _cache.Clear();
        }
    }

    public static void Trace(string message)
    {
        lock (_cacheLock)
        {
            if (_tracerEnabled == true)
            {
                try
                {
                    Tracer.Trace(message);
                }
                catch
                {
                }
                return;
            }

            _cache.Add(new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = LogLevel.Trace2,
                Message = message,
                Exception = null
            });

            // This caps the cache at 40 entries: adding the 41st makes the count 41, so entry
            // zero, the oldest, is removed.
            if (_cache.Count > 40)
            {
                _cache.RemoveAt(0);
            }
        }
    }

    public static void Error(string message)
    {
        lock (_cacheLock)
        {
            if (_tracerEnabled == true)
            {
                try
                {
                    Tracer.Error(message);
                }
                catch
                {
                }
                return;
            }

            _cache.Add(new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = LogLevel.Error2,
                Message = message,
                Exception = null
            });

            if (_cache.Count > 40)
            {
                _cache.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Works like Error(string), but the exception is also stored in the cache entry and passed to
    /// the two-argument Tracer.Error on replay.
    /// </summary>
    public static void Error(Exception exception, string message)
    {
        lock (_cacheLock)
        {
            if (_tracerEnabled == true)
            {
                try
                {
                    Tracer.Error(exception, message);
                }
                catch
                {
                }
                return;
            }

            _cache.Add(new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = LogLevel.Error2,
                Message = message,
                Exception = exception
            });

            if (_cache.Count > 40)
            {
                _cache.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Creates the cache and its lock before any member runs, so every method can lock on
    /// _cacheLock.
    /// </summary>
    static Log()
    {
        _cache = new List<LogEntry>();
        _cacheLock = new Object();
    }
}
