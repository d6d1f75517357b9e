/*
 * Event data raised when a detector reports a newly present device.
 */
namespace EvteFen.Devices.Detection {
    public class DeviceArrivedEventArgs : DeviceDetectorEventArgs {
        public DeviceArrivedEventArgs(DetectedDevice device) : base(device) { }
    }
}
