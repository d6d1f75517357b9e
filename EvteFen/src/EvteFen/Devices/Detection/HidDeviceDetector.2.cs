/*
 * Detects HID devices through HidSharp's local DeviceList. OnStart adds every HID device already
 * present without raising events, then subscribes to Changed. Each change re-reads the full device
 * list and hands it to UpdateDevices for reconciliation. OnStop unsubscribes and drops the list
 * reference.
 */
namespace EvteFen.Devices.Detection;

using System.Diagnostics.Tracing;

using HidSharp;
using HidSharp.Utility;

public class HidDeviceDetector : DeviceDetector
{
    private DeviceList _list;

    public HidDeviceDetector(INativeApi nativeApi) : base(DeviceDetectorType.Hid, nativeApi)
    {
        // HidSharp's own tracing follows whether the application's tracer is enabled.
        HidSharpDiagnostics.EnableTracing = Tracer.IsTracingEnabled();
        HidSharpDiagnostics.PerformStrictChecks = false;
    }

    protected override Boolean OnStart()
    {
        _list = DeviceList.Local;

        foreach (var device in _list.GetHidDevices())
        {
            Tracer.Trace($"R>%q*,!^{device.VendorID:X4}:{device.ProductID:X4} @{device.DevicePath}");

            var detectedDevice = new DetectedHidDevice(device);
            AddDevice(detectedDevice);
        }

        _list.Changed += OnDeviceListChanged;

        return true;
    }

    protected override Boolean OnStop()
    {
        _list.Changed -= OnDeviceListChanged;

        _list = null;

        return true;
    }

    private void OnDeviceListChanged(Object sender, DeviceListChangedEventArgs e)
    {
        try
        {
            // Select is lazy, so the devices are enumerated inside UpdateDevices and any exception
            // from that enumeration is also caught below.
            var devices = _list.GetHidDevices().Select(static x => new DetectedHidDevice(x));
            UpdateDevices(devices);
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "JlyzCDmp*X-6.G2qg@9/cv1i[aZa9`L>y");
        }
    }
}
