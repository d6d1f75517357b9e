/*
 * Event data for a device arrival, passing the detected device to the DeviceDetectorEventArgs
 * base.
 */
namespace EvteFen.Devices.Detection
{
    public class DeviceArrivedEventArgs : DeviceDetectorEventArgs
    {
        #region Constructors

        public DeviceArrivedEventArgs(DetectedDevice device)
            : base(device)
        {

        }

        #endregion
    }
}
