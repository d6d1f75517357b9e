/*
 * Keeps a map of connected devices by device id. A device is opened when it connects and closed
 * and disposed when it disconnects or when Stop runs. Each connect or disconnect attempt raises
 * the matching event when it succeeds, and always clears the cached per-type license results, so
 * cached answers never outlive a change to the device set. Button, encoder and redraw inputs go to
 * the device whose id matches. Button and encoder inputs are then raised again as manager events,
 * and inputs for unknown ids are dropped. Start and Stop bracket the block message handler's run;
 * Stop halts the handler before tearing down every tracked device.
 */
namespace EvteFen.Devices.Zalbevan3Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    public class Zalbevan3DeviceManager : EvteFenManagerBase
    {
        /// <summary>
        /// Entries are added only after a device's Open succeeds, and removed on disconnect or by
        /// the clear in Stop.
        /// </summary>
        private readonly ConcurrentDictionaryNoCase<Zalbevan3Device> _devices;

        /// <summary>
        /// Per-type results filled lazily by IsDeviceLicensed. Both outcomes are stored, and the
        /// whole cache is wiped in the finally of every connect and disconnect attempt, successful
        /// or not.
        /// </summary>
        private readonly ConcurrentDictionary<DeviceType, Boolean> _licensedDevices;

        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceButtonEventArgs> ButtonEvent;
        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;

        public event EventHandler<DeviceResetRequestedEventArgs> DeviceResetRequested;
        public event EventHandler<PageChangedEventArgs> PageChanged;
        public event EventHandler<ControlAssignmentChangedEventArgs> ControlAssignmentChanged;
        public event EventHandler<ApplicationListChangedEventArgs> ApplicationListChanged;

        public Boolean IsStarted { get; private set; }

        public BlockMessageHandler BlockMessageHandler { get; }

        public Zalbevan3DeviceManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
            this._devices = new ConcurrentDictionaryNoCase<Zalbevan3Device>();
            this._licensedDevices = new ConcurrentDictionary<DeviceType, Boolean>();

            this.BlockMessageHandler = new BlockMessageHandler(this.NativeApi, evteFen, this);
        }

        public void Start()
        {
            Tracer.Trace("DeviceManager.Start");
            this.BlockMessageHandler.Start();

            this.IsStarted = true;

            Tracer.Trace("DeviceManager.Start end");
        }

        public void Stop()
        {
            Tracer.Trace("DeviceManager.Stop");

            // Cleared before the handler stops, the reverse of Start, where the flag is set only
            // after the handler has started.
            this.IsStarted = false;

            this.BlockMessageHandler.Stop();

            foreach (Zalbevan3Device device in this._devices.Values)
            {
                // Raised before Close and Dispose, so subscribers run while the device object has
                // not yet been closed.
                this.DeviceDisconnected?.Invoke(this, new DeviceDisconnectedEventArgs(-1, device.Type, device.DeviceId));

                device.Close();
                device.Dispose();
            }

            // Entries are removed in one step after the loop has closed and disposed each device
            // it visited.
            this._devices.Clear();

            Tracer.Trace("DeviceManager.Stop end");
        }

        public Boolean HasDevices() => this._devices.Count > 0;

        /// <summary>
        /// Compares types for equality, while the overloads below treat the argument as a flag set:
        /// with A|B passed, those match devices of type A or B, but this matches only a device
        /// whose type is exactly A|B.
        /// </summary>
        public Boolean HasDevices(DeviceType deviceType) => this._devices.Values.Any(a => a.Type == deviceType);

        public Zalbevan3Device[] GetDevices() => this._devices.Values.ToArray();

        public IEnumerable<Zalbevan3Device> EnumerateDevices() => this._devices.Values;

        public IEnumerable<Zalbevan3Device> EnumerateDevices(DeviceType deviceType) => this._devices.Values.Where(a => deviceType.HasFlag(a.Type));

        public Int32 GetDeviceCount() => this._devices.Count;

        public Int32 GetDeviceCount(DeviceType deviceType) => this._devices.Values.Count(a => deviceType.HasFlag(a.Type));

        public Boolean TryGetDevice(String deviceId, out Zalbevan3Device device) => this._devices.TryGetValue(deviceId, out device);

        /// <summary>
        /// Returns null instead of throwing for an unknown id, after tracing that id.
        /// </summary>
        public Zalbevan3Device GetDevice(String deviceId)
        {
            if (this.TryGetDevice(deviceId, out Zalbevan3Device device))
            {
                return device;
            }

            Tracer.Trace("No such device: " + deviceId);
            return null;
        }

        /// <summary>
        /// ORs together the types of all connected devices; for example, types 1 and 4 give 5, and
        /// with no devices the result stays 0.
        /// </summary>
        public DeviceType GetDeviceTypes()
        {
            DeviceType result = 0;

            foreach (Zalbevan3Device device in this._devices.Values)
            {
                result |= device.Type;
            }
            return result;
        }

        /// <summary>
        /// Returns true only when the id is new, the model maps to a supported type, Open succeeds
        /// and the add succeeds. Every other path, including a caught exception, traces and returns
        /// false without raising DeviceConnected.
        /// </summary>
        public Boolean ConnectDevice(String deviceId, String deviceModel, String firmwareVersion, String serialNumber)
        {
            try
            {
                Tracer.Trace($"DeviceManager.ConnectDevice: DeviceId: {deviceId} serialNumber={serialNumber}");

                if (this._devices.ContainsKey(deviceId))
                {
                    Tracer.Error("Device is already connected");
                    return false;
                }

                if (!SupportedDevices.TryGetAvailableDeviceType(deviceModel, out DeviceType deviceType))
                {
                    Tracer.Error("Device model is not supported: " + deviceModel);
                    return false;
                }

                var device = new Zalbevan3Device(deviceType, deviceId, deviceModel, firmwareVersion, serialNumber);
                // The device is opened before it is added, so the map holds only devices whose
                // Open succeeded.
                if (!device.Open())
                {
                    return false;
                }

                // Guards against another caller having added the same id after the ContainsKey
                // check above.
                if (!this._devices.TryAdd(device.DeviceId, device))
                {
                    Tracer.Error("Unable to add device to collection of connected devices");
                    return false;
                }

                this.DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(-1, device.Type, device.DeviceId));
                Tracer.Trace($"DeviceManager.ConnectDevice: {device.DeviceId} end");
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "An exception occurred while opening device");
                return false;
            }
            finally
            {
                // Runs on success, failure and exception alike, so a changed device set never
                // leaves stale license answers behind.
                this._licensedDevices.Clear();
            }

            return true;
        }

        public Boolean DisconnectDevice(String deviceId)
        {
            Zalbevan3Device device = null;

            try
            {
                Tracer.Trace("DeviceManager.DisconnectDevice: DeviceId: " + deviceId);

                // An unknown id returns false without raising any event or touching the map.
                if (!this.TryGetDevice(deviceId, out device))
                {
                    //  Connected device had different device id before
                    Tracer.Trace("Reconnected USB device has a different device id. Retrying to reconnect websocket connection.");
                    return false;
                }

                // A failed removal is only traced; the event, Close and Dispose still run and the
                // method still returns true.
                if (!this._devices.TryRemove(deviceId, out _))
                {
                    Tracer.Error("Unable to remove device from collection of connected devices");
                }

                this.DeviceDisconnected?.Invoke(this, new DeviceDisconnectedEventArgs(-1, device.Type, device.DeviceId));

                device.Close();
                device.Dispose();

                Tracer.Trace("DeviceManager.DisconnectDevice " + deviceId + " end");
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "An exception occurred while disconnecting the device");
                return false;
            }
            finally
            {
                this._licensedDevices.Clear();
            }

            return true;
        }

        /// <summary>
        /// Answers from the cache when it can. Otherwise a type counts as licensed when
        /// SupportedDevices has a model for it, and the answer is stored until the next connect or
        /// disconnect clears the cache.
        /// </summary>
        private Boolean IsDeviceLicensed(DeviceType a)
        {
            if (this._licensedDevices.TryGetValue(a, out var isSupported))
            {
                return isSupported;
            }

            if (SupportedDevices.TryGetDeviceModel(a, out var deviceModel))
            {
                this._licensedDevices[a] = true;
                return true;
            }

            this._licensedDevices[a] = false;
            return false;
        }

        /// <summary>
        /// The device handles the input before subscribers see it; an id not in the map drops the
        /// input silently.
        /// </summary>
        public void ProcessButtonEvent(DeviceButtonEventArgs e)
        {
            if (this.TryGetDevice(e.DeviceId, out Zalbevan3Device device))
            {
                device.OnButtonEventReceived(e);
                this.ButtonEvent?.Invoke(this, e);
            }
        }

        public void ProcessEncoderEvent(DeviceEncoderEventArgs e)
        {
            if (this.TryGetDevice(e.DeviceId, out Zalbevan3Device device))
            {
                device.OnEncoderEventReceived(e);
                this.EncoderEvent?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Unlike button and encoder input, a redraw request is passed only to the device and
        /// raises no manager event.
        /// </summary>
        public void ProcessDeviceRedrawRequest(DeviceRedrawRequestedEventArgs e)
        {
            if (this.TryGetDevice(e.DeviceId, out Zalbevan3Device device))
            {
                device.OnDeviceRedrawRequested(e);
            }
        }

        /// <summary>
        /// Raises the manager event with the arguments unchanged and does no device lookup, as the
        /// three forwarders below also do.
        /// </summary>
        public void OnDeviceResetRequested(DeviceResetRequestedEventArgs eventArgs)
        {
            this.DeviceResetRequested?.Invoke(this, eventArgs);
        }

        public void OnPageChanged(PageChangedEventArgs eventArgs)
        {
            this.PageChanged?.Invoke(this, eventArgs);
        }

        public void OnControlAssignmentChanged(ControlAssignmentChangedEventArgs eventArgs)
        {
            this.ControlAssignmentChanged?.Invoke(this, eventArgs);
        }

        public void OnApplicationListChanged(ApplicationListChangedEventArgs eventArgs)
        {
            this.ApplicationListChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// For an unknown id, deviceType is set to 0 and false is returned.
        /// </summary>
        public Boolean TryGetDeviceType(String deviceId, out DeviceType deviceType)
        {
            if (this.TryGetDevice(deviceId, out Zalbevan3Device device))
            {
                deviceType = device.Type;
                return true;
            }

            deviceType = 0;
            return false;
        }
    }
}
