/*
 * Adds USB vendor and product IDs to a detected device and includes them in its text form.
 */
namespace EvteFen.Devices.Detection
{
    #region Namespaces

    using System;

    #endregion

    public class DetectedUsbDevice : DetectedDevice
    {
        #region Public Properties

        public Int32 Vid { get; }

        public Int32 Pid { get; }

        #endregion

        #region Constructors

        public DetectedUsbDevice(DeviceDetectorType deviceDetectorType, string devicePath, int vid, int pid, string manufacturer, string productName, string serialNumber)
            : base(deviceDetectorType, devicePath, manufacturer, productName, serialNumber)
        {
            this.Vid = vid;
            this.Pid = pid;
        }

        #endregion

        #region Public Methods

        public override string ToString()
        {
            // X4 prints each ID as four uppercase hex digits with leading zeros, so a vendor ID of
            // 1133 appears as 046D.
            return $"DeviceDetectorType=[{this.DeviceDetectorType.ToUpper()}] Vid=[{this.Vid:X4}] Pid=[{this.Pid:X4}] Device=[{this.Manufacturer}, {this.ProductName}, {this.SerialNumber}, {this.DeviceId}]";
        }

        #endregion
    }
}
