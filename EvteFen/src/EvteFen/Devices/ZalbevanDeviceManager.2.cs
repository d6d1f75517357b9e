/*
 * Combines four device-family managers (1, 2, 3 and 7), taken from the shared EvteFen instance,
 * behind one object. Start subscribes to each family's connect, disconnect, button and encoder
 * events, plus touch for family 2, and fills a per-type count of connected devices. Stop removes
 * those subscriptions. Both run under a lock on NativeApi and use a started flag so repeated calls
 * are ignored. Connect and disconnect events update the counts, refresh telemetry device info and
 * are raised again with this object as sender, while input events only reset the idle timer. All
 * queries except EnumerateDeviceTypes go straight to each family in the order 1, 2, 3, 7, so they
 * work whether or not Start has run.
 */
namespace EvteFen.Devices
{
    using System;
    using System.Collections.Generic;
    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen.Devices.Zalbevan3Devices;
    using EvteFen.Devices.Zalbevan7Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public class ZalbevanDeviceManager : EvteFenManagerBase
    {
        /// <summary>
        /// True from a Start that got through every subscription until the next Stop; it is read
        /// and written only inside the NativeApi lock, which is what makes repeated Start or Stop
        /// calls no-ops.
        /// </summary>
        private bool _isStarted;

        private readonly Zalbevan1DeviceManager _deviceManager1;

        private readonly Zalbevan2DeviceManager _deviceManager2;

        private readonly Zalbevan3DeviceManager _deviceManager3;

        private readonly Zalbevan7DeviceManager _deviceManager7;

        /// <summary>
        /// Maps each device type to how many devices of it are connected; a type whose count would
        /// drop to zero is removed, so the key set holds only types with at least one device.
        /// </summary>
        private readonly Dictionary<DeviceType, Int32> connectedDeviceTypeCounts = new();

        public Zalbevan1DeviceManager DeviceManager1 => this._deviceManager1;

        public Zalbevan2DeviceManager DeviceManager2 => this._deviceManager2;

        public Zalbevan3DeviceManager DeviceManager3 => this._deviceManager3;

        public Zalbevan7DeviceManager DeviceManager7 => this._deviceManager7;

        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;

        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

        public ZalbevanDeviceManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
            // The family managers are taken from the shared EvteFen instance, so this class only
            // subscribes to them and does not create them.
            this._deviceManager1 = this.EvteFen.EvteFen1.DeviceManager;
            this._deviceManager2 = this.EvteFen.EvteFen2.DeviceManager;
            this._deviceManager3 = this.EvteFen.Zalbevan3DeviceManager;
            this._deviceManager7 = this.EvteFen.Zalbevan7DeviceManager;
        }

        public Boolean Start()
        {
            try
            {
                // Locking the shared NativeApi instance serializes Start and Stop with each other
                // and with any other code that locks the same object.
                lock (this.NativeApi)
                {
                    if (!this._isStarted)
                    {
                        Tracer.Trace("ZalbevanDeviceManager::Start");

                        // Update connected device type counters
                        this.connectedDeviceTypeCounts.Clear();
                        // The initial counts come from what the family managers report now.
                        // Later changes arrive only through the handlers registered below.
                        foreach (var deviceInfo in this.EnumerateDevices())
                        {
                            // For example, two devices of type A and one of type B leave the
                            // dictionary as A:2, B:1 before any handler is attached.
                            this.IncrementConnectedDeviceTypeCount(deviceInfo.Type);
                        }

                        // Register handlers
                        this.DeviceManager1.DeviceConnected += this.OnDeviceConnected;
                        this.DeviceManager1.DeviceDisconnected += this.OnDeviceDisconnected;
                        this.DeviceManager1.ButtonEvent += this.OnDeviceButtonEvent;
                        this.DeviceManager1.EncoderEvent += this.OnDeviceEncoderEvent;

                        // Family 2 is the only family whose TouchEvent is subscribed here, and
                        // Stop removes exactly the same set.
                        this.DeviceManager2.DeviceConnected += this.OnDeviceConnected;
                        this.DeviceManager2.DeviceDisconnected += this.OnDeviceDisconnected;
                        this.DeviceManager2.ButtonEvent += this.OnDeviceButtonEvent;
                        this.DeviceManager2.EncoderEvent += this.OnDeviceEncoderEvent;
                        this.DeviceManager2.TouchEvent += this.OnDeviceTouchEvent;

                        this.DeviceManager3.DeviceConnected += this.OnDeviceConnected;
                        this.DeviceManager3.DeviceDisconnected += this.OnDeviceDisconnected;
                        this.DeviceManager3.ButtonEvent += this.OnDeviceButtonEvent;
                        this.DeviceManager3.EncoderEvent += this.OnDeviceEncoderEvent;

                        this.DeviceManager7.DeviceConnected += this.OnDeviceConnected;
                        this.DeviceManager7.DeviceDisconnected += this.OnDeviceDisconnected;
                        this.DeviceManager7.ButtonEvent += this.OnDeviceButtonEvent;
                        this.DeviceManager7.EncoderEvent += this.OnDeviceEncoderEvent;

                        // The flag is set only after every handler is attached, so if a
                        // subscription throws, the catch returns false and the flag stays false.
                        this._isStarted = true;

                        // Refreshing telemetry once here lets it reflect the devices counted at
                        // start, before any connect or disconnect event arrives.
                        ServiceTelemetrySender.UpdateSentryDeviceInfo();

                        Tracer.Trace("ZalbevanDeviceManager::Start // Started");
                    }
                    else
                    {
                        Tracer.Warning("ZalbevanDeviceManager::Start // Called when already started - ignoring!");
                    }

                    // True is returned both for a fresh start and for an ignored repeat call;
                    // false comes only from the catch below.
                    return true;
                }
            }
            catch (Exception exception)
            {
                Tracer.Trace("ZalbevanDeviceManager::Start", exception);
            }

            return false;
        }

        public Boolean Stop()
        {
            try
            {
                lock (this.NativeApi)
                {
                    if (this._isStarted)
                    {
                        Tracer.Trace("ZalbevanDeviceManager::Stop");

                        // The flag is cleared before unsubscribing, so if removing a handler
                        // throws, Stop returns false but the manager already counts as stopped.
                        this._isStarted = false;

                        // Unregister handlers
                        this.DeviceManager1.DeviceConnected -= this.OnDeviceConnected;
                        this.DeviceManager1.DeviceDisconnected -= this.OnDeviceDisconnected;
                        this.DeviceManager1.ButtonEvent -= this.OnDeviceButtonEvent;
                        this.DeviceManager1.EncoderEvent -= this.OnDeviceEncoderEvent;

                        this.DeviceManager2.DeviceConnected -= this.OnDeviceConnected;
                        this.DeviceManager2.DeviceDisconnected -= this.OnDeviceDisconnected;
                        this.DeviceManager2.ButtonEvent -= this.OnDeviceButtonEvent;
                        this.DeviceManager2.EncoderEvent -= this.OnDeviceEncoderEvent;
                        this.DeviceManager2.TouchEvent -= this.OnDeviceTouchEvent;

                        this.DeviceManager3.DeviceConnected -= this.OnDeviceConnected;
                        this.DeviceManager3.DeviceDisconnected -= this.OnDeviceDisconnected;
                        this.DeviceManager3.ButtonEvent -= this.OnDeviceButtonEvent;
                        this.DeviceManager3.EncoderEvent -= this.OnDeviceEncoderEvent;

                        this.DeviceManager7.DeviceConnected -= this.OnDeviceConnected;
                        this.DeviceManager7.DeviceDisconnected -= this.OnDeviceDisconnected;
                        this.DeviceManager7.ButtonEvent -= this.OnDeviceButtonEvent;
                        this.DeviceManager7.EncoderEvent -= this.OnDeviceEncoderEvent;

                        Tracer.Trace("ZalbevanDeviceManager::Stop // Stopped");
                    }
                    else
                    {
                        // A Stop without a prior Start is logged as a trace, not a warning, and
                        // still returns true.
                        Tracer.Trace("ZalbevanDeviceManager::Stop // Called when not started - ignoring!");
                    }

                    return true;
                }
            }
            catch (Exception exception)
            {
                Tracer.Trace("ZalbevanDeviceManager::Stop - suppressed exception", exception);
            }

            return false;
        }

        /// <summary>
        /// The count is updated before telemetry and before the event is raised again, so a
        /// DeviceConnected subscriber already sees the new type in EnumerateDeviceTypes; the family
        /// manager that sent the event is replaced by this object as sender.
        /// </summary>
        private void OnDeviceConnected(Object sender, DeviceConnectedEventArgs connectedEventArgs)
        {
            this.IncrementConnectedDeviceTypeCount(connectedEventArgs.DeviceType);

            ServiceTelemetrySender.UpdateSentryDeviceInfo();

            this.DeviceConnected?.Invoke(this, connectedEventArgs);
        }

        /// <summary>
        /// Mirrors OnDeviceConnected, with the count lowered first so a subscriber sees the type
        /// gone once its last device leaves.
        /// </summary>
        private void OnDeviceDisconnected(Object sender, DeviceDisconnectedEventArgs disconnectedEventArgs)
        {
            this.DecrementConnectedDeviceTypeCount(disconnectedEventArgs.DeviceType);

            ServiceTelemetrySender.UpdateSentryDeviceInfo();

            this.DeviceDisconnected?.Invoke(this, disconnectedEventArgs);
        }

        /// <summary>
        /// TryGetValue leaves count at 0 for an absent type, so the first device stores 1 and a
        /// type already at 2 becomes 3.
        /// </summary>
        private void IncrementConnectedDeviceTypeCount(DeviceType type)
        {
            this.connectedDeviceTypeCounts.TryGetValue(type, out var count);
            this.connectedDeviceTypeCounts[type] = count + 1;
        }

        /// <summary>
        /// A count of 3 becomes 2 and a count of 1 removes the key; an absent type reads as 0, and
        /// removing a missing key does nothing, so no count goes negative.
        /// </summary>
        private void DecrementConnectedDeviceTypeCount(DeviceType type)
        {
            this.connectedDeviceTypeCounts.TryGetValue(type, out var count);

            if (count > 1)
            {
                this.connectedDeviceTypeCounts[type] = count - 1;
            }
            else
            {
                this.connectedDeviceTypeCounts.Remove(type);
            }
        }

        /// <summary>
        /// Button, encoder and touch events all do the same thing: any input restarts the idle
        /// timer, and the event arguments are not looked at.
        /// </summary>
        private void OnDeviceButtonEvent(Object sender, DeviceButtonEventArgs args)
        {
            this.EvteFen.IdleTimer.Reset();
        }

        private void OnDeviceEncoderEvent(Object sender, DeviceEncoderEventArgs args)
        {
            this.EvteFen.IdleTimer.Reset();
        }

        private void OnDeviceTouchEvent(Object sender, DeviceTouchEventArgs args)
        {
            this.EvteFen.IdleTimer.Reset();
        }

        /// <summary>
        /// The families are queried lazily in the order 1, 2, 3, 7, and again on each
        /// enumeration.
        /// </summary>
        public IEnumerable<DeviceInfo> EnumerateDevices()
        {
            foreach (var device in this.DeviceManager1.EnumerateDevices())
            {
                yield return device;
            }

            foreach (var device in this.DeviceManager2.EnumerateDevices())
            {
                yield return device;
            }

            foreach (var device in this.DeviceManager3.EnumerateDevices())
            {
                yield return device;
            }

            foreach (var device in this.DeviceManager7.EnumerateDevices())
            {
                yield return device;
            }
        }

        /// <summary>
        /// Each family filters by type itself, and results keep the family order 1, 2, 3, 7 and are
        /// produced lazily.
        /// </summary>
        public IEnumerable<DeviceInfo> EnumerateDevices(DeviceType deviceType)
        {
            foreach (var device in this.DeviceManager1.EnumerateDevices(deviceType))
            {
                yield return device;
            }

            foreach (var device in this.DeviceManager2.EnumerateDevices(deviceType))
            {
                yield return device;
            }

            foreach (var device in this.DeviceManager3.EnumerateDevices(deviceType))
            {
                yield return device;
            }

            foreach (var device in this.DeviceManager7.EnumerateDevices(deviceType))
            {
                yield return device;
            }
        }

        /// <summary>
        /// IDs are produced lazily from the filtered enumeration, so each enumeration queries the
        /// families again.
        /// </summary>
        public IEnumerable<String> EnumerateDeviceIds(DeviceType deviceType)
        {
            foreach (var device in this.EnumerateDevices(deviceType))
            {
                yield return device.DeviceId;
            }
        }

        /// <summary>
        /// The result is the dictionary's live key view, not a copy, so it is empty before the
        /// first Start, changes as devices connect and disconnect, and keeps its last contents
        /// after Stop.
        /// </summary>
        public IEnumerable<DeviceType> EnumerateDeviceTypes()
        {
            return this.connectedDeviceTypeCounts.Keys;
        }

        /// <summary>
        /// Only the boolean from TryGetDevice is used, so the same family search order applies.
        /// </summary>
        public Boolean HasDevice(String deviceId)
        {
            return this.TryGetDevice(deviceId, out _);
        }

        /// <summary>
        /// Unlike TryGetDevice, a miss is logged as a warning, and null is returned to the caller.
        /// </summary>
        public DeviceInfo GetDevice(String deviceId)
        {
            if (this.TryGetDevice(deviceId, out var deviceInfo))
            {
                return deviceInfo;
            }
            Tracer.Warning("ZalbevanDeviceManager::GetDevice // Unable to get device with id='" + deviceId + "'");
            return null;
        }

        /// <summary>
        /// Families are searched in the order 1, 2, 3, 7, and the first match wins. deviceInfo is null
        /// when no family knows the id.
        /// </summary>
        public Boolean TryGetDevice(String deviceId, out DeviceInfo deviceInfo)
        {
            if (this.DeviceManager1.TryGetDevice(deviceId, out var deviceInfo1))
            {
                deviceInfo = deviceInfo1;
                return true;
            }

            if (this.DeviceManager2.TryGetDevice(deviceId, out var deviceInfo2))
            {
                deviceInfo = deviceInfo2;
                return true;
            }

            if (this.DeviceManager3.TryGetDevice(deviceId, out var deviceInfo3))
            {
                deviceInfo = deviceInfo3;
                return true;
            }

            if (this.DeviceManager7.TryGetDevice(deviceId, out var deviceInfo7))
            {
                deviceInfo = deviceInfo7;
                return true;
            }

            deviceInfo = null;
            return false;
        }

        /// <summary>
        /// The total is the sum of fresh counts from all four families on each call and does not
        /// use connectedDeviceTypeCounts.
        /// </summary>
        public Int32 GetDeviceCount()
        {
            return
                this.DeviceManager1.GetDeviceCount()
                + this.DeviceManager2.GetDeviceCount()
                + this.DeviceManager3.GetDeviceCount()
                + this.DeviceManager7.GetDeviceCount();
        }

        /// <summary>
        /// Same per-call sum as the overload above, restricted to one type, with each family
        /// applying the filter.
        /// </summary>
        public Int32 GetDeviceCount(DeviceType deviceType)
        {
            return
                this.DeviceManager1.GetDeviceCount(deviceType)
                + this.DeviceManager2.GetDeviceCount(deviceType)
                + this.DeviceManager3.GetDeviceCount(deviceType)
                + this.DeviceManager7.GetDeviceCount(deviceType);
        }

        /// <summary>
        /// Only families 2 and 7 are asked, and the check stops at the first family that reports
        /// true.
        /// </summary>
        public Boolean HasContextualWheelDevices()
        {
            if (this.DeviceManager2.HasContextualWheelDevices())
            {
                return true;
            }

            if (this.DeviceManager7.HasContextualWheelDevices())
            {
                return true;
            }

            return false;
        }
    }
}
