namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Newtonsoft.Json;

    /// <summary>Kind of an event of the event tracer.</summary>
    public enum LogiEventTracerEventType
    {
        Info,
        Warning,
        Error,
    }

    /// <summary>Where a traced event comes from.</summary>
    public enum LogiEventTracerEventId
    {
        Service,
        ZalbevanControlPanel,
        Plugin,
        Device,
    }

    /// <summary>One traced event.</summary>
    public sealed class LogiEventTracerEvent
    {
        public DateTime TimeUtc { get; set; }

        public String Message { get; set; }

        public LogiEventTracerEventType Type { get; set; }

        public LogiEventTracerEventId Id { get; set; }
    }

    /// <summary>
    /// The event tracer that the event-tracing channel switches on and reads: while tracing is on it
    /// keeps the latest events in memory for a client to fetch, and while logging is on it also
    /// writes the events it traces to the event trace log in the service's log directory.
    /// </summary>
    public sealed class LogiEventTracer : IDisposable
    {
        public const Int32 MaxEvents = 1000;

        public const String LogFileName = "EventTrace.log";

        private readonly Object _lock = new Object();
        private readonly Queue<LogiEventTracerEvent> _events = new Queue<LogiEventTracerEvent>();
        private readonly String _logFilePath;
        private StreamWriter _logWriter;

        public LogiEventTracer(String logDirectoryPath)
        {
            this._logFilePath = Path.Combine(logDirectoryPath, LogFileName);
        }

        public Boolean IsTracingEnabled { get; private set; }

        public Boolean IsLoggingEnabled { get; private set; }

        public void EnableTracing(Boolean enable)
        {
            lock (this._lock)
            {
                this.IsTracingEnabled = enable;
                if (!enable)
                {
                    this._events.Clear();
                }
            }
        }

        /// <summary>Writes the traced events to the event trace log as well, or stops doing so.</summary>
        public void EnableLogging(Boolean enable)
        {
            lock (this._lock)
            {
                if (enable && this._logWriter == null)
                {
                    try
                    {
                        IoHelpers.EnsureFileDirectoryExists(this._logFilePath);
                        this._logWriter = new StreamWriter(this._logFilePath, append: true) { AutoFlush = true };
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warning(ex, $"LogiEventTracer: cannot open '{this._logFilePath}'");
                        enable = false;
                    }
                }
                else if (!enable)
                {
                    this.CloseLog();
                }

                this.IsLoggingEnabled = enable;
            }
        }

        public void AddEvent(String message, LogiEventTracerEventType type, LogiEventTracerEventId id)
        {
            lock (this._lock)
            {
                if (!this.IsTracingEnabled)
                {
                    return;
                }

                var traceEvent = new LogiEventTracerEvent { TimeUtc = DateTime.UtcNow, Message = message, Type = type, Id = id };
                this._events.Enqueue(traceEvent);
                while (this._events.Count > MaxEvents)
                {
                    this._events.Dequeue();
                }

                this._logWriter?.WriteLine($"{traceEvent.TimeUtc:O} {type} {id} {message}");
            }
        }

        /// <summary>False when tracing is off; otherwise the events kept, oldest first, as a JSON array.</summary>
        public Boolean TryGetEvents(out String eventsJsonString)
        {
            lock (this._lock)
            {
                eventsJsonString = this.IsTracingEnabled ? JsonConvert.SerializeObject(this._events) : null;
                return eventsJsonString != null;
            }
        }

        public Boolean ClearEvents()
        {
            lock (this._lock)
            {
                this._events.Clear();
                return true;
            }
        }

        public void Dispose()
        {
            lock (this._lock)
            {
                this.CloseLog();
            }
        }

        private void CloseLog()
        {
            this._logWriter?.Dispose();
            this._logWriter = null;
        }
    }
}
