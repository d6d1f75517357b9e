/*
 * Exposes the service's event tracer over the event-tracing channel, so clients can switch tracing
 * and logging, fetch the collected events or clear them. The tracer is taken from the service
 * once, at construction, and every request goes to that instance.
 */
namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    public class LogiEventTracingMessageHandler : EvteFenMessageHandler
    {
        private readonly LogiEventTracer eventTracer;

        public LogiEventTracingMessageHandler(EvteFen evteFen)
            : base(evteFen, ServiceConsts.EventTracingChannel)
            => this.eventTracer = evteFen.LogiEventTracer;

        private object EnableEventTracing(ZalbevanMessageRequest request)
        {
            // Flags that are left out are passed as false, and the reply reports the tracer's own
            // flags as read after the call.
            var enableTracing = request.GetParameterBoolean(ServiceConsts.EnableTracing, false);
            var enableLogging = request.GetParameterBoolean(ServiceConsts.EnableLogging, false);

            this.eventTracer.EnableTracing(enableTracing, enableLogging);
            return new
            {
                tracingEnabled = this.eventTracer.IsTracingEnabled,
                loggingEnabled = this.eventTracer.IsLoggingEnabled,
            };
        }

        private object GetTraceEvents(ZalbevanMessageRequest request)
        {
            // When TryGetEvents fails, the response is null rather than an empty collection.
            if (!this.eventTracer.TryGetEvents(out var events))
            {
                return null;
            }

            return events;
        }

        private object ClearTraceEvents(ZalbevanMessageRequest request)
            => this.eventTracer.ClearEvents();
    }
}
