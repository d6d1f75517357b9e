/*
 * Adds a string event type to a control event; the device and control identifiers are passed up
 * the base chain.
 */
#nullable enable

using System;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public class BlockButtonEventReceivedEventArgs : BlockControlEventReceivedEventArgs
    {
        private readonly String _eventType;

        public String EventType => this._eventType;

        /// <summary>
        /// The base constructors store deviceId and controlId before the event type is set.
        /// </summary>
        public BlockButtonEventReceivedEventArgs(String deviceId, Int32 controlId, String eventType) : base(deviceId, controlId)
        {
            this._eventType = eventType;
        }
    }
}
