/*
 * Wraps a HidSharp HidDevice as a detected USB device, taking its path, vendor ID and product ID,
 * with empty manufacturer, product name and serial number.
 */
namespace EvteFen.Devices.Detection
{
    #region Namespaces

    using System;
    using HidSharp;

    #endregion

    public class DetectedHidDevice : DetectedUsbDevice
    {
        #region Constructors

        public DetectedHidDevice(HidDevice hidDevice)
            : base(DeviceDetectorType.Hid, hidDevice.DevicePath, hidDevice.VendorID, hidDevice.ProductID, "", "", "")
        {
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs the function and turns any exception it throws into a null result.
        /// </summary>
        private static String InvokeStringFunc(Func<String> func)
        {
            try
            {
                return func();
            }
            catch
            {
                return null;
            }
        }

        #endregion
    }
}
