/*
 * Finds supported HID devices through HidSharp, opens each one as an EsdDevice and registers it
 * with the base handler. OnStart scans the local device list once, and later arrivals are matched
 * back to a HID device by device path. OnDeviceArrived depends on OnStart having set that list. A
 * device that fails to open or throws is logged and not added.
 */
using System;
using HidSharp;

namespace EvteFen.Devices.Zalbevan3Devices
{
    using System.Linq;
    using Detection;

    public class EsdDeviceHandler : RemoteDeviceHandler
    {
        private DeviceList hidDeviceList;

        public EsdDeviceHandler()
        {
        }

        protected override Boolean OnStart()
        {
            this.hidDeviceList = DeviceList.Local;

            // Look for any connected devices
            foreach (var hidDevice in this.hidDeviceList.GetHidDevices())
            {
                // Only devices that pass the vendor and product id check are opened.
                if (!ZalbevanProductAndVendorIds.IsDeviceSupported(hidDevice))
                {
                    continue;
                }

                var detectedHidDevice = new DetectedHidDevice(hidDevice);
                // The open result is ignored, so one failure does not stop the scan or make
                // OnStart fail.
                this.OpenDevice(detectedHidDevice.DeviceId, hidDevice);
            }

            Tracer.Trace("EsdDeviceHandler.OnStart successful");

            return true;
        }

        protected override Boolean OnStop()
        {
            this.hidDeviceList = null;

            Tracer.Trace("EsdDeviceHandler.OnStop successful");
            return true;
        }

        public override void OnDeviceArrived(DeviceArrivedEventArgs e)
        {
            if (!ZalbevanProductAndVendorIds.IsDeviceSupported(e.Device))
            {
                return;
            }

            // Find the HID device with the same device path
            var hidDevice =
                this.hidDeviceList.GetHidDevices().FirstOrDefault(a => a.DevicePath.EqualsNoCase(e.Device.DevicePath));

            if (hidDevice == null)
            {
                Tracer.Error(
                    $"EsdDeviceHandler.OnDeviceArrived unable to find HID device for Device: {e.Device.DevicePath}");
                return;
            }

            this.OpenDevice(e.Device.DeviceId, hidDevice);
        }

        private Boolean OpenDevice(String deviceId, HidDevice hidDevice)
        {
            try
            {
                Tracer.Trace($"EsdDeviceHandler.OpenDevice {deviceId}");
                // The handler passes itself so that the device reports its events back here.
                EsdDevice esdDevice = new EsdDevice(this, deviceId, hidDevice);
                if (!esdDevice.Open())
                {
                    Tracer.Trace("EsdDeviceHandler.OpenDevice Failed to open hid device");
                    return false;
                }

                this.AddDevice(esdDevice);
                Tracer.Trace("EsdDeviceHandler.OpenDevice successful");
                return true;
            }
            catch (System.Exception ex)
            {
                Tracer.Error(ex, "EsdDeviceHandler.OpenDevice failed.");
            }

            return false;
        }
    }
} // end namespace
