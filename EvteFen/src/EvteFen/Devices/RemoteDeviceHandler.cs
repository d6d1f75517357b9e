/*
 * Keeps a map of open remote devices keyed by device id and raises connect, disconnect, button and
 * encoder events for them. Start and Stop run the subclass hooks OnStart and OnStop and log under
 * the runtime type name. Subclasses call AddDevice once a device is open. A departure removes the
 * device, closes it and reports a disconnect. Button and encoder events reach subscribers only
 * while their device id is in the map, and every event is raised through Helpers.BeginInvoke.
 */
namespace EvteFen.Devices
{
    using System;
    using EvteFen.Devices.Detection;
    using EvteFen.Devices.Zalbevan3Devices;

    public abstract class RemoteDeviceHandler : IRemoteDeviceEventHandler
    {
        public event EventHandler<RemoteDeviceConnectedEventArgs> DeviceConnected;

        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

        public event EventHandler<DeviceButtonEventArgs> ButtonEvent;

        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;

        private readonly String logName;

        private readonly ConcurrentDictionaryNoCase<RemoteDevice> devices = new ConcurrentDictionaryNoCase<RemoteDevice>();

        public RemoteDeviceHandler()
        {
            // The log name follows the concrete subclass, for example EsdDeviceHandler.
            this.logName = this.GetType().Name;
        }

        public Boolean Start()
        {
            if (!Helpers.TryExecuteBooleanFunc(this.OnStart))
            {
                Tracer.Error($"{this.logName}.Start -> OnStart failed");
                return false;
            }

            Tracer.Trace($"{this.logName}.Start successful");
            return true;
        }

        protected virtual Boolean OnStart() => true;

        public Boolean Stop()
        {
            // Stop leaves the device map untouched, so registered devices stay in it.
            if (!Helpers.TryExecuteBooleanFunc(this.OnStop))
            {
                Tracer.Error($"{this.logName}.Stop OnStop failed");
                return false;
            }

            Tracer.Trace($"{this.logName}.Stop successful");
            return true;
        }

        protected virtual Boolean OnStop() => true;

        public virtual void OnDeviceArrived(DeviceArrivedEventArgs e)
        {
        }

        public virtual void OnDeviceDeparted(DeviceDepartedEventArgs e)
        {
            // RemoveDevice ignores the departure of an id that is not in the map.
            this.RemoveDevice(e.Device.DeviceId);
        }

        protected void AddDevice(RemoteDevice device)
        {
            // A duplicate id keeps the existing entry and raises no connect event.
            var added = this.devices.TryAdd(device.DeviceId, device);
            if (!added)
            {
                return;
            }

            // The delegate is copied so that a concurrent unsubscribe cannot null it between the
            // check and the call.
            var eventHandler = this.DeviceConnected;
            if (eventHandler == null)
            {
                return;
            }

            // Every device is reported as Zalbevan3 whatever subclass opened it.
            Helpers.BeginInvoke(eventHandler, this, new RemoteDeviceConnectedEventArgs(-1, DeviceType.Zalbevan3, device.DeviceId, device.DeviceModel, device.FirmwareVersionString, device.SerialNumberString));
        }

        protected void RemoveDevice(String deviceId)
        {
            var removed = this.devices.TryRemove(deviceId, out var device);
            if (!removed)
            {
                return;
            }

            // The device leaves the map before it is closed, so any events it raises later fail
            // the routing check and are dropped.
            device.Close();

            var eventHandler = this.DeviceDisconnected;
            if (eventHandler == null)
            {
                return;
            }

            // The disconnect also reports the Zalbevan3 type with a timestamp of -1.
            Helpers.BeginInvoke(eventHandler, this, new DeviceDisconnectedEventArgs(-1, DeviceType.Zalbevan3, device.DeviceId));
        }

        public void InvokeButtonEvent(DeviceButtonEventArgs e)
        {
            // Route only to known devices
            if (!this.devices.ContainsKey(e.DeviceId))
            {
                return;
            }

            var eventHandler = this.ButtonEvent;
            if (eventHandler == null)
            {
                return;
            }

            Helpers.BeginInvoke(eventHandler, this, e);
        }

        public void InvokeEncoderEvent(DeviceEncoderEventArgs e)
        {
            // This is the same routing check as for button events.
            if (!this.devices.ContainsKey(e.DeviceId))
            {
                return;
            }

            var eventHandler = this.EncoderEvent;
            if (eventHandler == null)
            {
                return;
            }

            Helpers.BeginInvoke(eventHandler, this, e);
        }
    } // end class
} // end namespace
