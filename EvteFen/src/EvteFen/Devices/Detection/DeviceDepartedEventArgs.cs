/*
 * Event data raised when a detector reports that a device is gone.
 */
namespace EvteFen.Devices.Detection {
    public class DeviceDepartedEventArgs : DeviceDetectorEventArgs {
        public DeviceDepartedEventArgs(DetectedDevice device) : base(device) { }
    }
}
