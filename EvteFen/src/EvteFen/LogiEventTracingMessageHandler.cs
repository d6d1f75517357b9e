/*
 * Lets clients switch a LogiEventTracer's tracing and logging on or off, fetch its recorded events
 * as a JSON string, and clear them, over its own channel.
 */
namespace EvteFen
{
    using System;
    using EvteFen = global::Zalbevan.EvteFen;


    public class LogiEventTracingMessageHandler: EvteFenMessageHandler
    {
        private readonly LogiEventTracer _eventTracer;

        public LogiEventTracingMessageHandler(EvteFen evteFen) : base(evteFen)
        {
            this.ChannelName = MessageChannelNames.LogiEventTracing;
            // The tracer reference is cached once at construction, so every handler works on that
            // same instance.
            this._eventTracer = evteFen.LogiEventTracer;
        }

        private Object EnableEventTracing(ZalbevanMessageRequest request)
        {
            var isTracingEnabled = request.GetParameterBoolean("enabled", false);
            this._eventTracer.EnableTracing(isTracingEnabled);

            // Both flags fall back to false, so a request that sets only enabled also turns event
            // logging off. The reply reads both states back from the tracer.
            var isLoggingEnabled = request.GetParameterBoolean("eventLogging", false);
            this._eventTracer.EnableLogging(isLoggingEnabled);

            return new
            {
                tracingEnabled = this._eventTracer.IsTracingEnabled,
                loggingEnabled = this._eventTracer.IsLoggingEnabled,
            };
        }

        private Object GetTraceEvents(ZalbevanMessageRequest request)
        {
            // A failed read is answered with null instead of an event string.
            return this._eventTracer.TryGetEvents(out var eventsJsonString)
                ? eventsJsonString
                : null;
        }

        private Object ClearTraceEvents(ZalbevanMessageRequest request)
        {
            return this._eventTracer.ClearEvents();
        }
    }
}
