/*
 * Adds USB vendor and product IDs to the base detected-device record. Both are set once in the
 * constructor and shown in the text form.
 */
using System;

namespace EvteFen.Devices.Detection
{
    public class DetectedUsbDevice : DetectedDevice
    {
        public Int32 Vid { get; }

        public Int32 Pid { get; }

        public DetectedUsbDevice(DeviceDetectorType deviceDetectorType, String devicePath, Int32 vid, Int32 pid, String manufacturer, String productName, String serialNumber)
            : base(deviceDetectorType, devicePath, manufacturer, productName, serialNumber)
        {
            this.Vid = vid;
            this.Pid = pid;
        }

        /// <summary>
        /// X4 prints at least four uppercase hex digits, so Vid 1155 prints as 0x0483. Larger
        /// values print more digits.
        /// </summary>
        public override String ToString() => $"DEVICE {this.DeviceDetectorType.ToUpper()} | VID = 0x{this.Vid:X4} | PID = 0x{this.Pid:X4} | MANUFACTURER '{this.Manufacturer}' | PRODUCT NAME '{this.ProductName}' | SERIAL NUMBER '{this.SerialNumber}' | DEVICE ID '{this.DeviceId}'";
    }
}
