/*
 * Tracks devices found by a discovery manager, connects them and reports their lifecycle and input
 * through its own events. Start wires the discovery handlers and starts discovery. A discovery
 * event records the device and connects it, but only while no discovery record exists. A loss
 * event drops the record and disconnects the device. Connecting builds the device, creates its
 * adapter, opens it, stores it by device id and relays its button and encoder events. The
 * disconnect paths are adapter disconnect, discovery loss and Stop, and each raises
 * DeviceDisconnected before closing and disposing the device.
 */
namespace EvteFen.Devices.Zalbevan1Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    public class Zalbevan1DeviceManager : EvteFenManagerBase
    {
        /// <summary>
        /// Created in the constructor from the same native API. Its events are wired in Start.
        /// </summary>
        private readonly DeviceDiscoveryManager discoveryManager;

        private bool isStarted;

        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;

        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

        public event EventHandler<DeviceButtonEventArgs> ButtonEvent;

        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;

        public DeviceDiscoveryManager DiscoveryManager
        {
            get { return this.discoveryManager; }
        }

        public bool IsStarted
        {
            get { return this.isStarted; }
            private set { this.isStarted = value; }
        }

        /// <summary>
        /// Holds only devices whose Open succeeded, keyed by device id. Entries are removed by
        /// DisconnectDevice or cleared by Stop.
        /// </summary>
        private readonly ConcurrentDictionaryNoCase<Zalbevan1Device> devices = new ConcurrentDictionaryNoCase<Zalbevan1Device>();

        /// <summary>
        /// Holds discovery records by device id. Its count gates connecting in OnDiscoveryEvent,
        /// and OnDiscoveryStopped prunes it by media type.
        /// </summary>
        private readonly ConcurrentDictionaryNoCase<DeviceDiscoveryEventArgs> discoveredDevices = new ConcurrentDictionaryNoCase<DeviceDiscoveryEventArgs>();

        public Zalbevan1DeviceManager(INativeApi nativeApi)
            : base(nativeApi, null)
        {
            this.discoveryManager = new DeviceDiscoveryManager(nativeApi);
        }

        /// <summary>
        /// Handlers are attached before discovery starts, so events raised while discovery starts
        /// reach them.
        /// </summary>
        public void Start(DeviceDiscoveryMediaType mediaTypes = DeviceDiscoveryMediaType.Midi)
        {
            Tracer.Trace("Starting Zalbevan1 DeviceManager...");
            this.DiscoveryManager.DiscoveryEvent += this.OnDiscoveryEvent;
            this.DiscoveryManager.DiscoveryStopped += this.OnDiscoveryStopped;
            this.DiscoveryManager.Start(mediaTypes);
            this.IsStarted = true;
            Tracer.Trace("Started Zalbevan1 DeviceManager");
        }

        /// <summary>
        /// Devices are reported, closed and disposed one by one before the dictionary is emptied.
        /// </summary>
        public void Stop()
        {
            Tracer.Trace("Stopping Zalbevan1 DeviceManager...");
            this.IsStarted = false;
            this.DiscoveryManager.Stop();
            foreach (Zalbevan1Device device in this.devices.Values)
            {
                // The -1 first argument is passed the same way at every place this manager raises
                // connect or disconnect events.
                this.DeviceDisconnected?.Invoke(this, new DeviceDisconnectedEventArgs(-1L, device.Type, device.DeviceId));
                device.Close();
                device.Dispose();
            }
            this.devices.Clear();
            Tracer.Trace("Stopped Zalbevan1 DeviceManager");
        }

        public bool HasDevices()
        {
            return this.devices.Count > 0;
        }

        /// <summary>
        /// Uses exact equality, unlike the HasFlag overloads below. With a combined mask A|B this
        /// returns false for a device of type A, while GetDeviceCount(A|B) counts it.
        /// </summary>
        public bool HasDevices(DeviceType deviceType)
        {
            return this.devices.Values.Any(a =>a.Type == deviceType);
        }

        /// <summary>
        /// Copies the current values into a new array.
        /// </summary>
        public Zalbevan1Device[] GetDevices()
        {
            return this.devices.Values.ToArray();
        }

        public IEnumerable<Zalbevan1Device> EnumerateDevices()
        {
            return this.devices.Values;
        }

        public IEnumerable<Zalbevan1Device> EnumerateDevices(DeviceType deviceType)
        {
            // A device matches when its type is included in the mask. A device whose Type is the
            // zero value matches every mask, because HasFlag(0) is true.
            return this.devices.Values.Where(a =>deviceType.HasFlag(a.Type));
        }

        public int GetDeviceCount()
        {
            return this.devices.Count;
        }

        public int GetDeviceCount(DeviceType deviceType)
        {
            return this.devices.Values.Count(a =>deviceType.HasFlag(a.Type));
        }

        /// <summary>
        /// ORs all device types together and returns the zero value when no device is stored.
        /// </summary>
        public DeviceType GetDeviceTypes()
        {
            DeviceType deviceType = default(DeviceType);
            foreach (Zalbevan1Device device in this.devices.Values)
            {
                deviceType |= device.Type;
            }
            return deviceType;
        }

        private void OnDiscoveryEvent(object sender, DeviceDiscoveryEventArgs e)
        {
            if (e.IsDiscovered)
            {
                // A second discovery is logged and ignored while any record exists. The record
                // stays even if ConnectDevice fails, so the gate reopens only on loss or when
                // discovery stops.
                if (this.discoveredDevices.Count < 1)
                {
                    this.discoveredDevices[e.DeviceId] = e;
                    this.ConnectDevice(e);
                    return;
                }
                Tracer.Warning("Multiple devices not supported, ignoring other devices...");
                return;
            }
            else
            {
                lock (this.discoveredDevices)
                {
                    this.discoveredDevices.TryRemove(e.DeviceId, out _);
                }
                // If the device never connected, DisconnectDevice only logs a warning.
                this.DisconnectDevice(e.DeviceId);
            }
        }

        /// <summary>
        /// Returns null for an already-connected id, a failed adapter creation, a failed Open or
        /// any exception. Otherwise it returns the stored device.
        /// </summary>
        private Zalbevan1Device ConnectDevice(DeviceDiscoveryEventArgs discovery)
        {
            Zalbevan1Device device;
            DeviceAdapter deviceAdapter;
            Zalbevan1Device result;
            if (this.devices.ContainsKey(discovery.DeviceId))
            {
                Tracer.Warning("Attempt to connect already connected Zalbevan1 device, ignoring: " + discovery.DeviceId);
                result = null;
            }
            else
            {
                try
                {
                    Tracer.Trace("Connecting to Zalbevan1 device: " + discovery.DeviceId + "...");
                    device = new Zalbevan1Device(base.NativeApi, discovery.MediaType, discovery.DeviceId);
                    // Arguments go in this order: type, id, connection data, native API. The
                    // as-cast yields null when the instance is not a DeviceAdapter.
                    deviceAdapter = (discovery.AdapterType.CreateInstance(new object[]
                    {
                        device.Type,
                        device.DeviceId,
                        discovery.ConnectionData,
                        this.NativeApi
                    }) as DeviceAdapter);
                    if (deviceAdapter == null)
                    {
                        Tracer.Error("Failed to create DeviceAdapter");
                        result = null;
                    }
                    else
                    {
                        if (!device.Open(deviceAdapter))
                        {
                            device.Dispose();
                            result = null;
                        }
                        else
                        {
                            // The device is stored before DeviceConnected is raised, so handlers
                            // of that event can already find it through GetDevice.
                            this.devices.TryAdd(discovery.DeviceId, device);
                            Tracer.Trace("Connected to Zalbevan1 device: " + discovery.DeviceId + ".");
                            // An adapter-level disconnect is routed to DisconnectDevice by id.
                            deviceAdapter.DeviceDisconnected += this.OnDeviceDisconnected;
                            device.ButtonEvent += this.OnDeviceButtonEvent;
                            device.EncoderEvent += this.OnDeviceEncoderEvent;
                            Zalbevan.ZalbevanSettings.Instance.SetLastSeenDevice(device.Type);
                            this.DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(-1L, device.Type, device.DeviceId));
                            result = device;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, "Exception while connecting Zalbevan1 device");
                    result = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Re-raises the event with the manager as sender. The handler is copied to a local first,
        /// so an unsubscribe between the check and the call cannot leave it null.
        /// </summary>
        private void OnDeviceButtonEvent(object sender, DeviceButtonEventArgs e)
        {
            EventHandler<DeviceButtonEventArgs> eventHandler = this.ButtonEvent;
            if (eventHandler == null)
            {
                return;
            }
            eventHandler(this, e);
        }

        private void OnDeviceEncoderEvent(object sender, DeviceEncoderEventArgs e)
        {
            EventHandler<DeviceEncoderEventArgs> eventHandler = this.EncoderEvent;
            if (eventHandler == null)
            {
                return;
            }
            eventHandler(this, e);
        }

        private void OnDeviceDisconnected(object sender, DeviceEventArgs e)
        {
            this.DisconnectDevice(e.DeviceId);
        }

        /// <summary>
        /// The device is removed and unsubscribed before DeviceDisconnected is raised, and closed
        /// only afterwards. Handlers therefore see a device that is no longer listed but not yet
        /// closed. An unknown id only logs a warning.
        /// </summary>
        public void DisconnectDevice(string deviceId)
        {
            Tracer.Trace("Disconnecting device: " + deviceId + "...");
            Zalbevan1Device device;
            if (this.TryGetDevice(deviceId, out device))
            {
                Helpers.IsMacintosh();
                this.devices.TryRemove(deviceId, out _);
                Tracer.Trace("Removed device: " + deviceId + "...");
                device.ButtonEvent -= this.OnDeviceButtonEvent;
                device.EncoderEvent -= this.OnDeviceEncoderEvent;
                this.DeviceDisconnected?.Invoke(this, new DeviceDisconnectedEventArgs(-1L, device.Type, device.DeviceId));
                device.Close();
                device.Dispose();
                Tracer.Trace("Disconnected device: " + deviceId + "...");
                return;
            }
            Tracer.Warning("Attempt to disconnect missing device: " + deviceId + "...");
        }

        public bool TryGetDevice(string deviceId, out Zalbevan1Device device)
        {
            return this.devices.TryGetValue(deviceId, out device);
        }

        /// <summary>
        /// Returns null and writes a trace when the id is not stored.
        /// </summary>
        public Zalbevan1Device GetDevice(string deviceId)
        {
            Zalbevan1Device device;
            if (this.TryGetDevice(deviceId, out device))
            {
                return device;
            }
            Tracer.Trace("Device not found: " + deviceId);
            return null;
        }

        /// <summary>
        /// Ids are gathered first and removed in a second loop, so the dictionary is not changed
        /// while it is being enumerated. Only discovery records of the stopped media type are
        /// dropped. Connected devices stay connected, and the single-device gate reopens.
        /// </summary>
        private void OnDiscoveryStopped(object sender, DeviceDiscoveryManagerEventArgs e)
        {
            Tracer.Trace("Zalbevan1 discovery stopped, " + e.MediaType + ".");
            List<string> deviceIds = new List<string>();
            foreach (KeyValuePair<string, DeviceDiscoveryEventArgs> keyValuePair in this.discoveredDevices)
            {
                if (keyValuePair.Value.MediaType == e.MediaType)
                {
                    deviceIds.Add(keyValuePair.Key);
                }
            }
            Tracer.Trace(string.Concat(new object[]
            {
                deviceIds.Count,
                " devices of type ",
                e.MediaType,
                "."
            }));
            foreach (string key in deviceIds)
            {
                this.discoveredDevices.TryRemove(key, out _);
            }
            Tracer.Trace("Device discovery, stopped...");
        }
    }
}
