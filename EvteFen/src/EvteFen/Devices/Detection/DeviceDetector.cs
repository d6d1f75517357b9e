/*
 * Base for detectors that keep a DictionaryNoCase map of detected devices keyed by DeviceId and
 * raise arrival and departure events. Start and Stop run the subclass's OnStart and OnStop through
 * Helpers.TryExecuteBooleanFunc, log the outcome and return it. Subclasses can fill the map
 * silently with AddDevice, then pass a complete fresh device list to UpdateDevices, which hands
 * the map, the key selector and the two event senders to UpdateValues.
 */
namespace EvteFen.Devices.Detection
{
    #region Namespaces

    using System;
    using System.Collections.Generic;

    #endregion

    public abstract class DeviceDetector
    {
        #region Public Properties

        protected INativeApi NativeApi { get; }

        public DeviceDetectorType DetectorType { get; }

        public string Name { get; }

        #endregion

        #region Constructors

        public DeviceDetector(DeviceDetectorType detectorType, INativeApi nativeApi)
        {
            this.NativeApi = nativeApi;

            this.DetectorType = detectorType;
            // Name is the runtime type name of the concrete subclass, such as HidDeviceDetector,
            // not DeviceDetector.
            this.Name = this.GetType().Name;
        }

        #endregion

        #region Public Methods

        public bool Start()
        {
            // Start returns false and logs an error whenever the helper returns false for OnStart.
            if (Helpers.TryExecuteBooleanFunc(this.OnStart))
            {
                Tracer.Trace($"{this.DetectorType} Device Detector bound to device port");

                return true;
            }
            else
            {
                Tracer.Error($"EvteFen: [{this.DetectorType}] WARNING - Failed to start device detector");

                return false;
            }
        }

        public bool Stop()
        {
            if (Helpers.TryExecuteBooleanFunc(this.OnStop))
            {
                Tracer.Trace($"{this.DetectorType} Device Detector closed device port");

                return true;
            }
            else
            {
                Tracer.Error($"EvteFen: [{this.DetectorType}] WARNING - Failed to stop device detector");

                return false;
            }
        }

        public IEnumerable<DetectedDevice> GetDevices()
        {
            return this._devices.Values;
        }

        #endregion

        #region Protected Methods

        protected abstract bool OnStart();

        protected abstract bool OnStop();

        protected bool HasDevice(String deviceId)
        {
            return this._devices.ContainsKey(deviceId);
        }

        protected bool TryGetDevice(String deviceId, out DetectedDevice device)
        {
            return this._devices.TryGetValueSafe(deviceId, out device);
        }

        protected void AddDevice(DetectedDevice device)
        {
            // Stores the device under its DeviceId without raising any DeviceArrived event itself.
            this._devices[device.DeviceId] = device;
        }

        protected void RemoveDevice(string deviceId)
        {
            this._devices.Remove(deviceId);
        }

        protected void UpdateDevices(IEnumerable<DetectedDevice> devices)
        {
            // The two lambdas route each difference UpdateValues reports to the matching Send
            // method, which logs the device and raises the event.
            this._devices.UpdateValues(
                devices,
                i => i.DeviceId,
                i => this.SendDeviceArrivedEvent(i),
                i => this.SendDeviceDepartedEvent(i));
        }

        protected void SendDeviceArrivedEvent(DetectedDevice device)
        {
            Tracer.Trace($"Device arrived: {device}");

            // The null-conditional invoke skips the call when nobody is subscribed; handlers run
            // synchronously on the thread that called this method.
            this.DeviceArrived?.Invoke(this, new DeviceArrivedEventArgs(device));
        }

        protected void SendDeviceDepartedEvent(DetectedDevice device)
        {
            Tracer.Trace($"Device departed: {device}");

            this.DeviceDeparted?.Invoke(this, new DeviceDepartedEventArgs(device));
        }

        #endregion

        #region Public Events

        public event EventHandler<DeviceArrivedEventArgs> DeviceArrived;

        public event EventHandler<DeviceDepartedEventArgs> DeviceDeparted;

        #endregion

        #region Private Fields

        private readonly DictionaryNoCase<DetectedDevice> _devices = new DictionaryNoCase<DetectedDevice>();

        private readonly List<String> _hubs = new List<String>();

        #endregion
    }
}
