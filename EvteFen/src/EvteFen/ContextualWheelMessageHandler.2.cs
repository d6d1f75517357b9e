/*
 * Handles messages on the "ContextualWheel" channel, passing device connect and disconnect notices
 * and click requests to the ContextualWheel given to the constructor, and sends ContextActiveEvent
 * back out. The alias makes EvteFen in this file mean Zalbevan.EvteFen, not the enclosing
 * namespace.
 */
namespace EvteFen
{
    using System;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ContextualWheelMessageHandler : EvteFenMessageHandler
    {
        private readonly ContextualWheel contextualWheel;

        public ContextualWheelMessageHandler(EvteFen evteFen, ContextualWheel contextualWheel)
              : base(evteFen)
        {
            this.ChannelName = "ContextualWheel";
            this.contextualWheel = contextualWheel;
        }

        /// <summary>
        /// Starting and stopping need no work here, and both always report success.
        /// </summary>
        protected override Boolean OnStart()
        {
            return true;
        }

        protected override Boolean OnStop()
        {
            return true;
        }

        #region DeviceConnected

        private Object DeviceConnected(ZalbevanMessageRequest request)
        {
            this.contextualWheel.ExternalDeviceConnected();

            return true;
        }

        #endregion

        #region DeviceDisconnected

        private Object DeviceDisconnected(ZalbevanMessageRequest request)
        {
            this.contextualWheel.ExternalDeviceDisconnected();

            return true;
        }

        #endregion


        #region SendClicks

        /// <summary>
        /// The device check runs before the active check, so an invalid device fails in
        /// CheckDeviceIsValid even when the wheel is inactive.
        /// </summary>
        private Object SendClicks(ZalbevanMessageRequest request)
        {
            this.CheckDeviceIsValid();
            
            // Clicks are rejected with a ZalbevanException carrying InvalidState while the wheel
            // has no active context.
            if (!this.contextualWheel.IsActive())
            {
                throw new ZalbevanException("Contextual wheel is not active.", ZalbevanErrorCodes.InvalidState, null);
            }

            var clicks = request.GetClicks();
            this.contextualWheel.SendClicks(clicks);

            return true;
        }

        #endregion

        #region SendContextActiveEvent

        public void SendContextActiveEvent(String adjustmentName)
        {
            // A null or empty name sends the event with no payload; otherwise the payload is an
            // object with a single AdjustmentName property.
            if (String.IsNullOrEmpty(adjustmentName))
            {
                this.SendEvent("ContextActiveEvent", null);
                return;
            }
            var data = new { AdjustmentName = adjustmentName};
            this.SendEvent("ContextActiveEvent", data);
        }

        #endregion
    }
}
