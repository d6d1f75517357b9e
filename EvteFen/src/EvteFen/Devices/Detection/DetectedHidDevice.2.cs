/*
 * Builds a detected USB device from a HidSharp HidDevice, taking its path, vendor ID and product
 * ID while setting manufacturer, product name and serial number to empty strings.
 */
using System;

using HidSharp;

namespace EvteFen.Devices.Detection
{
    public class DetectedHidDevice : DetectedUsbDevice
    {
        public DetectedHidDevice(HidDevice hidDevice)
            : base(DeviceDetectorType.Hid,
                   hidDevice.DevicePath,
                   hidDevice.VendorID,
                   hidDevice.ProductID,
                   "",
                   "",
                   "")
        {
        }

        /// <summary>
        /// Returns the getter's result, or null if it throws any exception.
        /// </summary>
        private static String InvokeStringFunc(Func<String> func)
        {
            try
            {
                return func.Invoke();
            }
            catch
            {
                return null;
            }
        }
    }
}
