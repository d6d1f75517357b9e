/*
 * Serves the "ContextualWheel" channel by passing device connect and disconnect requests straight
 * to the ContextualWheel. Click requests are forwarded only while the wheel is active. Context
 * changes go back to the other side through the base handler's SendEvent, and starting or stopping
 * needs no work.
 */
namespace EvteFen
{
    using System;

    public class ContextualWheelMessageHandler : EvteFenMessageHandler
    {
        private readonly ContextualWheel contextualWheel;

        public ContextualWheelMessageHandler(EvteFen evteFen, ContextualWheel contextualWheel)
            : base(evteFen, null)
        {
            this.ChannelName = "ContextualWheel";
            this.contextualWheel = contextualWheel;
        }

        protected override Boolean OnStart()
            => true;

        protected override Boolean OnStop()
            => true;

        private Object DeviceConnected(ZalbevanMessageRequest request)
        {
            this.contextualWheel.ExternalDeviceConnected();
            return true;
        }

        private Object DeviceDisconnected(ZalbevanMessageRequest request)
        {
            this.contextualWheel.ExternalDeviceDisconnected();
            return true;
        }

        private Object SendClicks(ZalbevanMessageRequest request)
        {
            if (this.contextualWheel.IsActive() == false)
            {
                // Clicks only make sense while an adjustment is set, so otherwise the request
                // fails with a DataInconsistency error and no clicks are sent.
                throw new ZalbevanException("Invalid request, the Adjustment is currently inactive", ZalbevanErrorCodes.DataInconsistency, null);
            }

            var clicks = request.GetClicks();

            this.contextualWheel.SendClicks(clicks);
            return true;
        }

        public void SendContextActiveEvent(String adjustmentName)
        {
            // A null or empty name means no context, so "context_inactive" is sent without data.
            // Any other name goes out as "context_active" carrying that name.
            if (String.IsNullOrEmpty(adjustmentName))
            {
                this.SendEvent("context_inactive", null);
                return;
            }

            var eventData = new EventValue<String>(adjustmentName);

            this.SendEvent("context_active", eventData);
        }
    }
}
