/*
 * Abstract middle layer that adds an integer control identifier to the device identifier; button
 * and encoder arguments derive from it.
 */
#nullable enable

using System;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public abstract class BlockControlEventReceivedEventArgs : BlockDeviceEventReceivedEventArgs
    {
        private readonly Int32 _controlId;

        public Int32 ControlId => this._controlId;

        public BlockControlEventReceivedEventArgs(String deviceId, Int32 controlId) : base(deviceId)
        {
            this._controlId = controlId;
        }
    }
}
