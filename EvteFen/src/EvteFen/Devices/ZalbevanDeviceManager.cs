/*
 * Combines three device sub-managers into one view: it forwards their connect and disconnect
 * events, keeps a count of connected devices per device type and resets the idle timer on button,
 * encoder and touch input. Start subscribes the handlers and rebuilds the counts from the current
 * devices, and Stop unsubscribes them, so counts and events only change while running. The
 * per-type counts are written by the connect and disconnect handlers and read by
 * EnumerateDeviceTypes. Lookups, enumerations and totals ask the sub-managers directly, always in
 * the order 1, 2, 7.
 */
using System;
using System.Collections.Generic;
using EvteFen.Devices.Zalbevan1Devices;
using EvteFen.Devices.Zalbevan2Devices;
using EvteFen.Devices.Zalbevan7Devices;

namespace EvteFen.Devices
{
    public class ZalbevanDeviceManager : EvteFenManagerBase
    {
        private Boolean _running = false;
        /// <summary>
        /// Maps each device type to how many devices of that type are connected; a type only stays
        /// as a key while its count is at least 1.
        /// </summary>
        private readonly Dictionary<DeviceType, Int32> _connectedDeviceTypes = new Dictionary<DeviceType, Int32>();
        private readonly Zalbevan1DeviceManager deviceManager1;
        private readonly Zalbevan2DeviceManager deviceManager2;
        private readonly Zalbevan7DeviceManager deviceManager7;

        public Zalbevan1DeviceManager DeviceManager1 => this.deviceManager1;
        public Zalbevan2DeviceManager DeviceManager2 => this.deviceManager2;
        public Zalbevan7DeviceManager DeviceManager7 => this.deviceManager7;

        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

        /// <summary>
        /// The three sub-managers are read from the EvteFen instance once here and kept in readonly
        /// fields, so later Start and Stop calls subscribe to and unsubscribe from the same
        /// objects.
        /// </summary>
        public ZalbevanDeviceManager(INativeApi nativeApi, EvteFen evteFen) : base(nativeApi, evteFen)
        {
            this.deviceManager1 = this.EvteFen.EvteFen1.DeviceManager;
            this.deviceManager2 = this.EvteFen.EvteFen2.DeviceManager;
            this.deviceManager7 = this.EvteFen.Zalbevan7DeviceManager;
        }

        /// <summary>
        /// Starts the component initialization.
        /// </summary>
        /// <returns>True if async initialization started successfully; otherwise false.</returns>
        public Boolean Start()
        {
            try
            {
                // Start and Stop lock the same object, so a subscribe and an unsubscribe sequence
                // cannot interleave and the running flag stays in step with the subscriptions.
                lock (this.NativeApi)
                {
                    if (!this._running)
                    {
                        Tracer.Trace("ZalbevanDeviceManager.Start()");
                        // When re-starting, devices remain connected, so re-count them
                        this._connectedDeviceTypes.Clear();
                        // For example, two type-A devices and one type-B device give the counts
                        // A=2 and B=1 before any events are subscribed.
                        foreach (var device in this.EnumerateDevices())
                        {
                            this.IncrementConnectedDeviceTypeCount(device.Type);
                        }
                        this.DeviceManager1.DeviceConnected += this.OnDeviceConnected;
                        this.DeviceManager2.DeviceConnected += this.OnDeviceConnected;
                        this.DeviceManager7.DeviceConnected += this.OnDeviceConnected;
                        this.DeviceManager1.DeviceDisconnected += this.OnDeviceDisconnected;
                        this.DeviceManager2.DeviceDisconnected += this.OnDeviceDisconnected;
                        this.DeviceManager7.DeviceDisconnected += this.OnDeviceDisconnected;
                        this.DeviceManager1.ButtonEvent += this.OnDeviceButtonEvent;
                        this.DeviceManager2.ButtonEvent += this.OnDeviceButtonEvent;
                        this.DeviceManager7.ButtonEvent += this.OnDeviceButtonEvent;
                        this.DeviceManager1.EncoderEvent += this.OnDeviceEncoderEvent;
                        this.DeviceManager2.EncoderEvent += this.OnDeviceEncoderEvent;
                        this.DeviceManager7.EncoderEvent += this.OnDeviceEncoderEvent; 
                        // Touch input is only subscribed on the second sub-manager; Stop removes
                        // exactly the same set of handlers.
                        this.DeviceManager2.TouchEvent += this.OnDeviceTouchEvent;
                        this.ServiceTelemetrySender.UpdateSentryDeviceInfo();
                        this._running = true;
                    }
                    else
                    {
                        Tracer.Warning("ZalbevanDeviceManager.Start(): Already running!");
                    }
                    // True is also returned when the manager is already running; only an exception
                    // leads to the false result below.
                    return true;
                }
            }
            catch (Exception exc)
            {
                Tracer.Trace("ZalbevanDeviceManager.Start() failed!", exc);
            }
            return false;
        }

        /// <summary>
        /// Stops the component.
        /// </summary>
        /// <returns>True if shutdown was successful; otherwise false.</returns>
        public Boolean Stop()
        {
            try
            {
                lock (this.NativeApi)
                {
                    // The counts are left as they are here, since the next Start clears them and
                    // counts them again.
                    if (this._running)
                    {
                        Tracer.Trace("ZalbevanDeviceManager.Stop()");
                        this.DeviceManager1.DeviceConnected -= this.OnDeviceConnected;
                        this.DeviceManager2.DeviceConnected -= this.OnDeviceConnected;
                        this.DeviceManager7.DeviceConnected -= this.OnDeviceConnected;
                        this.DeviceManager1.DeviceDisconnected -= this.OnDeviceDisconnected;
                        this.DeviceManager2.DeviceDisconnected -= this.OnDeviceDisconnected;
                        this.DeviceManager7.DeviceDisconnected -= this.OnDeviceDisconnected;
                        this.DeviceManager1.ButtonEvent -= this.OnDeviceButtonEvent;
                        this.DeviceManager2.ButtonEvent -= this.OnDeviceButtonEvent;
                        this.DeviceManager7.ButtonEvent -= this.OnDeviceButtonEvent;
                        this.DeviceManager1.EncoderEvent -= this.OnDeviceEncoderEvent;
                        this.DeviceManager2.EncoderEvent -= this.OnDeviceEncoderEvent;
                        this.DeviceManager7.EncoderEvent -= this.OnDeviceEncoderEvent;
                        this.DeviceManager2.TouchEvent -= this.OnDeviceTouchEvent;
                        this._running = false;
                    }
                    else
                    {
                        Tracer.Trace("ZalbevanDeviceManager.Stop(): Not running!");
                    }
                    // Stopping when not running is logged and still reported as success.
                    return true;
                }
            }
            catch (Exception exc)
            {
                Tracer.Trace("ZalbevanDeviceManager.Stop() failed!", exc);
            }
            return false;
        }


        #region Event handlers
        /// <summary>
        /// Counts the new device first, so the telemetry update and the forwarded event both see
        /// the new count.
        /// </summary>
        private void OnDeviceConnected(Object sender, DeviceConnectedEventArgs e)
        {
            this.IncrementConnectedDeviceTypeCount(e.DeviceType);
            this.ServiceTelemetrySender.UpdateSentryDeviceInfo();
            this.DeviceConnected?.Invoke(this, e);
        }

        private void OnDeviceDisconnected(Object sender, DeviceDisconnectedEventArgs e)
        {
            this.DecrementConnectedDeviceTypeCount(e.DeviceType);
            this.ServiceTelemetrySender.UpdateSentryDeviceInfo();
            this.DeviceDisconnected?.Invoke(this, e);
        }

        /// <summary>
        /// When the type is missing, TryGetValue yields 0, so the first device of a type stores 1.
        /// </summary>
        private void IncrementConnectedDeviceTypeCount(DeviceType deviceType)
        {
            this._connectedDeviceTypes.TryGetValue(deviceType, out Int32 deviceTypeCount);
            this._connectedDeviceTypes[deviceType] = deviceTypeCount + 1;
        }

        /// <summary>
        /// A count of 2 becomes 1, while a count of 1 removes the key; a missing type yields 0, and
        /// Remove on an absent key does nothing, so a count never goes below zero.
        /// </summary>
        private void DecrementConnectedDeviceTypeCount(DeviceType deviceType)
        {
            this._connectedDeviceTypes.TryGetValue(deviceType, out Int32 deviceTypeCount);
            if (deviceTypeCount > 1)
            {
                this._connectedDeviceTypes[deviceType] = deviceTypeCount - 1;
            }
            else
            {
                this._connectedDeviceTypes.Remove(deviceType);
            }
        }

        /// <summary>
        /// Button, encoder and touch events are not forwarded; their only effect is to restart the
        /// idle timer.
        /// </summary>
        private void OnDeviceButtonEvent(Object sender, DeviceButtonEventArgs e)
        {
            this.EvteFen.IdleTimer.Reset();
        }

        private void OnDeviceEncoderEvent(Object sender, DeviceEncoderEventArgs e)
        {
            this.EvteFen.IdleTimer.Reset();
        }

        private void OnDeviceTouchEvent(Object sender, DeviceTouchEventArgs e)
        {
            this.EvteFen.IdleTimer.Reset();
        }
        #endregion


        /// <summary>
        /// Lazy iterator: nothing is queried until it is enumerated, and devices come out grouped
        /// by sub-manager in the order 1, 2, 7.
        /// </summary>
        public IEnumerable<DeviceInfo> EnumerateDevices()
        {
            foreach (Zalbevan1Device device in this.DeviceManager1.EnumerateDevices())
            {
                yield return device;
            }

            foreach (Zalbevan2Device device in this.DeviceManager2.EnumerateDevices())
            {
                yield return device;
            }

            foreach (Zalbevan7Device device in this.DeviceManager7.EnumerateDevices())
            {
                yield return device;
            }
        }

        /// <summary>
        /// Passes the type filter to each sub-manager rather than filtering here, keeping the same
        /// 1, 2, 7 order.
        /// </summary>
        public IEnumerable<DeviceInfo> EnumerateDevices(DeviceType deviceType)
        {
            foreach (Zalbevan1Device device in this.DeviceManager1.EnumerateDevices(deviceType))
            {
                yield return device;
            }

            foreach (Zalbevan2Device device in this.DeviceManager2.EnumerateDevices(deviceType))
            {
                yield return device;
            }

            foreach (Zalbevan7Device device in this.DeviceManager7.EnumerateDevices(deviceType))
            {
                yield return device;
            }
        }

        public IEnumerable<String> EnumerateDeviceIds(DeviceType deviceType)
        {
            foreach (var device in this.EnumerateDevices(deviceType))
            {
                yield return device.DeviceId;
            }
        }

        /// <summary>
        /// Returns the dictionary's live key collection, so it reflects later connects and
        /// disconnects, and a type appears only while at least one device of it is counted.
        /// </summary>
        public IEnumerable<DeviceType> EnumerateDeviceTypes()
        {
            return this._connectedDeviceTypes.Keys;
        }

        public Boolean HasDevice(String deviceId)
        {
            return this.TryGetDevice(deviceId, out _);
        }

        /// <summary>
        /// Returns null when no sub-manager knows the id, after logging a warning; TryGetDevice
        /// avoids the warning.
        /// </summary>
        public DeviceInfo GetDevice(String deviceId)
        {
            if (this.TryGetDevice(deviceId, out DeviceInfo device))
            {
                return device;
            }
            Tracer.Warning($"ZalbevanDeviceManager.GetDevice(): Device with Id {deviceId} not found!");
            return null;
        }

        /// <summary>
        /// The first sub-manager that finds the id wins, so an id known to both 1 and 2 resolves to
        /// the device from 1.
        /// </summary>
        public Boolean TryGetDevice(String deviceId, out DeviceInfo deviceInfo)
        {
            if (this.DeviceManager1.TryGetDevice(deviceId, out Zalbevan1Device device1))
            {
                deviceInfo = device1;
                return true;
            }
            if (this.DeviceManager2.TryGetDevice(deviceId, out Zalbevan2Device device2))
            {
                deviceInfo = device2;
                return true;
            }
            if (this.DeviceManager7.TryGetDevice(deviceId, out Zalbevan7Device device7))
            {
                deviceInfo = device7;
                return true;
            }
            deviceInfo = null;
            return false;
        }

        /// <summary>
        /// Totals come from the sub-managers themselves, not from the per-type counts kept here, so
        /// they are available even when not running.
        /// </summary>
        public Int32 GetDeviceCount()
        {
            return this.DeviceManager1.GetDeviceCount()
                   + this.DeviceManager2.GetDeviceCount()
                   + this.DeviceManager7.GetDeviceCount();
        }

        public Int32 GetDeviceCount(DeviceType deviceType)
        {
            return this.DeviceManager1.GetDeviceCount(deviceType)
                + this.DeviceManager2.GetDeviceCount(deviceType)
                + this.DeviceManager7.GetDeviceCount(deviceType);
        }

        /// <summary>
        /// Only sub-managers 2 and 7 are asked; the second is not queried when the first returns
        /// true.
        /// </summary>
        public Boolean HasContextualWheelDevices()
        {
            return this.DeviceManager2.HasContextualWheelDevices()
                || this.DeviceManager7.HasContextualWheelDevices();
        }
    }
}
