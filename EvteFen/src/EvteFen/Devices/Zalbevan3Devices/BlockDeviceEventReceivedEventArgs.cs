/*
 * Root of the block event argument chain, holding the device identifier string, which is set once
 * and never changed.
 */
#nullable enable

using System;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public abstract class BlockDeviceEventReceivedEventArgs : EventArgs
    {
        private readonly String _deviceId;

        public String DeviceId => this._deviceId;

        public BlockDeviceEventReceivedEventArgs(String deviceId)
        {
            this._deviceId = deviceId;
        }
    }
}
