/*
 * Base event data for arrival and departure, holding the device each subclass constructor passes
 * in.
 */
using System;

namespace EvteFen.Devices.Detection {
    public abstract class DeviceDetectorEventArgs : EventArgs {
        private readonly DetectedDevice _device;

        public DetectedDevice Device
            => this._device;

        protected DeviceDetectorEventArgs(DetectedDevice device) {
            this._device = device;
        }
    }
}
