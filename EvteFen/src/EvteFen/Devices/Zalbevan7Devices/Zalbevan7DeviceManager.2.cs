/*
 * Tracks Zalbevan70, 71 and 72 devices reported by a separately launched wrapper process, and
 * re-raises their input and state events as its own. Connect, disconnect and client-close
 * notifications come in through the public On... methods and go onto a background queue. The
 * queue's thread applies them by creating, opening, storing or removing devices in a shared table
 * keyed by device id. Start must run before the message server raises Started, because that event
 * is what launches the wrapper, and Stop undoes Start and stops the wrapper. Sleep and WakeUp
 * share a going-to-sleep flag with the queue, so while sleeping only Zalbevan72 events survive and
 * every other device is dropped.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Zalbevan;

public class Zalbevan7DeviceManager : EvteFenManagerBase
{
    /// <summary>
    /// Assigned once in Init; Start adds this manager's two channels to it and Stop removes them.
    /// </summary>
    private ZalbevanMessageServer _messageServer;
    /// <summary>
    /// Live device table keyed by DeviceId; single entries are added and removed on the queue
    /// thread, while Sleep and Stop clear it in bulk on their caller's thread.
    /// </summary>
    private readonly ConcurrentDictionaryNoCase<Zalbevan7Device> _devices = new ConcurrentDictionaryNoCase<Zalbevan7Device>();

    /// <summary>
    /// Runs the wrapper executable; Stop and StopDeviceWrapper clear its KeepRunning flag, and
    /// ProcessWrapperStarted reads its ProcessId.
    /// </summary>
    private readonly ChildProcessRunner _wrapperProcessRunner = new();
    /// <summary>
    /// Created in Init with ProcessDeviceConnection as its handler, so every queued
    /// DeviceConnectionEvent is applied on the queue's own thread.
    /// </summary>
    private BackgroundQueueEx<DeviceConnectionEvent> _connectionEventsQueue;
    /// <summary>
    /// Wrapper id recorded by ProcessWrapperStarted, with -1 meaning none is known;
    /// OnClientConnectionClosed copies the current value into each client-close event it queues.
    /// </summary>
    private int _wrapperProcessId = -1;

    /// <summary>
    /// Raised on the queue thread with -1 as the first argument, after a device has been opened,
    /// stored and subscribed.
    /// </summary>
    public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;

    /// <summary>
    /// Raised by RemoveDevice, also with -1, before the device's handlers are detached and it is
    /// closed; by then the device is already out of the table.
    /// </summary>
    public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

    public event EventHandler<DeviceButtonEventArgs> ButtonEvent;

    public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;

    public event EventHandler<DeviceBrightnessChangedEventArgs> BrightnessChanged;

    public event EventHandler<DeviceKeepAliveTimeoutEventArgs> KeepAliveTimedOut;

    public event EventHandler<Zalbevan70DeviceStateChangedEventArgs> DeviceStateChanged;

    public event EventHandler<Zalbevan70DeviceReadyEventArgs> DeviceReady;

    private bool _rawConnection;
    public bool RawConnection
    {
        get => this._rawConnection;
        set => this._rawConnection = value;
    }

    private bool _isStarted;
    public bool IsStarted
    {
        get => this._isStarted;
        private set => this._isStarted = value;
    }

    /// <summary>
    /// Only ProcessWrapperStarted sets this, to true, and nothing in this class resets it; until
    /// then Sleep and WakeUp send nothing to the wrapper.
    /// </summary>
    private bool _isSystemWokenUp;
    /// <summary>
    /// Set by Sleep and cleared by WakeUp; IsSleeping reads it both when an event is queued and
    /// when the queue thread handles it.
    /// </summary>
    private bool _isSystedGoingToSleep;

    private ExtendedDevicesMessageHandler _extendedDevicesMessageHandler;
    public ExtendedDevicesMessageHandler ExtendedDevicesMessageHandler
    {
        get => this._extendedDevicesMessageHandler;
        private set => this._extendedDevicesMessageHandler = value;
    }

    private RadialMenuMessageHandler _radialMenuMessageHandler;
    public RadialMenuMessageHandler RadialMenuMessageHandler
    {
        get => this._radialMenuMessageHandler;
        private set => this._radialMenuMessageHandler = value;
    }

    /// <summary>
    /// Holds the most recently created Zalbevan72Device and is cleared whenever a Zalbevan72-typed
    /// device is removed.
    /// </summary>
    private Zalbevan72Device _radialMenuDevice;
    public Zalbevan72Device RadialMenuDevice
    {
        get => this._radialMenuDevice;
        private set => this._radialMenuDevice = value;
    }

    private Zalbevan7DeviceSettings _deviceSettings;
    public Zalbevan7DeviceSettings DeviceSettings
    {
        get => this._deviceSettings;
        private set => this._deviceSettings = value;
    }

    /// <summary>
    /// The EvteFen given here serves both as the base class reference and as the source of the
    /// message server.
    /// </summary>
    public Zalbevan7DeviceManager(INativeApi nativeApi, EvteFen evteFen)
        : base(nativeApi, evteFen)
    {
        this.Init(evteFen.MessageServer);
    }

    /// <summary>
    /// Passes null as EvteFen to the base, so any code here that reads EvteFen has to allow for
    /// null.
    /// </summary>
    public Zalbevan7DeviceManager(INativeApi nativeApi, ZalbevanMessageServer messageServer)
        : base(nativeApi, null)
    {
        this.Init(messageServer);
    }

    /// <summary>
    /// Shared by both constructors; the queue is only created here, and Start is what starts it.
    /// </summary>
    private void Init(ZalbevanMessageServer messageServer)
    {
        this._messageServer = messageServer;
        this.ExtendedDevicesMessageHandler = new ExtendedDevicesMessageHandler(this);
        this.RadialMenuMessageHandler = new RadialMenuMessageHandler(this.NativeApi, this, this.EvteFen);
        this.DeviceSettings = new Zalbevan7DeviceSettings();
        this._connectionEventsQueue = new BackgroundQueueEx<DeviceConnectionEvent>(this.ProcessDeviceConnection, "Device Connection Events Queue");
    }

    public void Start()
    {
        Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(Start)}");

        // Delete old wrapper log directory
        IoHelpers.DeleteDirectory(Path.Combine(Tracer.GetLogFileDirectory(), Zalbevan70Device.WrapperLogFileDirectory));

        // Stop detaches this handler again, so Start and Stop must be paired; a second Start
        // without a Stop would subscribe twice.
        this.DeviceSettings.SettingChanged += this.OnDeviceSettingChanged;

        // Start the connection event queue first to prevent events being dropped
        this._connectionEventsQueue.Start();

        // Add our message handling channels
        this._messageServer.AddChannel(this.RadialMenuMessageHandler);
        this._messageServer.AddChannel(this.ExtendedDevicesMessageHandler);

        // Only a later Started event launches the wrapper; Start itself never calls
        // StartDeviceWrapper.
        this._messageServer.Started += this.OnMessageServerStarted;

        // Start ourselves up!
        this.IsStarted = true;
        Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(Start)} ok");
    }

    public void Stop()
    {
        Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(Stop)}");

        // Cleared first, so IsStarted already reads false while the teardown below runs.
        this.IsStarted = false;

        this.DeviceSettings.SettingChanged -= this.OnDeviceSettingChanged;

        // Stop listening for new connections
        this._messageServer.Started -= this.OnMessageServerStarted;

        // Stop processing events
        this._connectionEventsQueue.Stop();

        // Stop restarting the wrapper
        this._wrapperProcessRunner.KeepRunning = false;

        // Remove all current devices
        this.RemoveAllDevices();

        // Remove our message handling channels
        this._messageServer.RemoveChannel(this.RadialMenuMessageHandler.ChannelName);
        this._messageServer.RemoveChannel(this.ExtendedDevicesMessageHandler.ChannelName);
        // Runs last, after the devices and channels are gone, and repeats the KeepRunning reset
        // before stopping the runner.
        this.StopDeviceWrapper();

        Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(Stop)} ok");
    }

    private void OnMessageServerStarted(object sender, ZalbevanMessageServerStartedEventArgs e)
    {
        // Each Started event launches the wrapper again through the same runner.
        this.StartDeviceWrapper();
    }

    public void StartDeviceWrapper()
    {
        // Joins the given directory with the Windows or Mac relative wrapper path, chosen by the
        // current platform.
        String GetProcessFilePath(String directory)
        {
            return Path.Combine(directory,
                Helpers.IsWindows() ? ExtendedDevicesMessageHandler.WrapperRelativePathWin : ExtendedDevicesMessageHandler.WrapperRelativePathMac);
        }

        var wrapperPath = GetProcessFilePath(Helpers.GetZalbevanBinaryDirectory());
        // If the wrapper is not in the binary directory, the parent of that directory is tried
        // instead; that fallback path is started without checking that it exists.
        if (!IoHelpers.FileExists(wrapperPath))
        {
            Tracer.Warning($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.StartDeviceWrapper)}: Can not find Action Deck wrapper");
            wrapperPath = GetProcessFilePath(Path.GetDirectoryName(Helpers.GetZalbevanBinaryDirectory()));
        }

        // Debug builds start the wrapper window minimized and other builds start it hidden; no
        // arguments are passed.
        this._wrapperProcessRunner.Start(wrapperPath, null, Helpers.IsDebugBuild() ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Hidden, null, ChildProcessRunnerFlags.None);
    }

    /// <summary>
    /// Stops the local runner first, then asks the wrapper over the extended devices channel to
    /// stop.
    /// </summary>
    public void StopDeviceWrapper()
    {
        this._wrapperProcessRunner.KeepRunning = false;
        this._wrapperProcessRunner.Stop();
        this.ExtendedDevicesMessageHandler.SendStopRequest();
    }

    /// <summary>
    /// Only sends the stop request; unlike StopDeviceWrapper, it leaves the runner and its
    /// KeepRunning flag untouched.
    /// </summary>
    public void RestartDeviceWrapper()
    {
        this.ExtendedDevicesMessageHandler.SendStopRequest();
    }

    /// <summary>
    /// Called when the wrapper reports in. From here on Sleep and WakeUp forward to the wrapper,
    /// and the id recorded here is what client-close events carry.
    /// </summary>
    public void ProcessWrapperStarted()
    {
        this._isSystemWokenUp = true;

        // Read from the runner, so it is the id of the process this manager launched.
        this._wrapperProcessId = this._wrapperProcessRunner.ProcessId;

        Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessWrapperStarted)}: Process Id {this._wrapperProcessId}");

        // EvteFen is null when built with the message server constructor. In that case the
        // wrapper is always woken.
        if ((this.EvteFen == null) || !this.EvteFen.IsSystemLocked)
        {
            this.WakeUp();
        }
    }

    public bool HasDevices()
    {
        return this._devices.Count > 0;
    }

    /// <summary>
    /// Compares types exactly, unlike EnumerateDevices(DeviceType) and GetDeviceCount(DeviceType),
    /// which take a mask; passing ZalbevanClassic | ZalbevanMiddle here matches no device whose own
    /// type is a single value.
    /// </summary>
    public bool HasDevices(DeviceType deviceType)
    {
        return this._devices.Values.Any(x => x.Type == deviceType);
    }

    /// <summary>
    /// Returns a snapshot array, so callers can iterate it while devices are added or removed.
    /// </summary>
    public Zalbevan7Device[] GetDevices()
    {
        return this._devices.Values.ToArray();
    }

    /// <summary>
    /// Returns the live Values view of the table, not a copy.
    /// </summary>
    public IEnumerable<Zalbevan7Device> EnumerateDevices()
    {
        return this._devices.Values;
    }

    public IEnumerable<Zalbevan7Device> EnumerateDevices(DeviceType deviceType)
    {
        // deviceType can be a combined mask. For example, ZalbevanClassic | ZalbevanMiddle returns
        // both kinds of device. The sequence is lazy and reads the live table.
        return this._devices.Values.Where(x => deviceType.HasFlag(x.Type));
    }

    /// <summary>
    /// Lazy: the table is read only as the caller iterates, and each device is filtered by its
    /// runtime type, so T = Zalbevan7Device yields every device.
    /// </summary>
    public IEnumerable<T> EnumerateDevices<T>() where T : Zalbevan7Device
    {
        foreach (var device in this._devices.Values.Where(x => x is T))
        {
            var typedManager = device as T;
            if (typedManager != null)
            {
                yield return typedManager;
            }
        }
    }

    public int GetDeviceCount()
    {
        return this._devices.Count;
    }

    /// <summary>
    /// Uses the same mask rule as EnumerateDevices; with ZalbevanClassic | ZalbevanMiddle and one
    /// ZalbevanClassic, one ZalbevanMiddle and one ZalbevanWheel device stored, the count is 2.
    /// </summary>
    public int GetDeviceCount(DeviceType deviceType)
    {
        return this._devices.Count(x => deviceType.HasFlag(x.Value.Type));
    }

    public bool HasDevice(string deviceId)
    {
        return this._devices.ContainsKey(deviceId);
    }

    /// <summary>
    /// Logs every miss, including misses from the typed lookups and GetDevice, so a failed typed
    /// lookup for a missing id writes two trace lines.
    /// </summary>
    public bool TryGetDevice(String deviceId, out Zalbevan7Device device)
    {
        if (this._devices.TryGetValue(deviceId, out device))
        {
            return true;
        }
        Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.TryGetDevice)}: No device for {deviceId}");
        return false;
    }

    /// <summary>
    /// Each typed overload binds to the private generic method, because its out parameter is a type
    /// derived from Zalbevan7Device.
    /// </summary>
    public bool TryGetDevice70(String deviceId, out Zalbevan70Device device)
    {
        return this.TryGetDevice(deviceId, out device);
    }

    public bool TryGetDevice71(String deviceId, out Zalbevan71Device device)
    {
        return this.TryGetDevice(deviceId, out device);
    }

    public bool TryGetDevice72(String deviceId, out Zalbevan72Device device)
    {
        return this.TryGetDevice(deviceId, out device);
    }

    /// <summary>
    /// Succeeds only when the id is present and the stored device is a TDevice; a stored device of
    /// any other type gives false, with device set to null.
    /// </summary>
    private bool TryGetDevice<TDevice>(String deviceId, out TDevice device) where TDevice : Zalbevan7Device
    {
        if (!this.TryGetDevice(deviceId, out var found))
        {
            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.TryGetDevice)}: No {typeof(TDevice).Name} for {deviceId}");
            device = null;
            return false;
        }

        var typedDevice = found as TDevice;
        if (typedDevice == null)
        {
            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.TryGetDevice)}: No {typeof(TDevice).Name} for {deviceId}");
            device = null;
            return false;
        }

        device = typedDevice;
        return true;
    }

    /// <summary>
    /// Returns null for an unknown id, after TryGetDevice has logged the miss.
    /// </summary>
    public Zalbevan7Device GetDevice(String deviceId)
    {
        if (!this.TryGetDevice(deviceId, out var device))
        {
            return null;
        }
        return device;
    }

    /// <summary>
    /// ORs together the types of all current devices; an empty table gives None, and one
    /// ZalbevanClassic plus one ZalbevanWheel device give ZalbevanClassic | ZalbevanWheel.
    /// </summary>
    public DeviceType GetDeviceTypes()
    {
        DeviceType deviceTypes = DeviceType.None;
        foreach (var device in this._devices.Values)
        {
            deviceTypes |= device.Type;
        }
        return deviceTypes;
    }

    public Boolean IsDevioLoggingEnabled()
    {
        return this.ExtendedDevicesMessageHandler.IsDevioLoggingEnabled();
    }

    public Boolean EnableDevioLogging(Boolean enable)
    {
        return this.ExtendedDevicesMessageHandler.EnableDevioLogging(enable);
    }

    /// <summary>
    /// Callers take the device out of the table before calling this. It raises DeviceDisconnected,
    /// detaches this manager's handlers, then closes and disposes the device.
    /// </summary>
    private void RemoveDevice(Zalbevan7Device device)
    {
        Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.RemoveDevice)}: Device id {device.DeviceId}");

        this.DeviceDisconnected?.Invoke(this, new DeviceDisconnectedEventArgs(-1, device.Type, device.DeviceId));

        // Clears RadialMenuDevice whenever the removed device is Zalbevan72-typed.
        if (device.Type.IsZalbevan72())
        {
            this.RadialMenuDevice = null;
        }

        // The extra handlers exist only on Zalbevan70Device, so they are detached only when this
        // cast succeeds, matching how ProcessDeviceConnectedEvent attached them.
        var device70 = device as Zalbevan70Device;

        // Unsubscribe from device events
        device.ButtonEvent -= this.OnDeviceButtonEvent;
        device.EncoderEvent -= this.OnDeviceEncoderEvent;
        if (device70 != null)
        {
            device70.BrightnessChanged -= this.OnDeviceBrightnessEvent;
            device70.KeepAliveTimedOut -= this.OnKeepAliveTimedOut;
            device70.DeviceStateChanged -= this.OnDeviceStateChanged;
            device70.DeviceReady -= this.OnDeviceReady;
        }

        device.Close();
        device.Dispose();

        Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.RemoveDevice)}: Complete");
    }

    /// <summary>
    /// Copies and clears the table before closing anything, so the table is already empty when
    /// DeviceDisconnected handlers run.
    /// </summary>
    private void RemoveAllDevices()
    {
        var devicesToClose = this._devices.Values.ToList();
        this._devices.Clear();

        foreach (var device in devicesToClose)
        {
            this.RemoveDevice(device);
        }
    }

    private void RemoveAllHardwareDevices()
    {
        // The same predicate selects the devices to close and the entries to remove. Zalbevan72
        // devices stay in the table and stay open.
        var deviceToClose = this._devices.Where(IsNotZalbevan72Device).Select(pair => pair.Value).ToList();
        this._devices.RemoveAll(IsNotZalbevan72Device);

        foreach (var device in deviceToClose)
        {
            this.RemoveDevice(device);
        }
    }

    /// <summary>
    /// Static, so the same method group can be passed to both Where and RemoveAll in
    /// RemoveAllHardwareDevices.
    /// </summary>
    internal static bool IsNotZalbevan72Device(KeyValuePair<String, Zalbevan7Device> pair)
    {
        return pair.Value.Type.IsZalbevan72() == false;
    }

    #region Device event handlers

    /// <summary>
    /// Each handler in this region re-raises a device event with this manager as the sender and the
    /// device's arguments unchanged.
    /// </summary>
    private void OnDeviceButtonEvent(object s, DeviceButtonEventArgs e)
    {
        this.ButtonEvent?.Invoke(this, e);
    }

    private void OnDeviceEncoderEvent(object s, DeviceEncoderEventArgs e)
    {
        this.EncoderEvent?.Invoke(this, e);
    }

    private void OnDeviceBrightnessEvent(object s, DeviceBrightnessChangedEventArgs e)
    {
        this.BrightnessChanged?.Invoke(this, e);
    }

    private void OnKeepAliveTimedOut(object s, DeviceKeepAliveTimeoutEventArgs e)
    {
        this.KeepAliveTimedOut?.Invoke(this, e);
    }

    private void OnDeviceStateChanged(object s, Zalbevan70DeviceStateChangedEventArgs e)
    {
        this.DeviceStateChanged?.Invoke(this, e);
    }

    private void OnDeviceReady(object s, Zalbevan70DeviceReadyEventArgs e)
    {
        this.DeviceReady?.Invoke(this, e);
    }

    #endregion

    #region Device setting handlers

    private void OnDeviceSettingChanged(object sender, Zalbevan7DeviceSettingChangedEventArgs e)
    {
        // Brightness goes only to Zalbevan70 devices and is force-sent even if the value looks
        // unchanged. The scale factor goes only to Zalbevan72 devices.
        if (e.SettingName == Zalbevan7DeviceSetting.DisplayBrightness)
        {
            foreach (Zalbevan7Device device in this.EnumerateDevices())
            {
                if (device is Zalbevan70Device device70)
                {
                    device70.SetBrightness(this.DeviceSettings.DisplayBrightness, forceSend: true);
                }
            }
        }
        else if (e.SettingName == Zalbevan7DeviceSetting.ScaleFactor)
        {
            foreach (Zalbevan7Device device in this.EnumerateDevices())
            {
                if (device is Zalbevan72Device device72)
                {
                    device72.SetScaleFactor(this.DeviceSettings.ScaleFactor);
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Contextual wheel devices are those of type ZalbevanMiddle, compared by exact type.
    /// </summary>
    public bool HasContextualWheelDevices() => this.HasDevices(DeviceType.ZalbevanMiddle);

    /// <summary>
    /// Sets the flag before anything else, so from this point events queued or handled are dropped
    /// unless they concern a Zalbevan72 device.
    /// </summary>
    public void Sleep()
    {
        this._isSystedGoingToSleep = true;
        // The wrapper is told to sleep only once it has reported in through ProcessWrapperStarted.
        if (this._isSystemWokenUp)
        {
            // Tell Action Deck wrapper to go to sleep
            this.ExtendedDevicesMessageHandler.GoSleep();
        }

        // Discard any connection events
        this._connectionEventsQueue.Clear();
        // Runs after the queue is cleared; an event the queue thread is already handling is caught
        // by the sleep checks in ProcessDeviceConnection and ProcessDeviceConnectedEvent.
        this.RemoveAllHardwareDevices();
    }

    /// <summary>
    /// Clears the flag so new connection events are accepted again; the devices Sleep dropped come
    /// back only when new connect events arrive.
    /// </summary>
    public void WakeUp()
    {
        this._isSystedGoingToSleep = false;

        // Action Deck wrapper may still be sleeping, make sure it is not
        if (this._isSystemWokenUp)
        {
            this.ExtendedDevicesMessageHandler.WakeUp();
        }
    }

    /// <summary>
    /// Gives RemoveAndEnqueue a predicate that matches queued events whose DeviceId equals this one
    /// by EqualsNoCase.
    /// </summary>
    public void OnDeviceConnected(Zalbevan7DeviceInfo deviceInfo)
    {
        this.EnqueueDeviceConnectionEvent(new DeviceConnectionEvent(deviceInfo), x => x.DeviceId.EqualsNoCase(deviceInfo.DeviceId));
    }

    public void OnDeviceDisonnected(String deviceId)
    {
        this.EnqueueDeviceConnectionEvent(new DeviceConnectionEvent(deviceId), x => x.DeviceId.EqualsNoCase(deviceId));
    }

    /// <summary>
    /// Uses a predicate that matches every queued event, and captures the current wrapper id, which
    /// is -1 if no wrapper has reported in.
    /// </summary>
    public void OnClientConnectionClosed()
    {
        this.EnqueueDeviceConnectionEvent(new DeviceConnectionEvent(this._wrapperProcessId), x => true);
    }

    private DeviceType GetConnectionEventDeviceType(DeviceConnectionEvent connectionEvent)
    {
        switch (connectionEvent.ConnectionType)
        {
            case ConnectionType2.Connect2:
                return connectionEvent.DeviceInfo.DeviceType;

            // For a disconnect, the type comes from the live device table. An unknown id gives
            // None, and IsSleeping treats None as not Zalbevan72, so such events are discarded
            // during sleep.
            case ConnectionType2.Disconnect:
                {
                    if (this.TryGetDevice(connectionEvent.DeviceId, out var device))
                    {
                        return device.Type;
                    }
                    else
                    {
                        return DeviceType.None;
                    }
                }
            // ClientClose ends up here, so a client close queued or handled during sleep is judged
            // as None and discarded by IsSleeping.
            default:
                return DeviceType.None;
        }
    }

    /// <summary>
    /// Only Zalbevan72 devices keep receiving connection events while the system is going to sleep.
    /// Every other type, including None, counts as sleeping.
    /// </summary>
    private bool IsSleeping(DeviceType deviceType)
    {
        return this._isSystedGoingToSleep && deviceType.IsZalbevan72() == false;
    }

    /// <summary>
    /// For a disconnect, the type is looked up in the table at the moment of the call, so an event
    /// checked when queued and again on the queue thread can get different answers.
    /// </summary>
    private bool IsSleeping(DeviceConnectionEvent connectionEvent)
    {
        return this.IsSleeping(this.GetConnectionEventDeviceType(connectionEvent));
    }

    private void EnqueueDeviceConnectionEvent(DeviceConnectionEvent connectionEvent, Predicate<DeviceConnectionEvent> removePredicate)
    {
        // Checked here and again in ProcessDeviceConnection, because Sleep can begin after an
        // event is queued; Sleep clears the queue but cannot stop an event already being handled.
        if (this.IsSleeping(connectionEvent))
        {
            Tracer.Warning($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.EnqueueDeviceConnectionEvent)}: Discarding event");
            return;
        }

        this._connectionEventsQueue.RemoveAndEnqueue(connectionEvent, removePredicate);
    }

    /// <summary>
    /// Runs on the device connection queue thread
    /// </summary>
    private void ProcessDeviceConnection(DeviceConnectionEvent connectionEvent)
    {
        if (this.IsSleeping(connectionEvent))
        {
            Tracer.Warning($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnection)}: Discarding event");
            return;
        }

        switch (connectionEvent.ConnectionType)
        {
            case ConnectionType2.Connect2:
                this.ProcessDeviceConnectedEvent(connectionEvent.DeviceInfo);
                break;
            case ConnectionType2.Disconnect:
                this.ProcessDeviceDisconnectedEvent(connectionEvent.DeviceId);
                break;
            case ConnectionType2.ClientClose:
                this.ProcessClientCloseEvent(connectionEvent.WrapperProcessId);
                break;
            default:
                return;
        }
    }


    /// <summary>
    /// Returns true only after the device is opened, stored, subscribed and announced; every
    /// failure path logs and returns false, and any exception is caught and logged.
    /// </summary>
    private bool ProcessDeviceConnectedEvent(Zalbevan7DeviceInfo deviceInfo)
    {
        try
        {
            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: {deviceInfo.DeviceType} {deviceInfo.DeviceId}");

            // An id already in the table rejects the event, so the existing device stays and no
            // new object is created.
            if (this._devices.ContainsKey(deviceInfo.DeviceId))
            {
                Tracer.Error($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: Already have device");
                return false;
            }

            Zalbevan7Device device;
            switch (deviceInfo.DeviceType)
            {
                case DeviceType.ZalbevanClassic:
                    device = new Zalbevan70Device(deviceInfo, this._extendedDevicesMessageHandler, this.DeviceSettings);
                    break;

                case DeviceType.ZalbevanMiddle:
                    device = new Zalbevan71Device(deviceInfo, this.ExtendedDevicesMessageHandler, this.DeviceSettings);
                    break;

                // RadialMenuDevice is assigned and its image size set before the device is opened.
                case DeviceType.ZalbevanWheel:
                    this.RadialMenuDevice = new Zalbevan72Device(deviceInfo, this.DeviceSettings, this.RadialMenuMessageHandler, this.NativeApi);
                    device = this.RadialMenuDevice;
                    this.RadialMenuDevice.SetImageSize(deviceInfo.ImageWidth, deviceInfo.ImageHeight);
                    break;

                default:
                    Tracer.Error($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: Unknown device type {deviceInfo.DeviceType}");
                    return false;
            }

            // A device that fails to open is neither stored nor announced.
            if (!device.Open())
            {
                Tracer.Error($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: Failed to open device {deviceInfo.DeviceId}");
                return false;
            }

            // Are we sleeping?
            if (this.IsSleeping(deviceInfo.DeviceType))
            {
                Tracer.Error($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: Sleeping, device approaching");
                device.Close();
                device.Dispose();
                return false;
            }

            // Add device to database and raise connection event
            if (!this._devices.TryAdd(device.DeviceId, device))
            {
                Tracer.Error($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}: Another device with same DeviceId exists closing inserted.");
                return false;
            }

            // Subscribe to common events
            device.ButtonEvent += this.OnDeviceButtonEvent;
            device.EncoderEvent += this.OnDeviceEncoderEvent;

            // Subscribe to Colour device specific events
            if (device is Zalbevan70Device device70)
            {
                device70.BrightnessChanged += this.OnDeviceBrightnessEvent;
                device70.KeepAliveTimedOut += this.OnKeepAliveTimedOut;
                device70.DeviceStateChanged += this.OnDeviceStateChanged;
                device70.DeviceReady += this.OnDeviceReady;
            }

            // Save the detected device's type
            if (!device.Type.IsZalbevan72())
            {
                // Zalbevan72 devices are never recorded as the last seen device type.
                ZalbevanSettings.Instance.SetLastSeenDevice(device.Type);
            }

            // Raised last, once the device is stored and subscribed, so handlers can already find
            // it through TryGetDevice.
            this.DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(-1, device.Type, device.DeviceId));

            Tracer.Trace($"{nameof(ExtendedDevicesMessageHandler)}.{nameof(this.ProcessDeviceConnectedEvent)}: {device.DeviceId} ready");
        }
        catch (Exception exception)
        {
            Tracer.Error(exception, $"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceConnectedEvent)}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns false for an unknown id after TryGetDevice logs the miss; a known device is taken
    /// out of the table and then shut down through RemoveDevice.
    /// </summary>
    private bool ProcessDeviceDisconnectedEvent(String deviceId)
    {
        try
        {
            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceDisconnectedEvent)}: {deviceId}");

            if (!this.TryGetDevice(deviceId, out var device))
            {
                return false;
            }

            // Remove device and start shutting it down
            if (!this._devices.TryRemove(deviceId, out _))
            {
                Tracer.Error($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceDisconnectedEvent)}: Failed to remove device {deviceId}");
            }

            this.RemoveDevice(device);
            Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceDisconnectedEvent)}: {deviceId} done");
        }
        catch (Exception exception)
        {
            Tracer.Error(exception, $"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessDeviceDisconnectedEvent)}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Removes every non-Zalbevan72 device, then kills the wrapper process named in the event.
    /// </summary>
    private void ProcessClientCloseEvent(Int32 wrapperProcessId)
    {
        Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessClientCloseEvent)}: Wrapper {wrapperProcessId}");

        // Remove all hardware devices
        this.RemoveAllHardwareDevices();

        // A negative id means no wrapper had reported in when the event was queued, so there is no
        // process to kill.
        if (wrapperProcessId < 0)
        {
            return;
        }

        Tracer.Trace($"{nameof(Zalbevan7DeviceManager)}.{nameof(this.ProcessClientCloseEvent)}: Killing wrapper process {wrapperProcessId}");
        this.NativeApi.GetNativeMethods().KillProcess(wrapperProcessId);

        // The stored id is reset only when it still names the killed process; for example, an
        // event carrying 1200 that arrives after a newer wrapper stored 1350 kills 1200 and keeps
        // 1350.
        if (this._wrapperProcessId != wrapperProcessId)
        {
            return;
        }

        this._wrapperProcessId = -1;
    }

    /// <summary>
    /// Immutable record of one queued notification. Each constructor sets only the fields for its
    /// kind, so DeviceInfo is null for a disconnect, DeviceId is null for a client close, and
    /// WrapperProcessId is 0 for a connect or disconnect.
    /// </summary>
    private class DeviceConnectionEvent
    {
        private readonly ConnectionType2 _connectionType;

        public ConnectionType2 ConnectionType
        {
            get => this._connectionType;
        }

        private readonly Zalbevan7DeviceInfo _deviceInfo;
        public Zalbevan7DeviceInfo DeviceInfo
        {
            get => this._deviceInfo;
        }

        private readonly String _deviceId;
        public String DeviceId
        {
            get => this._deviceId;
        }

        private readonly Int32 _wrapperProcessId;
        public Int32 WrapperProcessId
        {
            get => this._wrapperProcessId;
        }

        public DeviceConnectionEvent(Zalbevan7DeviceInfo deviceInfo)
        {
            this._connectionType = ConnectionType2.Connect2;
            this._deviceInfo = deviceInfo;
            // Copies the id out of the info, so the queue predicates can compare DeviceId on
            // connect and disconnect events alike.
            this._deviceId = deviceInfo.DeviceId;
        }

        public DeviceConnectionEvent(String deviceId)
        {
            this._connectionType = ConnectionType2.Disconnect;
            this._deviceId = deviceId;
        }

        public DeviceConnectionEvent(Int32 wrapperProcessId)
        {
            this._connectionType = ConnectionType2.ClientClose;
            this._wrapperProcessId = wrapperProcessId;
        }
    }

    private enum ConnectionType2
    {
        Connect2,
        Disconnect,
        ClientClose
    }
}
