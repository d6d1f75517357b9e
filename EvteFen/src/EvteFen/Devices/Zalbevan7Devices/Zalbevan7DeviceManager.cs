/*
 * Keeps the set of connected hardware and radial-menu devices, fed by connection events from the
 * device wrapper child process. Connected, disconnected and client-closed events go onto a
 * background queue. The queue's callback creates, opens, registers or tears down device objects
 * and re-raises their events under the manager. Start registers the message channels and waits for
 * the message server's Started event before launching the wrapper, and Stop undoes this in
 * reverse. Sleep and WakeUp toggle a lock flag that drops non-Zalbevan72 events both when they are
 * queued and when they are processed.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    /// <summary>
    /// Device events are re-raised with the manager as sender. Connect and disconnect events are
    /// raised from the queue callback and from the removal paths.
    /// </summary>
    public class Zalbevan7DeviceManager : EvteFenManagerBase
    {
        public event EventHandler<DeviceConnectedEventArgs>     DeviceConnected;
        public event EventHandler<DeviceDisconnectedEventArgs>  DeviceDisconnected;
        public event EventHandler<DeviceButtonEventArgs>        ButtonEvent;
        public event EventHandler<DeviceEncoderEventArgs>       EncoderEvent;
        public event EventHandler<DeviceBrightnessChangedEventArgs> BrightnessChanged;
        public event EventHandler<DeviceKeepAliveTimeoutEventArgs>  KeepAliveTimedOut;
        public event EventHandler<Zalbevan70DeviceStateChangedEventArgs> DeviceStateChanged;
        public event EventHandler<Zalbevan70DeviceReadyEventArgs> DeviceReady;

        /// <summary>
        /// Keyed by DeviceId. Entries are added only in ProcessDeviceConnectedEvent and removed by
        /// the disconnect path, RemoveAllDevices and RemoveAllHardwareDevices.
        /// </summary>
        private readonly ConcurrentDictionaryNoCase<Zalbevan7Device> _devices = new ConcurrentDictionaryNoCase<Zalbevan7Device>();

        private ZalbevanMessageServer _messageServer;
        /// <summary>
        /// Built in Init with ProcessDeviceConnection as its callback, but started only in Start.
        /// </summary>
        private BackgroundQueueEx<ConnectionEvent> _deviceConnectionQueue;
        private readonly ChildProcessRunner _deviceWrapperProcess = new ChildProcessRunner();
        /// <summary>
        /// -1 means no wrapper ID is known. ProcessWrapperStarted sets it, and
        /// ProcessClientCloseEvent resets it after killing that process.
        /// </summary>
        private int _deviceWrapperProcessId = -1;
        /// <summary>
        /// Gates the GoSleep and WakeUp messages. Until ProcessWrapperStarted sets it, Sleep and
        /// WakeUp only change _isSystemLocked.
        /// </summary>
        private bool _deviceWrapperIsRunningAsService;
        private bool _isStarted;
        private bool _rawConnection;
        /// <summary>
        /// Set by Sleep and cleared by WakeUp. IsSleeping reads it at enqueue, at dequeue, and
        /// again after a device opens.
        /// </summary>
        private bool _isSystemLocked;

        public bool RawConnection
        {
            get => this._rawConnection;
            set => this._rawConnection = value;
        }

        public bool IsStarted
        {
            get => this._isStarted;
            private set => this._isStarted = value;
        }

        public ExtendedDevicesMessageHandler ExtendedDevicesMessageHandler { get; private set; }

        public RadialMenuMessageHandler RadialMenuMessageHandler { get; private set; }

        public Zalbevan72Device RadialMenuDevice { get; private set; }

        public Zalbevan7DeviceSettings DeviceSettings { get; private set; }

        public Zalbevan7DeviceManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
            // Takes the message server from evteFen, which must therefore be non-null here.
            this.Init(evteFen.MessageServer);
        }

        /// <summary>
        /// With no EvteFen, ProcessWrapperStarted treats the system as unlocked.
        /// </summary>
        public Zalbevan7DeviceManager(INativeApi nativeApi, ZalbevanMessageServer messageServer)
            : base(nativeApi, null)
        {
            this.Init(messageServer);
        }

        /// <summary>
        /// Builds the message handlers before the queue. ExtendedDevicesMessageHandler receives
        /// this manager, and each Zalbevan70 and Zalbevan71 device created later receives that
        /// handler.
        /// </summary>
        private void Init(ZalbevanMessageServer messageServer)
        {
            this._messageServer = messageServer;
            this.ExtendedDevicesMessageHandler = new ExtendedDevicesMessageHandler(this);
            this.RadialMenuMessageHandler = new RadialMenuMessageHandler(this.NativeApi, this, this.EvteFen);
            this.DeviceSettings = new Zalbevan7DeviceSettings();
            this._deviceConnectionQueue = new BackgroundQueueEx<ConnectionEvent>(this.ProcessDeviceConnection, "DeviceConnectionEventQueue");
        }

        /// <summary>
        /// Starts the queue before adding the channels, so events enqueued through the handlers
        /// have a running consumer. Clears the "devio" folder under the log directory on every
        /// start. The wrapper is launched later, by OnMessageServerStarted.
        /// </summary>
        public void Start()
        {
            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.Start)}: Starting device manager.");
            this._deviceConnectionQueue.Start();
            IoHelpers.DeleteDirectory(Path.Combine(Tracer.GetLogFileDirectory(), "devio"));
            this.DeviceSettings.SettingChanged += this.OnDeviceSettingChanged;
            this._messageServer.AddChannel(this.RadialMenuMessageHandler);
            this._messageServer.AddChannel(this.ExtendedDevicesMessageHandler);
            this._messageServer.Started += this.OnMessageServerStarted;
            this.IsStarted = true;
            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.Start)}: Started device manager.");
        }

        /// <summary>
        /// Detaches the channels and handlers first. It then clears KeepRunning and stops the queue
        /// before RemoveAllDevices, so no queued connection event can re-add a device during
        /// teardown. Each remaining device raises DeviceDisconnected.
        /// </summary>
        public void Stop()
        {
            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.Stop)}: Stopping device manager.");
            this._messageServer.Started -= this.OnMessageServerStarted;
            this._messageServer.RemoveChannel(this.ExtendedDevicesMessageHandler.ChannelName);
            this.DeviceSettings.SettingChanged -= this.OnDeviceSettingChanged;
            this._messageServer.RemoveChannel(this.RadialMenuMessageHandler.ChannelName);
            this.IsStarted = false;
            this._deviceWrapperProcess.KeepRunning = false;
            this._deviceConnectionQueue.Stop();
            this.RemoveAllDevices();
            this.StopDeviceWrapper();
            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.Stop)}: Stopped device manager.");
        }

        private void OnMessageServerStarted(object sender, ZalbevanMessageServerStartedEventArgs args)
        {
            this.StartDeviceWrapper();
        }

        /// <summary>
        /// Runs Agent.exe on Windows and Agent3.exe elsewhere. The window is minimized in debug
        /// builds and hidden otherwise.
        /// </summary>
        public void StartDeviceWrapper()
        {
            string GetProcessFilePath(string directory) =>
                Path.Combine(directory, Helpers.IsWindows() ? "Agent.exe" : "Agent3.exe");

            var path = GetProcessFilePath(Helpers.GetZalbevanBinaryDirectory());
            if (!IoHelpers.FileExists(path))
            {
                Tracer.Warning($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.StartDeviceWrapper)}: Device wrapper child process not found.");
                // Fallback to the parent of the binary directory, for example /opt/app/bin becomes
                // /opt/app/Agent3.exe. This path is used without an existence check.
                path = GetProcessFilePath(Path.GetDirectoryName(Helpers.GetZalbevanBinaryDirectory()));
            }
            this._deviceWrapperProcess.Start(path, null, Helpers.IsDebugBuild() ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Hidden);
        }

        /// <summary>
        /// KeepRunning is cleared before Stop, and a stop request is also sent over the
        /// extended-devices channel after the local process is stopped.
        /// </summary>
        public void StopDeviceWrapper()
        {
            this._deviceWrapperProcess.KeepRunning = false;
            this._deviceWrapperProcess.Stop();
            this.ExtendedDevicesMessageHandler.SendStopRequest();
        }

        /// <summary>
        /// Unlike StopDeviceWrapper, this only sends the stop request and leaves
        /// _deviceWrapperProcess and its KeepRunning flag as they are.
        /// </summary>
        public void RestartDeviceWrapper()
        {
            this.ExtendedDevicesMessageHandler.SendStopRequest();
        }

        /// <summary>
        /// Records the runner's current process ID, which later ClientClosed events capture. It
        /// also enables GoSleep and WakeUp delegation. A locked system stays asleep; otherwise
        /// WakeUp clears the flag and notifies the wrapper.
        /// </summary>
        public void ProcessWrapperStarted()
        {
            this._deviceWrapperIsRunningAsService = true;
            this._deviceWrapperProcessId = this._deviceWrapperProcess.ProcessId;
            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)} process ID: {this._deviceWrapperProcessId}");

            // With the constructor that passes a null EvteFen, this is false and the wrapper is
            // always woken.
            if (this.EvteFen?.IsSystemLocked == true)
            {
                Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessWrapperStarted)}: System is locked, device connection event queue disabled.");
            }
            else
            {
                this.WakeUp();
            }
        }

        public bool HasDevices() => this._devices.Count > 0;

        /// <summary>
        /// Uses exact equality, while the DeviceType overloads of EnumerateDevices and
        /// GetDeviceCount use HasFlag. A mask of A|B matches an A device there but not here.
        /// </summary>
        public bool HasDevices(DeviceType deviceType) => this._devices.Values.Any(d => d.Type == deviceType);

        /// <summary>
        /// Returns a new array on each call, whereas EnumerateDevices hands out the dictionary's
        /// Values directly.
        /// </summary>
        public Zalbevan7Device[] GetDevices() => this._devices.Values.ToArray();

        public IEnumerable<Zalbevan7Device> EnumerateDevices() => this._devices.Values;

        /// <summary>
        /// deviceType.HasFlag(d.Type) is true when every bit of the device's type is set in the
        /// mask, so a mask can select several device kinds.
        /// </summary>
        public IEnumerable<Zalbevan7Device> EnumerateDevices(DeviceType deviceType) => this._devices.Values.Where(d => deviceType.HasFlag(d.Type));

        /// <summary>
        /// Filters lazily by runtime type, so subclasses of T match too.
        /// </summary>
        public IEnumerable<T> EnumerateDevices<T>() where T : Zalbevan7Device
        {
            foreach (var device in this._devices.Values)
            {
                if (device is T td)
                {
                    yield return td;
                }
            }
        }

        public int GetDeviceCount() => this._devices.Count;

        public int GetDeviceCount(DeviceType deviceType) => this._devices.Values.Count(d => deviceType.HasFlag(d.Type));

        public bool HasDevice(string deviceId) => this._devices.ContainsKey(deviceId);

        /// <summary>
        /// Misses are traced, and device is left at the dictionary's default.
        /// </summary>
        public bool TryGetDevice(string deviceId, out Zalbevan7Device device)
        {
            if (this._devices.TryGetValue(deviceId, out device))
            {
                return true;
            }

            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.TryGetDevice)}: Device with ID '{deviceId}' does not exist.");
            return false;
        }

        public bool TryGetDevice70(string deviceId, out Zalbevan70Device device) => this.TryGetDevice<Zalbevan70Device>(deviceId, out device);

        public bool TryGetDevice71(string deviceId, out Zalbevan71Device device) => this.TryGetDevice<Zalbevan71Device>(deviceId, out device);

        public bool TryGetDevice72(string deviceId, out Zalbevan72Device device) => this.TryGetDevice<Zalbevan72Device>(deviceId, out device);

        /// <summary>
        /// A missing ID produces two trace lines: the base lookup's miss and this method's type
        /// mismatch.
        /// </summary>
        private bool TryGetDevice<TDevice>(string deviceId, out TDevice device) where TDevice : Zalbevan7Device
        {
            if (this.TryGetDevice(deviceId, out var deviceBase)
                && deviceBase is TDevice td)
            {
                device = td;
                return true;
            }

            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.TryGetDevice)}: Device with ID '{deviceId}' is not a {typeof(TDevice).Name}.");
            device = default;
            return false;
        }

        /// <summary>
        /// Returns null for an unknown ID rather than throwing.
        /// </summary>
        public Zalbevan7Device GetDevice(string deviceId)
        {
            if (this.TryGetDevice(deviceId, out var device) == false)
            {
                return null;
            }
            return device;
        }

        /// <summary>
        /// ORs the types of all devices, for example a Zalbevan70 and a Zalbevan72Radial give
        /// Zalbevan70 | Zalbevan72Radial. With no devices the result is (DeviceType)0.
        /// </summary>
        public DeviceType GetDeviceTypes()
        {
            var deviceTypes = (DeviceType)0;
            foreach (var device in this._devices.Values)
            {
                deviceTypes |= device.Type;
            }
            return deviceTypes;
        }

        public bool IsDevioLoggingEnabled()
        {
            return this.ExtendedDevicesMessageHandler.IsDevioLoggingEnabled();
        }

        public bool EnableDevioLogging(bool enable)
        {
            return this.ExtendedDevicesMessageHandler.EnableDevioLogging(enable);
        }

        /// <summary>
        /// Does not touch _devices, so callers must remove the entry first. DeviceDisconnected
        /// fires before the handlers are detached and the device is closed and disposed. The -1
        /// matches the argument used for DeviceConnected.
        /// </summary>
        private void RemoveDevice(Zalbevan7Device device)
        {
            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.RemoveDevice)}: Removing device '{device.DeviceId}'.");

            // Fire device disconnected event.
            var deviceDisconnected = this.DeviceDisconnected;
            deviceDisconnected?.Invoke(this, new DeviceDisconnectedEventArgs(-1, device.Type, device.DeviceId));

            // Any Zalbevan72 type clears RadialMenuDevice, whether or not this device is the one
            // it holds.
            if (device.Type.IsZalbevan72())
            {
                // Only the radial menu reference is cleared for Zalbevan72 devices.
                this.RadialMenuDevice = null;
            }

            device.ButtonEvent -= this.OnDeviceButtonEvent;

            device.EncoderEvent -= this.OnDeviceEncoderEvent;

            if (device is Zalbevan70Device zalbevan70)
            {
                zalbevan70.BrightnessChanged -= this.OnDeviceBrightnessEvent;
                zalbevan70.KeepAliveTimedOut -= this.OnKeepAliveTimedOut;
                zalbevan70.DeviceStateChanged -= this.OnDeviceStateChanged;
                zalbevan70.DeviceReady -= this.OnDeviceReady;
            }

            device.Close();
            device.Dispose();

            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.RemoveDevice)}: Removed device.");
        }

        /// <summary>
        /// The snapshot is taken before Clear, so the dictionary is already empty while each
        /// device's DeviceDisconnected fires.
        /// </summary>
        private void RemoveAllDevices()
        {
            var devices = this._devices.Values.ToList();
            this._devices.Clear();

            foreach (var device in devices)
            {
                this.RemoveDevice(device);
            }
        }

        /// <summary>
        /// This removes every device that is not an Zalbevan72 type. The snapshot is taken before
        /// RemoveAll so the removed devices can still be closed and disposed.
        /// </summary>
        private void RemoveAllHardwareDevices()
        {
            // Uses the same predicate as RemoveAll below, so the snapshot and the removal select
            // the same kinds of device.
            var handlers = this._devices.Where(IsNotZalbevan72Device)
                                        .Select(d => d.Value)
                                        .ToList();
            this._devices.RemoveAll(IsNotZalbevan72Device);
            foreach (var device in handlers)
            {
                this.RemoveDevice(device);
            }
        }

        /// <summary>
        /// Static predicate over dictionary pairs, shared by the snapshot and RemoveAll in
        /// RemoveAllHardwareDevices.
        /// </summary>
        internal static bool IsNotZalbevan72Device(KeyValuePair<string, Zalbevan7Device> pair) => pair.Value.Type.IsZalbevan72() == false;

        /// <summary>
        /// The forwarding handlers below replace the device sender with the manager and pass the
        /// args on unchanged. Subscribers identify the device only through the args.
        /// </summary>
        private void OnDeviceButtonEvent(object sender, DeviceButtonEventArgs args)
        {
            this.ButtonEvent?.Invoke(this, args);
        }

        private void OnDeviceEncoderEvent(object sender, DeviceEncoderEventArgs args)
        {
            this.EncoderEvent?.Invoke(this, args);
        }

        private void OnDeviceBrightnessEvent(object sender, DeviceBrightnessChangedEventArgs args)
        {
            this.BrightnessChanged?.Invoke(this, args);
        }

        private void OnKeepAliveTimedOut(object sender, DeviceKeepAliveTimeoutEventArgs args)
        {
            this.KeepAliveTimedOut?.Invoke(this, args);
        }

        private void OnDeviceStateChanged(object sender, Zalbevan70DeviceStateChangedEventArgs args)
        {
            this.DeviceStateChanged?.Invoke(this, args);
        }

        private void OnDeviceReady(object sender, Zalbevan70DeviceReadyEventArgs args)
        {
            this.DeviceReady?.Invoke(this, args);
        }

        /// <summary>
        /// Brightness is applied only to Zalbevan70 devices and the scale factor only to Zalbevan72
        /// devices. Other setting names are ignored.
        /// </summary>
        private void OnDeviceSettingChanged(object sender, Zalbevan7DeviceSettingChangedEventArgs args)
        {
            // Values are read from DeviceSettings, not from args, so every device gets the current
            // stored setting.
            if (args.SettingName == Zalbevan7DeviceSettingType.DisplayBrightness)
            {
                foreach (var device in this.EnumerateDevices())
                {
                    if (device is Zalbevan70Device zalbevan70Device)
                    {
                        zalbevan70Device.SetBrightness(this.DeviceSettings.DisplayBrightness, true);
                    }
                }
            }
            else if (args.SettingName == Zalbevan7DeviceSettingType.ScaleFactor)
            {
                foreach (var device in this.EnumerateDevices())
                {
                    if (device is Zalbevan72Device zalbevan72Device)
                    {
                        zalbevan72Device.SetScaleFactor(this.DeviceSettings.ScaleFactor);
                    }
                }
            }
        }

        /// <summary>
        /// Exact type match through HasDevices, not a flag test.
        /// </summary>
        public bool HasContextualWheelDevices() => this.HasDevices(DeviceType.ZalbevanContextualWheel);

        /// <summary>
        /// The flag is set before the queue is cleared, so events arriving during teardown are
        /// refused at enqueue. Zalbevan72 devices stay in the list. GoSleep is sent only after the
        /// wrapper has reported that it started.
        /// </summary>
        public void Sleep()
        {
            // Set before the GoSleep message and the queue Clear, so events arriving concurrently
            // are refused by EnqueueDeviceConnectionEvent.
            this._isSystemLocked = true;
            if (this._deviceWrapperIsRunningAsService)
            {
                // Delegate to device wrapper
                this.ExtendedDevicesMessageHandler.GoSleep();
            }

            this._deviceConnectionQueue.Clear();
            // Fires DeviceDisconnected for each removed hardware device. Those devices return only
            // through new Connected events after WakeUp.
            this.RemoveAllHardwareDevices();
        }

        /// <summary>
        /// Only clears the flag and notifies the wrapper. Devices removed by Sleep are not restored
        /// here.
        /// </summary>
        public void WakeUp()
        {
            this._isSystemLocked = false;
            if (this._deviceWrapperIsRunningAsService)
            {
                // Delegate to device wrapper
                this.ExtendedDevicesMessageHandler.WakeUp();
            }
        }

        /// <summary>
        /// The predicate picks queued events whose DeviceId equals this one under EqualsNoCase;
        /// RemoveAndEnqueue receives it along with the new event.
        /// </summary>
        public void OnDeviceConnected(Zalbevan7DeviceInfo deviceInfo)
        {
            this.EnqueueDeviceConnectionEvent(new ConnectionEvent(deviceInfo), d => d.DeviceId.EqualsNoCase(deviceInfo.DeviceId));
        }

        /// <summary>
        /// Same per-ID matching as OnDeviceConnected, so a disconnect and a pending connect for one
        /// device are matched against each other.
        /// </summary>
        public void OnDeviceDisonnected(string deviceId)
        {
            this.EnqueueDeviceConnectionEvent(new ConnectionEvent(deviceId), d => d.DeviceId.EqualsNoCase(deviceId));
        }

        /// <summary>
        /// Matches every queued event. The wrapper process ID is captured now, not when the event
        /// is processed.
        /// </summary>
        public void OnClientConnectionClosed()
        {
            this.EnqueueDeviceConnectionEvent(new ConnectionEvent(this._deviceWrapperProcessId), d => true);
        }

        private enum ConnectionEventType
        {
            Connected,
            Disconnected,
            ClientClosed
        }

        /// <summary>
        /// Only the fields of its own kind are set. The others keep their defaults: null info and
        /// ID, or a process ID of 0.
        /// </summary>
        private class ConnectionEvent
        {
            private readonly ConnectionEventType connectionType;
            private readonly Zalbevan7DeviceInfo deviceInfo;
            private readonly string deviceId;
            private readonly int processId;

            public ConnectionEventType ConnectionType => this.connectionType;

            public Zalbevan7DeviceInfo DeviceInfo => this.deviceInfo;

            public string DeviceId => this.deviceId;

            public int WrapperProcessId => this.processId;

            /// <summary>
            /// deviceInfo is dereferenced, so it must be non-null.
            /// </summary>
            public ConnectionEvent(Zalbevan7DeviceInfo deviceInfo)
            {
                this.connectionType = ConnectionEventType.Connected;
                this.deviceInfo = deviceInfo;
                this.deviceId = deviceInfo.DeviceId;
            }

            public ConnectionEvent(string deviceId)
            {
                this.connectionType = ConnectionEventType.Disconnected;
                this.deviceId = deviceId;
            }

            public ConnectionEvent(int processId)
            {
                this.connectionType = ConnectionEventType.ClientClosed;
                this.processId = processId;
            }
        }

        /// <summary>
        /// For Disconnected events the type comes from the current dictionary, so an unknown ID
        /// yields Unknown. ClientClosed also yields Unknown, and both count as sleeping while
        /// locked.
        /// </summary>
        private DeviceType GetConnectionEventDeviceType(ConnectionEvent data)
        {
            switch (data.ConnectionType)
            {
                case ConnectionEventType.Connected:
                    return data.DeviceInfo.DeviceType;
                case ConnectionEventType.Disconnected:
                    if (!this.TryGetDevice(data.DeviceId, out var device))
                    {
                        return DeviceType.Unknown;
                    }
                    return device.Type;
            }

            return DeviceType.Unknown;
        }

        /// <summary>
        /// Sleeping means locked and not an Zalbevan72 type, so radial menu devices keep connecting
        /// and disconnecting while the system is locked. Events that resolve to Unknown, including
        /// every ClientClosed event, go through the same check.
        /// </summary>
        private bool IsSleeping(DeviceType deviceType)
        {
            if (this._isSystemLocked == false)
            {
                return false;
            }

            if (deviceType.IsZalbevan72())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Evaluated twice per event: once at enqueue and again at processing, because the lock can
        /// change in between.
        /// </summary>
        private bool IsSleeping(ConnectionEvent connectionEvent) =>
            this.IsSleeping(this.GetConnectionEventDeviceType(connectionEvent));

        /// <summary>
        /// While sleeping the event is dropped, and the queued events it would have replaced stay
        /// in the queue.
        /// </summary>
        private void EnqueueDeviceConnectionEvent(ConnectionEvent ce, Predicate<ConnectionEvent> match)
        {
            if (this.IsSleeping(ce))
            {
                Tracer.Warning($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.EnqueueDeviceConnectionEvent)}: System is locked, connection event queue disabled.");
                return;
            }

            this._deviceConnectionQueue.RemoveAndEnqueue(ce, match);
        }

        /// <summary>
        /// Repeats the sleep check because Sleep may have run after this event was queued.
        /// </summary>
        private void ProcessDeviceConnection(ConnectionEvent connectionEvent)
        {
            if (this.IsSleeping(connectionEvent))
            {
                Tracer.Warning($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnection)}: System is locked, ignore this connection event.");
                return;
            }

            switch (connectionEvent.ConnectionType)
            {
                case ConnectionEventType.Connected:
                    this.ProcessDeviceConnectedEvent(connectionEvent.DeviceInfo);
                    break;
                case ConnectionEventType.Disconnected:
                    this.ProcessDeviceDisconnectedEvent(connectionEvent.DeviceId);
                    break;
                case ConnectionEventType.ClientClosed:
                    this.ProcessClientCloseEvent(connectionEvent.WrapperProcessId);
                    break;
            }
        }

        /// <summary>
        /// The steps are: reject a duplicate ID, create by type, Open, recheck sleep, add to the
        /// dictionary, subscribe, then raise DeviceConnected. Every failure, including an
        /// exception, returns false. ProcessDeviceConnection ignores the result.
        /// </summary>
        private bool ProcessDeviceConnectedEvent(Zalbevan7DeviceInfo deviceInfo)
        {
            Zalbevan7Device device;

            try
            {
                Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: " +
                             $"Connecting device: type='{deviceInfo.DeviceType}', id='{deviceInfo.DeviceId}'.");

                // The existing entry is kept and the new connection event is discarded.
                if (this._devices.ContainsKey(deviceInfo.DeviceId))
                {
                    // Device is already connected
                    Tracer.Error($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: Device '{deviceInfo.DeviceId}' is already connected.");
                    return false;
                }

                switch (deviceInfo.DeviceType)
                {
                    case DeviceType.Zalbevan70:
                        device = new Zalbevan70Device(deviceInfo, this.ExtendedDevicesMessageHandler, this.DeviceSettings);
                        break;

                    case DeviceType.Zalbevan71:
                        device = new Zalbevan71Device(deviceInfo, this.ExtendedDevicesMessageHandler, this.DeviceSettings);
                        break;

                    // RadialMenuDevice is assigned and sized from the device info before Open is
                    // attempted.
                    case DeviceType.Zalbevan72Radial:
                        this.RadialMenuDevice = new Zalbevan72Device(deviceInfo, this.DeviceSettings, this.RadialMenuMessageHandler, this.NativeApi);
                        this.RadialMenuDevice.SetImageSize(deviceInfo.ImageWidth, deviceInfo.ImageHeight);
                        device = this.RadialMenuDevice;
                        break;

                    default:
                        Tracer.Error($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: Device '{deviceInfo.DeviceType}' not handled!");
                        return false;
                }

                if (!device.Open())
                {
                    Tracer.Error($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: Failed to open '{deviceInfo.DeviceId}' device!");
                    return false;
                }

                // Handle sleeping device
                if (this.IsSleeping(deviceInfo.DeviceType))
                {
                    Tracer.Error($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: Device reconnected in sleep mode.");
                    device.Close();
                    device.Dispose();
                    return false;
                }

                if (!this._devices.TryAdd(device.DeviceId, device))
                {
                    Tracer.Error($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: Failed to add device to list of devices!");
                    return false;
                }

                // Handlers are attached only after TryAdd succeeds, mirroring the detaching in
                // RemoveDevice.
                device.ButtonEvent += this.OnDeviceButtonEvent;
                device.EncoderEvent += this.OnDeviceEncoderEvent;

                if (device is Zalbevan70Device zalbevan70)
                {
                    zalbevan70.BrightnessChanged += this.OnDeviceBrightnessEvent;
                    zalbevan70.KeepAliveTimedOut += this.OnKeepAliveTimedOut;
                    zalbevan70.DeviceStateChanged += this.OnDeviceStateChanged;
                    zalbevan70.DeviceReady += this.OnDeviceReady;
                }

                if (!device.Type.IsZalbevan72())
                {
                    // Zalbevan72 types are never recorded as the last seen device.
                    ZalbevanSettings.Instance.SetLastSeenDevice(device.Type);
                }

                // Fire device connected event.
                var deviceConnected = this.DeviceConnected;
                // Raised after the device is in the dictionary, so handlers can already look it up
                // with GetDevice.
                deviceConnected?.Invoke(this, new DeviceConnectedEventArgs(-1, device.Type, device.DeviceId));
                Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: Connected device '{device.DeviceId}'.");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: Exception");
                return false;
            }

            return true;
        }

        private bool ProcessDeviceDisconnectedEvent(string deviceId)
        {
            try
            {
                Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceDisconnectedEvent)}: Disconnecting device '{deviceId}'.");

                // Unknown IDs return false with only a trace. A device that is found returns true
                // even if TryRemove fails, and it is still closed and disposed.
                if (this.TryGetDevice(deviceId, out var device))
                {
                    if (!this._devices.TryRemove(deviceId, out _))
                    {
                        Tracer.Error($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceDisconnectedEvent)}: Failed to remove device from list of devices!");
                    }
                    this.RemoveDevice(device);
                    return true;
                }
                else
                {
                    Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceDisconnectedEvent)}: Discarded, device '{deviceId}' is not in the list of devices.");
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceDisconnectedEvent)}: Exception");
            }

            return false;
        }

        /// <summary>
        /// Removes only hardware devices; Zalbevan72 devices stay connected. The process ID was
        /// captured when the event was queued.
        /// </summary>
        private void ProcessClientCloseEvent(int processId)
        {
            Tracer.Trace($"{this.GetType().Name}.{nameof(this.ProcessClientCloseEvent)}.{processId}: Client connection closed.");

            this.RemoveAllHardwareDevices();

            // A negative ID means no wrapper process was recorded, so nothing is killed.
            if (processId < 0)
            {
                return;
            }

            Tracer.Trace($"{this.GetType().Name}.{nameof(this.ProcessClientCloseEvent)}.{processId}: Killing process.");
            this.NativeApi.GetNativeMethods().KillProcess(processId);

            // The stored ID is reset only if it still refers to the killed process. If another
            // wrapper started in between, its ID is kept.
            if (this._deviceWrapperProcessId == processId)
            {
                this._deviceWrapperProcessId = -1;
            }
        }
    }
}
