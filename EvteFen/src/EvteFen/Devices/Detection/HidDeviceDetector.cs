/*
 * Tracks HID devices through HidSharp's local device list. OnStart records every present device
 * without raising events, then subscribes to the list's Changed event; each change rebuilds the
 * full set of detected devices and hands it to UpdateDevices to reconcile. OnStop unsubscribes and
 * clears the list reference, so it needs a preceding successful OnStart.
 */
namespace EvteFen.Devices.Detection
{
    #region Namespaces

    using System;
    using System.Linq;
    using HidSharp;
    using HidSharp.Utility;

    #endregion

    public class HidDeviceDetector : DeviceDetector
    {
        #region Private Fields

        private DeviceList _hidDeviceList;

        #endregion

        public HidDeviceDetector(INativeApi nativeApi)
            : base(DeviceDetectorType.Hid, nativeApi)
        {
            // HidSharp's own tracing follows the application's tracing setting, read once at
            // construction.
            HidSharpDiagnostics.EnableTracing = Tracer.IsTracingEnabled();
            HidSharpDiagnostics.PerformStrictChecks = false;
        }

        #region Protected Methods

        protected override bool OnStart()
        {
            this._hidDeviceList = DeviceList.Local;

            foreach (var hidDevice in this._hidDeviceList.GetHidDevices())
            {
                Tracer.Trace($"Vid=[{hidDevice.VendorID:X4}] Pid=[{hidDevice.ProductID:X4}] HidDevice=[{hidDevice.DevicePath}]");

                var detectedDevice = new DetectedHidDevice(hidDevice);

                this.AddDevice(detectedDevice);
            }

            // Subscribing after the initial scan means devices present at start are added
            // silently, while later changes raise events.
            this._hidDeviceList.Changed += this.OnDeviceListChanged;

            return true;
        }

        protected override bool OnStop()
        {
            this._hidDeviceList.Changed -= this.OnDeviceListChanged;

            this._hidDeviceList = null;

            return true;
        }

        private void OnDeviceListChanged(Object sender, HidSharp.DeviceListChangedEventArgs e)
        {
            try
            {
                // Select is lazy, so each DetectedHidDevice is created as UpdateDevices enumerates
                // the sequence, and errors from that construction surface inside UpdateDevices and
                // are caught below.
                var hidDevices = this._hidDeviceList.GetHidDevices()
                                                    .Select(hidDevice => new DetectedHidDevice(hidDevice));

                this.UpdateDevices(hidDevices);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failed refresh does not propagate out
                // of the HidSharp event handler.
                Tracer.Error(ex, "EvteFen: OnDeviceListChanged() Exception");
            }
        }

        #endregion
    }
}
