/*
 * Keeps the set of connected Zalbevan1 devices in step with a device discovery manager and relays
 * their input events. Start hooks the discovery callbacks and then starts discovery. A discovered
 * device is recorded in _discoveryEvents and connected by ConnectDevice, which builds the device
 * and its adapter, opens it, stores it by id, wires its events and raises DeviceConnected. A lost
 * device, or a disconnect reported by its adapter, goes through DisconnectDevice, which drops the
 * device, unwires it, raises DeviceDisconnected, then closes and disposes it. Stop tears down
 * every stored device in the same order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using EvteFen.Devices;
using System.Linq;
using Zalbevan;
using EvteFen.Devices.Zalbevan1Devices;

namespace EvteFen.Devices.Zalbevan1Devices
{
    public class Zalbevan1DeviceManager : EvteFenManagerBase
    {
        /// <summary>
        /// Holds the devices that opened successfully, keyed by the device id from discovery.
        /// </summary>
        private readonly ConcurrentDictionaryNoCase<Zalbevan1Device> _deviceInstances = new ConcurrentDictionaryNoCase<Zalbevan1Device>();
        /// <summary>
        /// Holds the discovery event for each device id. It is used to limit accepted discoveries
        /// and to find the ids of a given media type when discovery stops.
        /// </summary>
        private readonly ConcurrentDictionaryNoCase<DeviceDiscoveryEventArgs> _discoveryEvents = new ConcurrentDictionaryNoCase<DeviceDiscoveryEventArgs>();
        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceButtonEventArgs> ButtonEvent;
        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;
        public DeviceDiscoveryManager DiscoveryManager => this._discoveryManager;
        private readonly DeviceDiscoveryManager _discoveryManager;
        public bool IsStarted
        {
            get => this._isStarted;
            private set => this._isStarted = value;
        }
        private bool _isStarted = false;
        /// <summary>
        /// Only the discovery manager is created here. Nothing is discovered or connected until
        /// Start runs.
        /// </summary>
        public Zalbevan1DeviceManager(INativeApi nativeApi) : base(nativeApi, null)
        {
            this._discoveryManager = new DeviceDiscoveryManager(nativeApi);
        }

        /// <summary>
        /// The discovery handlers are attached before discovery starts, so events raised during
        /// startup are not missed. By default only MIDI discovery is requested.
        /// </summary>
        public void Start(DeviceDiscoveryMediaType mediaTypes = DeviceDiscoveryMediaType.Midi)
        {
            Tracer.Trace("Zalbevan1DeviceManager.Start()");
            this.DiscoveryManager.DiscoveryStopped += this.OnDiscoveryStopped;
            this.DiscoveryManager.DiscoveryEvent += this.OnDiscoveryEvent;
            this.DiscoveryManager.Start(mediaTypes);
            this.IsStarted = true;
            Tracer.Trace("Zalbevan1DeviceManager.Start(): ended");
        }

        /// <summary>
        /// Discovery is stopped first so that no new connections arrive while the stored devices
        /// are being torn down. Each device raises DeviceDisconnected before it is closed and
        /// disposed, and the dictionary is emptied at the end.
        /// </summary>
        public void Stop()
        {
            Tracer.Trace("Zalbevan1DeviceManager.Stop()");
            this.IsStarted = false;
            this.DiscoveryManager.Stop();
            foreach (var device in this._deviceInstances.Values)
            {
                this.DeviceDisconnected?.Invoke(this, new DeviceDisconnectedEventArgs(-1, device.Type, device.DeviceId));
                device.Close();
                device.Dispose();
            }
            this._deviceInstances.Clear();
            Tracer.Trace("Zalbevan1DeviceManager.Stop(): ended");
        }

        public Boolean HasDevices()
        {
            return this._deviceInstances.Count > 0;
        }
        /// <summary>
        /// This overload compares types for exact equality, whereas the filtered EnumerateDevices
        /// and GetDeviceCount use HasFlag.
        /// </summary>
        public Boolean HasDevices(DeviceType deviceType)
        {
            return this._deviceInstances.Values.Any(device => device.Type == deviceType);
        }
        public Zalbevan1Device[] GetDevices()
        {
            // Returns a snapshot array, unlike EnumerateDevices, which returns the live view of
            // the dictionary values.
            return this._deviceInstances.Values.ToArray();
        }
        public IEnumerable<Zalbevan1Device> EnumerateDevices()
        {
            return this._deviceInstances.Values;
        }
        /// <summary>
        /// Because HasFlag is used, a combined mask matches each device whose type is included in
        /// it. For example, with A|B, a device of type A matches because (A|B) &amp; A equals A.
        /// </summary>
        public IEnumerable<Zalbevan1Device> EnumerateDevices(DeviceType deviceType)
        {
            return this._deviceInstances.Values.Where(device => deviceType.HasFlag(device.Type));
        }
        public Int32 GetDeviceCount()
        {
            return this._deviceInstances.Count;
        }
        public Int32 GetDeviceCount(DeviceType deviceType)
        {
            return this._deviceInstances.Values.Count(device => deviceType.HasFlag(device.Type));
        }
        /// <summary>
        /// Combines the types of all stored devices with OR. It yields DeviceType.None when no
        /// devices are stored.
        /// </summary>
        public DeviceType GetDeviceTypes()
        {
            var deviceTypes = DeviceType.None;
            foreach (var device in this._deviceInstances.Values)
            {
                deviceTypes |= device.Type;
            }
            return deviceTypes;
        }
        private void OnDiscoveryEvent(Object sender, DeviceDiscoveryEventArgs e)
        {
            if (e.IsDiscovered)
            {
                // Once one discovery record exists, any further discovered device is ignored with
                // a warning until that record is removed.
                if (this._discoveryEvents.Count >= 1)
                {
                    Tracer.Warning("Zalbevan1DeviceManager: Maximum number of supported Zalbevan Live S reached (8)");
                    return;
                }
                this._discoveryEvents[e.DeviceId] = e;
                this.ConnectDevice(e);
                return;
            }
            // The discovery record is removed before the device is torn down. If no device is
            // stored under that id, DisconnectDevice only logs a warning.
            lock (this._discoveryEvents)
            {
                this._discoveryEvents.TryRemove(e.DeviceId, out _);
            }
            this.DisconnectDevice(e.DeviceId);
        }
        /// <summary>
        /// Returns the opened device, or null on a duplicate id, a failed adapter creation, a
        /// failed Open or an exception. The exception case is logged as a warning only.
        /// </summary>
        private Zalbevan1Device ConnectDevice(DeviceDiscoveryEventArgs discoveryEvent)
        {
            if (this._deviceInstances.ContainsKey(discoveryEvent.DeviceId))
            {
                Tracer.Warning("Zalbevan1DeviceManager: Device found with the same ID: " + discoveryEvent.DeviceId);
                return null;
            }
            try
            {
                Tracer.Trace("Zalbevan1DeviceManager.ConnectDevice(): " + discoveryEvent.DeviceId + ")");
                var device = new Zalbevan1Device(this.NativeApi, discoveryEvent.MediaType, discoveryEvent.DeviceId);
                // The adapter is built from the discovery event's adapter type, with the arguments
                // in this order: device type, device id, connection data, native API. Any result
                // that is not a DeviceAdapter aborts the connection.
                if (!(discoveryEvent.AdapterType.CreateInstance(new Object[] { device.Type, device.DeviceId, discoveryEvent.ConnectionData, this.NativeApi }) is DeviceAdapter adapter))
                {
                    Tracer.Error("Zalbevan1DeviceManager: Unable to create a device adapter!");
                    return null;
                }
                if (!device.Open(adapter))
                {
                    // The device that failed to open is disposed here because it was never stored,
                    // so nothing else would release it.
                    device.Dispose();
                    return null;
                }
                // The device is stored before any handlers are wired, so a disconnect reported by
                // the adapter can find it through TryGetDevice.
                this._deviceInstances.TryAdd(discoveryEvent.DeviceId, device);
                Tracer.Trace("Zalbevan1DeviceManager.ConnectDevice(): DeviceId=" + discoveryEvent.DeviceId + ") success");
                adapter.DeviceDisconnected += this.OnDeviceDisconnected;
                device.ButtonEvent += this.OnDeviceButtonEvent;
                device.EncoderEvent += this.OnDeviceEncoderEvent;
                // Records this device type as the last one seen in the shared settings.
                ZalbevanSettings.Instance.SetLastSeenDevice(device.Type);
                this.DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(-1, device.Type, device.DeviceId));
                return device;
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, "Zalbevan1DeviceManager: Device connection request not expected.");
            }
            return null;
        }
        /// <summary>
        /// Re-raises the device's event with the manager as sender and the arguments unchanged.
        /// </summary>
        private void OnDeviceButtonEvent(Object sender, DeviceButtonEventArgs e)
        {
            this.ButtonEvent?.Invoke(this, e);
        }
        private void OnDeviceEncoderEvent(Object sender, DeviceEncoderEventArgs e)
        {
            this.EncoderEvent?.Invoke(this, e);
        }
        /// <summary>
        /// A disconnect reported by the adapter goes through the same teardown path as a discovery
        /// loss.
        /// </summary>
        private void OnDeviceDisconnected(Object sender, DeviceEventArgs e)
        {
            this.DisconnectDevice(e.DeviceId);
        }
        /// <summary>
        /// Removing the device from the dictionary comes before raising DeviceDisconnected, so
        /// subscribers that query the manager no longer see it. Close and Dispose run last.
        /// </summary>
        public void DisconnectDevice(String deviceId)
        {
            Tracer.Trace("Zalbevan1DeviceManager.DisconnectDevice(): " + deviceId + ")");
            if (!this.TryGetDevice(deviceId, out var device))
            {
                Tracer.Warning("Zalbevan1DeviceManager.DisconnectDevice(): Device not found! DeviceId=" + deviceId + ")");
                return;
            }
            Helpers.IsMacintosh();
            this._deviceInstances.TryRemove(deviceId, out _);
            Tracer.Trace("Zalbevan1DeviceManager: Device disconnected! DeviceId=" + deviceId + ")");
            device.ButtonEvent -= this.OnDeviceButtonEvent;
            device.EncoderEvent -= this.OnDeviceEncoderEvent;
            this.DeviceDisconnected?.Invoke(this, new DeviceDisconnectedEventArgs(-1, device.Type, device.DeviceId));
            device.Close();
            device.Dispose();
            Tracer.Trace("Zalbevan1DeviceManager.DisconnectDevice(): DeviceId=" + deviceId + ") - Success");
        }
        public Boolean TryGetDevice(String deviceId, out Zalbevan1Device device)
        {
            return this._deviceInstances.TryGetValue(deviceId, out device);
        }
        /// <summary>
        /// Returns null, after a trace message, when the id is not stored.
        /// </summary>
        public Zalbevan1Device GetDevice(String deviceId)
        {
            if (this.TryGetDevice(deviceId, out var device))
            {
                return device;
            }
            Tracer.Trace("Zalbevan1DeviceManager.GetDevice(DeviceId=" + deviceId + "): Device not found!");
            return null;
        }
        /// <summary>
        /// Only the discovery records whose media type matches the stopped one are dropped. The ids
        /// are gathered first and removed afterwards. Connected devices stay in _deviceInstances
        /// and are not closed here.
        /// </summary>
        private void OnDiscoveryStopped(Object sender, DeviceDiscoveryManagerEventArgs e)
        {
            Tracer.Trace($"Zalbevan1DeviceManager.OnDiscoveryStopped({e.MediaType})");

            var deviceIds = new List<String>();
            foreach (var keyValuePair in this._discoveryEvents)
            {
                if (keyValuePair.Value.MediaType == e.MediaType)
                {
                    deviceIds.Add(keyValuePair.Key);
                }
            }
            Tracer.Trace($"Zalbevan1DeviceManager: Abruptly removing {deviceIds.Count} device instances ({e.MediaType}).");
            foreach (var deviceId in deviceIds)
            {
                this._discoveryEvents.TryRemove(deviceId, out _);
            }
            Tracer.Trace("Zalbevan1DeviceManager.OnDiscoveryStopped(): End");
        }
    }
}
