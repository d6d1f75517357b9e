/*
 * Keeps a live list of serial USB devices and raises a discovery event when a matching device
 * appears or disappears. OnStart subscribes to native USB connect and disconnect events and starts
 * a 500 ms timer. Each event or tick queues ProcessDevices on a long-running task, which compares
 * a fresh snapshot with the known set. A single lock lets only one pass run at a time. A trigger
 * that arrives while a pass is running sets a busy flag, and the running pass then repeats.
 */
namespace EvteFen.Devices.Zalbevan2Devices;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public class SerialDiscovery : DeviceDiscovery
{
    private INativeUsbEvents _nativeUsbEvents;
    /// <summary>
    /// Devices already announced, keyed by GetDeviceId; read and changed only inside ProcessDevices
    /// while _lock is held.
    /// </summary>
    private readonly DictionaryNoCase<NativeUsbDevice> _devices = new DictionaryNoCase<NativeUsbDevice>();
    private readonly Object _lock = new Object();
    private readonly ThreadSafeBoolean _busy = new ThreadSafeBoolean();
    private readonly System.Timers.Timer _timer = new System.Timers.Timer();

    public SerialDiscovery(INativeApi nativeApi)
        : base(DeviceDiscoveryMediaType.Application, typeof(SerialAdapter), nativeApi)
    { 
        this._timer.Interval = 500.0;
    }

    protected override void OnStart()
    {
        // Stopping first keeps a repeated start from attaching the timer handler twice or leaving
        // an old event source listening.
        this.OnStop();

        if (this._nativeUsbEvents is null)
        {
            // Get the device class driver
            this._nativeUsbEvents = this._nativeApi.GetNativeUsbEvents();
            // Runs an initial scan so devices that are already plugged in are reported without
            // waiting for an event.
            this.ProcessDevicesAsync();
            this._nativeUsbEvents.DeviceConnected += this.OnDeviceConnected;
            this._nativeUsbEvents.DeviceDisconnected += this.OnDeviceDisconnected;
            this._nativeUsbEvents.StartListening();
        }

        this._timer.Elapsed += this.OnTimerElapsed;
        this._timer.Enabled = true;
    }

    protected override void OnStop()
    {
        this._timer.Enabled = false;
        this._timer.Elapsed -= this.OnTimerElapsed;
        if (this._nativeUsbEvents is not null)
        {
            this._nativeUsbEvents.StopListening();
            this._nativeUsbEvents.DeviceConnected -= this.OnDeviceConnected;
            this._nativeUsbEvents.DeviceDisconnected -= this.OnDeviceDisconnected;
            this._nativeUsbEvents.Dispose();

            this._nativeUsbEvents = null;
        }
    }

    /// <summary>
    /// Rescans every tick whether or not a USB event fired.
    /// </summary>
    private void OnTimerElapsed(Object sender, System.Timers.ElapsedEventArgs e)
    {
        this._timer.Enabled = false;
        this.ProcessDevicesAsync();
        this._timer.Enabled = true;
    }

    private void OnDeviceConnected(String path, Int32 vendorId, Int32 productId)
    {
        Tracer.Trace($"OnDeviceConnected: {path}");
        this.ProcessDevicesAsync();
    }

    private void OnDeviceDisconnected(String path, Int32 vendorId, Int32 productId)
    {
        Tracer.Trace($"OnDeviceDisconnected: {path}");
        this.ProcessDevicesAsync();
    }

    private void ProcessDevicesAsync()
    {
        Helpers.StartNewTask(this.ProcessDevices, TaskCreationOptions.LongRunning);
    }

    private void ProcessDevices()
    {
        var lockTaken = false;
        // The lock is skipped if it cannot be taken within the timeout. The early return sits
        // before the try, so Exit in the finally only runs when the lock is actually held.
        System.Threading.Monitor.TryEnter(this._lock, 0x13, ref lockTaken);
        if (lockTaken == false)
        {
            Tracer.Warning("Serial device discovery is busy");
            // Tells the pass that holds the lock to run once more, so this trigger is not lost.
            this._busy.Set(true);
            return;
        }

        try
        {
            while (true)
            {
                // After OnStop the source is null, which yields an empty map, so the next pass
                // removes every known device. Duplicate ids make ToDictionary throw, which ends
                // the pass in the catch below.
                var deviceArray = this._nativeUsbEvents?.GetSerialUsbDevices();
                var devices = deviceArray.IsNullOrEmpty() ? new DictionaryNoCase<NativeUsbDevice>() : new DictionaryNoCase<NativeUsbDevice>(deviceArray.ToDictionary(a => this.GetDeviceId(a), a => a));
                devices.ForEach(this.OnDevice);

                // Determine newly removed devices
                var removeIds = new System.Collections.Generic.List<string>();
                // Ids are collected first because removing entries from _devices while enumerating
                // it would break the enumeration.
                foreach (var old in this._devices)
                {
                    if (devices.TryGetValue(old.Key, out var device) == false)
                    {
                        removeIds.Add(old.Key);
                    }
                }

                foreach (var id in removeIds)
                {
                    if (this._devices.TryGetValue(id, out var device) == false)
                    {
                        continue;
                    }

                    Tracer.Trace($"VID: {device.Vid}  PID: {device.Pid}  Remove device '{id}'\n");
                    this._devices.Remove(id);
                    this.SendDiscoveryEvent(false, id, device.SerialPortName);
                }

                // If triggers arrived mid-pass, the busy flag is cleared and the loop rescans;
                // otherwise the pass ends.
                if (this._busy.Get() == false)
                {
                    break;
                }

                Tracer.Warning("Serial device discovery was busy, will process again");
                this._busy.Set(false);
            }
        }
        catch (Exception exception)
        {
            Tracer.Warning(exception, "Exception in serial device discovery");
        }
        finally
        {
            System.Threading.Monitor.Exit(this._lock);
        }
    }

    /// <summary>
    /// For example, port "COM3" with DeviceId "5" gives "COM3_5", so the same device on another
    /// port counts as a new device.
    /// </summary>
    private String GetDeviceId(NativeUsbDevice device) => device.SerialPortName + "_" + device.DeviceId;

    /// <summary>
    /// Adds only devices that have a port name, are not yet known and pass either type check. Known
    /// ids are ignored, so each device is announced once until it is removed.
    /// </summary>
    private void OnDevice(String id, NativeUsbDevice device)
    {
        // Probe the device
        if (device.SerialPortName.IsNullOrEmpty() == false)
        {
            if (this._devices.ContainsKey(id) == false)
            {
                if (device.IsZalbevan2Device() == true
                    || device.IsIxtelinDeckDevice() == true)
                {
                    Tracer.Trace($"VID: {device.Vid}  PID: {device.Pid}  Add device '{id}'\n");
                    this._devices[id] = device;
                    this.SendDiscoveryEvent(true, id, device.SerialPortName);
                }
            }
        }
    }
}
