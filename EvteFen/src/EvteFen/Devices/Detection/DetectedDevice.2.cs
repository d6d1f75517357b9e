/*
 * Holds the identity of a device found by a detector: its detector type, path, and descriptive
 * strings. Subclasses pass their values through the protected constructor, which derives DeviceId
 * from the detector type and path, so two devices with the same type and path get the same ID.
 */
using System;

namespace EvteFen.Devices.Detection
{
    public abstract class DetectedDevice
    {
        public DeviceDetectorType DeviceDetectorType { get; }

        public String DevicePath { get; }

        public String DeviceId { get; }

        public String Manufacturer { get; }

        public String ProductName { get; }

        public String SerialNumber { get; }

        protected DetectedDevice(DeviceDetectorType deviceDetectorType, String devicePath, String manufacturer, String productName, String serialNumber)
        {
            this.DeviceDetectorType = deviceDetectorType;
            this.DevicePath = devicePath;
            // DeviceId is computed once here from the same inputs CreateDeviceId takes, so other
            // code can build a matching key without an instance.
            this.DeviceId = CreateDeviceId(deviceDetectorType, devicePath);
            this.Manufacturer = manufacturer;
            this.ProductName = productName;
            this.SerialNumber = serialNumber;
        }

        public override String ToString() => $"DEVICE {this.DeviceDetectorType.ToUpper()} | MANUFACTURER '{this.Manufacturer}' | PRODUCT NAME '{this.ProductName}' | SERIAL NUMBER '{this.SerialNumber}' | DEVICE ID '{this.DeviceId}'";

        /// <summary>
        /// Joins the detector type's ToUpper() text and the path with '#'. For example, text X and
        /// path P give "X#P".
        /// </summary>
        public static String CreateDeviceId(DeviceDetectorType deviceDetectorType, String devicePath) => $"{deviceDetectorType.ToUpper()}#{devicePath}";
    }
}
