/*
 * Publishes event-source notifications on the event sources channel: each Send method wraps its
 * arguments in an anonymous object and passes it, with an event-name constant, to the inherited
 * SendEvent. GetEventSources answers a request with the manager's current EventSources collection
 * under an EventSources property.
 */
namespace EvteFen
{
    using System;
    using EvteFen = global::Zalbevan.EvteFen;

    // Handles messages coming from apps related to event sources
    public class EventSourcesMessageHandler : EvteFenMessageHandler
    {
        private readonly EventSourceManager _eventSourceManager;

        public EventSourcesMessageHandler(EvteFen evteFen, EventSourceManager eventSourceManager) : base(evteFen)
        {
            // The channel name is assigned in the constructor, so it is in place from the moment
            // the handler exists.
            this.ChannelName = ServiceStrings.EventSourcesChannelName;
            _eventSourceManager = eventSourceManager;
        }

        /// <summary>
        /// Starting and stopping need no work of their own, so both report success at once.
        /// </summary>
        protected override Boolean OnStart()
            => true;

        protected override Boolean OnStop()
            => true;

        #region Event Sources

        /// <summary>
        /// The request is not read, so every request gets the same kind of reply.
        /// </summary>
        private Object GetEventSources(ZalbevanMessageRequest request)
        {
            return new
            {
                EventSources = _eventSourceManager.EventSources
            };
        }

        #endregion

        public void SendEventSourceArrivedEvent(EventSource eventSource)
        {
            this.SendEvent(ServiceStrings.EventSourcesEventSourceArrivedEvent, CreateData(eventSource));
        }

        public void SendEventSourceModifiedEvent(EventSource eventSource)
        {
            this.SendEvent(ServiceStrings.EventSourcesEventSourceModifiedEvent, CreateData(eventSource));
        }

        /// <summary>
        /// Shared by the arrived and modified events, so both send the same shape: an object with a
        /// single EventSource property.
        /// </summary>
        private Object CreateData(EventSource eventSource)
        {
            return new
            {
                EventSource = eventSource
            };
        }

        public void SendEventSourceDepartedEvent(EventSourceType eventSourceType, String eventSourceName)
        {
            // The name is nested under an EventSource property, the same top-level name that the
            // arrived and modified events use.
            Object data = new
            {
                EventSource = new
                {
                    EventSourceName = eventSourceName
                }
            };

            this.SendEvent(ServiceStrings.EventSourcesEventSourceDepartedEvent, data);
        }

        public void SendEventRaisedEvent(EventSourceType eventSourceType, String eventSourceName, String eventName)
        {
            // Both names sit under Event. For example, a source named "Timer" raising "Tick" gives
            // Event.EventSourceName = "Timer" and Event.EventName = "Tick".
            Object data = new
            {
                Event = new
                {
                    EventSourceName = eventSourceName,
                    EventName = eventName
                }
            };

            this.SendEvent(ServiceStrings.EventSourcesEventRaisedEvent, data);
        }
    }
}
