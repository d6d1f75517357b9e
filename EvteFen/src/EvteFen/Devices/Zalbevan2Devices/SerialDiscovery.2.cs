/*
 * Tracks USB serial devices and raises discovery events when matching ones appear or disappear.
 * OnStart gets a native USB event source, runs a first scan, subscribes to connect and disconnect
 * notifications and starts a five-second timer. Each of these triggers schedules ProcessDevices on
 * a background task. ProcessDevices compares a fresh device snapshot with _serialUsbDevices, the
 * shared map of devices already reported, and sends one event for each change. A lock with a short
 * wait lets only one scan run at a time, and a busy flag makes the running scan repeat when
 * another trigger was turned away.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    public class SerialDiscovery : DeviceDiscovery
    {
        private INativeUsbEvents _nativeUsbEvents;
        /// <summary>
        /// Devices already reported as connected, keyed by GetDeviceId; it is read and changed only
        /// while _syncRoot is held.
        /// </summary>
        private readonly DictionaryNoCase<NativeUsbDevice> _serialUsbDevices = new DictionaryNoCase<NativeUsbDevice>();
        private readonly Object _syncRoot = new Object();
        /// <summary>
        /// Set when a scan cannot get the lock, so that the scan holding the lock runs one more
        /// pass before it leaves.
        /// </summary>
        private readonly ThreadSafeBoolean _discoveryOnBusy = new ThreadSafeBoolean();
        private readonly System.Timers.Timer _timer = new System.Timers.Timer();

        public SerialDiscovery(INativeApi nativeApi) : base(DeviceDiscoveryMediaType.Usb, typeof(SerialAdapter), nativeApi)
        {
            // Rescans every 5000 ms, separately from the native connect and disconnect
            // notifications.
            this._timer.Interval = 5000;
        }

        protected override void OnStart()
        {
            // Removes any earlier timer handler and native subscription first, so a repeated start
            // doesn't attach handlers twice.
            this.OnStop();
            if (this._nativeUsbEvents == null)
            {
                this._nativeUsbEvents = this._nativeApi.GetNativeUsbEvents();
                // This first scan is scheduled before handlers are attached, so devices present at
                // start are reported without waiting for an event.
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
            if (this._nativeUsbEvents != null)
            {
                this._nativeUsbEvents.StopListening();
                this._nativeUsbEvents.DeviceConnected -= this.OnDeviceConnected;
                this._nativeUsbEvents.DeviceDisconnected -= this.OnDeviceDisconnected;
                this._nativeUsbEvents.Dispose();
                this._nativeUsbEvents = null;
            }
        }

        private void OnTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            this._timer.Enabled = false;
            this.ProcessDevicesAsync();
            this._timer.Enabled = true;
        }

        private void OnDeviceConnected(String portName, Int32 vid, Int32 pid)
        {
            Tracer.Trace($"{nameof(this.OnDeviceConnected)} \"{portName}\"");
            // The port, vid and pid are only traced; any notification triggers a full rescan
            // instead of handling just this device.
            this.ProcessDevicesAsync();
        }

        private void OnDeviceDisconnected(String portName, Int32 vid, Int32 pid)
        {
            Tracer.Trace($"{nameof(this.OnDeviceDisconnected)} \"{portName}\"");
            this.ProcessDevicesAsync();
        }

        private void ProcessDevicesAsync() => Helpers.StartNewTask(this.ProcessDevices, TaskCreationOptions.RunContinuationsAsynchronously);

        private void ProcessDevices()
        {
            // Waits at most 100 ms for a running scan; on timeout it skips the scan and sets the
            // busy flag at the end instead.
            if (Monitor.TryEnter(this._syncRoot, 100))
            {
                try
                {
                    while (true)
                    {
                        // A null source (after OnStop) or an empty list gives an empty snapshot,
                        // so every tracked device is then reported as removed.
                        var devices = this._nativeUsbEvents?.GetSerialUsbDevices();

                        // ToDictionary throws if two devices produce the same id; the catch below
                        // logs it and the pass ends with no removal events.
                        DictionaryNoCase<NativeUsbDevice> newSerialUsbDevices = devices.IsNullOrEmpty()
                            ? new DictionaryNoCase<NativeUsbDevice>()
                            : new DictionaryNoCase<NativeUsbDevice>(devices.ToDictionary(this.GetDeviceId, a => a));

                        var removedDevices = new List<String>();
                        newSerialUsbDevices.ForEach((key, value) =>
                        {
                            // Only devices with a port name that pass the Zalbevan2 or IxtelinDeck
                            // check are added; already tracked keys are skipped, so each device is
                            // announced once.
                            if (!String.IsNullOrEmpty(value.SerialPortName))
                            {
                                if (!this._serialUsbDevices.ContainsKey(key))
                                {
                                    if (value.IsZalbevan2Device() || value.IsIxtelinDeckDevice())
                                    {
                                        Tracer.Trace($"{nameof(this.ProcessDevices)} New device connected. Vid: 0x{value.Vid}, Pid: 0x{value.Pid}, PortName: \"{key}\"");
                                        this._serialUsbDevices[key] = value;
                                        this.SendDiscoveryEvent(true, key, value.SerialPortName);
                                    }
                                }
                            }
                        });

                        // Missing keys are collected first, because removing entries from
                        // _serialUsbDevices while enumerating it would throw.
                        foreach (var item in this._serialUsbDevices)
                        {
                            if (!newSerialUsbDevices.TryGetValue(item.Key, out _))
                            {
                                removedDevices.Add(item.Key);
                            }
                        }

                        foreach (var portName in removedDevices)
                        {
                            if (this._serialUsbDevices.TryGetValue(portName, out var value))
                            {
                                Tracer.Trace($"{nameof(this.ProcessDevices)} Device disconnected. Vid: 0x{value.Vid}, Pid: 0x{value.Pid}, PortName: \"{portName}\"");
                                this._serialUsbDevices.Remove(portName);
                                this.SendDiscoveryEvent(false, portName, value.SerialPortName);
                            }
                        }

                        // A trigger refused during this pass set the flag; clearing it and looping
                        // ensures that trigger's change is still picked up.
                        if (this._discoveryOnBusy.Get() == false)
                        {
                            break;
                        }
                        Tracer.Warning($"{nameof(this.ProcessDevices)} Rerun discovery");
                        this._discoveryOnBusy.Set(false);
                    }
                    return; // Exit TryEnter
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, $"{nameof(this.ProcessDevices)} exception");
                    return; // Exit TryEnter
                }
                finally
                {
                    Monitor.Exit(this._syncRoot);
                }
            }
            Tracer.Warning($"{nameof(this.ProcessDevices)} Check discovery: Device is on bus, restart discovery");
            this._discoveryOnBusy.Set(true);
        }

        /// <summary>
        /// For example, port "COM3" with DeviceId "7" gives the key "COM3.7", so the same device on
        /// another port counts as a separate entry.
        /// </summary>
        private String GetDeviceId(NativeUsbDevice device) => $"{device.SerialPortName}.{device.DeviceId}";
    }
}
