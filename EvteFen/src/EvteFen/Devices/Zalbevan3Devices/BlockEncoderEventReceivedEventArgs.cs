/*
 * Extends button event arguments with an integer click count, so an encoder event also carries
 * event type, control identifier and device identifier.
 */
#nullable enable

using System;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public class BlockEncoderEventReceivedEventArgs : BlockButtonEventReceivedEventArgs
    {
        private readonly Int32 _clicks;

        public Int32 Clicks => this._clicks;

        public BlockEncoderEventReceivedEventArgs(String deviceId, Int32 controlId, String eventType, Int32 clicks) : base(deviceId, controlId, eventType)
        {
            this._clicks = clicks;
        }
    }
}
