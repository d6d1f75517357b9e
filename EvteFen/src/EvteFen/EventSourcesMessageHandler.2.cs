/*
 * Serves the event-sources channel. It wraps the event source manager's list for requests and
 * pushes notifications through SendEvent when sources arrive, change or depart, or raise an event.
 * Start and stop need no work and report success.
 */
using System;

namespace EvteFen
{
    public class EventSourcesMessageHandler : EvteFenMessageHandler
    {
        private readonly EventSourceManager _eventSourceManager;

        public EventSourcesMessageHandler(EvteFen evteFen, EventSourceManager eventSourceManager)
            : base(evteFen)
        {
            this.ChannelName = "event-sources";
            this._eventSourceManager = eventSourceManager;
        }

        protected override Boolean OnStart() => true;

        protected override Boolean OnStop() => true;

        private Object GetEventSources(ZalbevanMessageRequest request)
        {
            return new { eventSources = this._eventSourceManager.EventSources };
        }

        //
        // Event senders
        //

        public void SendEventSourceArrivedEvent(EventSource eventSource)
        {
            this.SendEvent("event-source/arrived", this.CreateData(eventSource));
        }

        public void SendEventSourceModifiedEvent(EventSource eventSource)
        {
            this.SendEvent("event-source/modified", this.CreateData(eventSource));
        }

        /// <summary>
        /// Arrived and modified events share this shape, carrying the whole EventSource under the
        /// key eventSource.
        /// </summary>
        private Object CreateData(EventSource eventSource)
        {
            return new { eventSource = eventSource };
        }

        public void SendEventSourceDepartedEvent(EventSourceType eventSourceType, String eventSourceName)
        {
            // Only the name goes out here, nested under the same eventSource key as on arrival, so
            // the departed payload identifies the source by name alone.
            var data = new { eventSource = new { name = eventSourceName } };
            this.SendEvent("event-source/departed", data);
        }

        public void SendEventRaisedEvent(EventSourceType eventSourceType, String eventSourceName, String eventName)
        {
            // Member names are inferred, so the payload reads eventItem with eventSourceName and
            // eventName.
            var data = new { eventItem = new { eventSourceName, eventName } };
            this.SendEvent("event/raised", data);
        }
    }
}
