/*
 * Holds the identity of one device found by a detector: its detector type, path, manufacturer,
 * product name and serial number, all fixed at construction. The DeviceId combines the detector
 * type with the path, so equal paths reported by different detector types give different ids.
 */
namespace EvteFen.Devices.Detection
{
    #region Namespaces

    using System;

    #endregion

    public abstract class DetectedDevice
    {
        #region Public Properties

        public DeviceDetectorType DeviceDetectorType { get; }

        public string DevicePath { get; }

        public string DeviceId { get; }

        public string Manufacturer { get; }

        public string ProductName { get; }

        public string SerialNumber { get; }

        #endregion

        #region Constructors

        protected DetectedDevice(DeviceDetectorType deviceDetectorType, string devicePath, string manufacturer, string productName, string serialNumber)
        {
            this.DeviceDetectorType = deviceDetectorType;

            this.DevicePath = devicePath;
            // The id is computed once here, and since DevicePath and DeviceDetectorType are
            // get-only it always matches them.
            this.DeviceId = CreateDeviceId(deviceDetectorType, devicePath);

            this.Manufacturer = manufacturer;
            this.ProductName = productName;
            this.SerialNumber = serialNumber;
        }

        #endregion

        #region Public Methods

        public override string ToString()
        {
            return $"DeviceDetectorType=[{this.DeviceDetectorType.ToUpper()}] Device=[{this.Manufacturer}, {this.ProductName}, {this.SerialNumber}, {this.DeviceId}]";
        }

        /// <summary>
        /// Static, so an id can be built from a type and a path without a device object; the result
        /// is the type's ToUpper() text in square brackets followed by the path unchanged.
        /// </summary>
        public static string CreateDeviceId(DeviceDetectorType deviceDetectorType, string devicePath)
        {
            return $"[{deviceDetectorType.ToUpper()}]{devicePath}";
        }

        #endregion
    }
}
