/*
 * Tracks Zalbevan2 hardware from discovery to connection and forwards each connected device's
 * events through this manager's own events. Start subscribes to a DeviceDiscoveryManager. Each
 * discovery is recorded in a table of detected devices and then connected through ConnectDevice. A
 * 100 ms timer retries any detected entry that has no connected device yet. Connected devices live
 * in a case-insensitive dictionary that every query method reads. Loss events from discovery or
 * from an adapter both end in DisconnectDevice. While a flashing MCU id is set, non-firmware
 * discoveries and non-matching devices are turned away. Bluetooth devices must also appear in a
 * paired-serial list that is persisted in settings.
 */
#region Namespaces

using Zalbevan.Midi;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

#endregion

namespace EvteFen.Devices.Zalbevan2Devices;

public class Zalbevan2DeviceManager : EvteFenManagerBase
{
    /// <summary>
    /// Connected devices keyed by device id, compared case-insensitively, so ids that differ only
    /// in case map to one device. Only ConnectDevice adds entries; DisconnectDevice and Stop remove
    /// them.
    /// </summary>
    private readonly ConcurrentDictionary<String, Zalbevan2Device> _devices;
    /// <summary>
    /// Ids whose ConnectDevice call is still running. Guarded by its own lock so a discovery event
    /// and a timer retry cannot build two devices for one id.
    /// </summary>
    private readonly List<String> _connectingDeviceIds = new List<String>();
    /// <summary>
    /// Discovery arguments of every device seen and not yet reported lost, kept so the retry timer
    /// can call ConnectDevice again with the same arguments.
    /// </summary>
    private readonly ConcurrentDictionaryNoCase<DeviceDiscoveryEventArgs> _detectedDevices = new ConcurrentDictionaryNoCase<DeviceDiscoveryEventArgs>();
    private readonly Timer _detectedDevicesTimer = new Timer();
    /// <summary>
    /// Serial numbers the user has paired, loaded from settings in Start and written back on each
    /// PairBluetoothDevice call.
    /// </summary>
    private readonly List<String> _pairedBluetoothDevices = new List<String>();

    public event EventHandler<DeviceDiscoveryEventArgs> DiscoveryEvent;

    public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;

    public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

    public event EventHandler<DeviceRawDataEventArgs> InputMessageEvent;

    public event EventHandler<DeviceRawDataEventArgs> OutputMessageEvent;

    public event EventHandler<DeviceRawDataEventArgs> UnknownEvent;

    public event EventHandler<DeviceButtonEventArgs> ButtonEvent;

    public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;

    public event EventHandler<DeviceTouchEventArgs> TouchEvent;

    public event EventHandler<DeviceMidiEventArgs> MidiEvent;

    public event EventHandler<DeviceErrorEventArgs> ErrorEvent;

    public event EventHandler<DeviceTraceEventArgs> TraceEvent;

    public DeviceDiscoveryManager DiscoveryManager => this._discoveryManager;

    private readonly DeviceDiscoveryManager _discoveryManager;

    public Boolean BluetoothPairingCheckDisabled { get; set; }

    public Boolean RawConnection { get; set; }

    public Boolean IsStarted { get; private set; }

    /// <summary>
    /// The retry timer is configured here but only runs between Start and Stop.
    /// </summary>
    public Zalbevan2DeviceManager(INativeApi nativeApi)
        : base(nativeApi)
    {
        this._devices = new ConcurrentDictionary<String, Zalbevan2Device>(StringComparer.OrdinalIgnoreCase);
        this._discoveryManager = new DeviceDiscoveryManager(nativeApi);
        // Interval in milliseconds, so with AutoReset the retry check runs about ten times a
        // second.
        this._detectedDevicesTimer.Interval = 100;
        this._detectedDevicesTimer.AutoReset = true;
        this._detectedDevicesTimer.Elapsed += this.DetectedDevicesTimerElapsed;
    }

    public void Start(DeviceDiscoveryMediaType mediaTypes = DeviceDiscoveryMediaType.All)
    {
        try
        {
            // NativeApi doubles as the lock that serialises Start and Stop, so a concurrent Start
            // and Stop cannot interleave their subscribe and unsubscribe steps.
            lock (this.NativeApi)
            {
                if (this.IsStarted)
                {
                    Tracer.Trace("Zalbevan2DeviceManager.Start: already started");
                    return;
                }
                Tracer.Trace("Zalbevan2DeviceManager.Start: on entry");
                this._pairedBluetoothDevices.Clear();
                // The paired list is rebuilt from the comma-separated setting on each Start, so
                // edits made to the setting while stopped are picked up; an empty setting is
                // passed to SplitCsv as is.
                this._pairedBluetoothDevices.AddRange(ZalbevanSettings.Instance.Get(SettingsKey.PAIRED_BLUETOOTH_DEVICES, "", null).SplitCsv(','));
                // The timer and both handlers are in place before DiscoveryManager.Start, so
                // discoveries raised as soon as discovery begins are already handled.
                this._detectedDevicesTimer.Start();
                this.DiscoveryManager.DiscoveryEvent += this.OnDiscoveryEvent;
                this.DiscoveryManager.DiscoveryStopped += this.OnDiscoveryStopped;
                this.DiscoveryManager.Start(mediaTypes);
                // Set last, so IsStarted becomes true only when every step above ran without
                // throwing; exceptions are traced and swallowed below.
                this.IsStarted = true;
                Tracer.Trace("Zalbevan2DeviceManager.Start: on exit");
            }
        }
        catch (Exception ex)
        {
            Tracer.Trace("Zalbevan2DeviceManager.Start: exception caught:", ex);
        }
    }

    public void Stop()
    {
        try
        {
            lock (this.NativeApi)
            {
                if (!this.IsStarted)
                {
                    Tracer.Trace("Zalbevan2DeviceManager.Stop: not started");
                    return;
                }
                // Cleared first so a second Stop, or a Start waiting on the lock, sees the new
                // state.
                this.IsStarted = false;
                Tracer.Trace("Zalbevan2DeviceManager.Stop: on entry");
                // Timer and discovery are stopped and unsubscribed before the device loop, so
                // retry and discovery stop being started while devices are torn down.
                this._detectedDevicesTimer.Stop();
                this.DiscoveryManager.Stop();
                this.DiscoveryManager.DiscoveryStopped -= this.OnDiscoveryStopped;
                this.DiscoveryManager.DiscoveryEvent -= this.OnDiscoveryEvent;
                // Each device is reset with true, announced as disconnected, then closed and
                // disposed; the dictionary is emptied only after the loop.
                foreach (var device in this._devices.Values)
                {
                    device.Reset(true);
                    if (this.DeviceDisconnected != null)
                    {
                        this.DeviceDisconnected.Invoke(this, new DeviceDisconnectedEventArgs(-1, device.Type, device.DeviceId));
                    }
                    device.Close();
                    device.Dispose();
                }
                this._devices.Clear();
                Tracer.Trace("Zalbevan2DeviceManager.Stop: on exit");
            }
        }
        catch (Exception ex)
        {
            Tracer.Trace("Zalbevan2DeviceManager.Stop: exception caught:", ex);
        }
    }

    public Boolean IsBluetoothEnabled()
    {
        // Bitmask test: true only when the HIDBluetooth bit is set in the discovery manager's
        // current media types, whatever other bits are set.
        return (Int32)DeviceDiscoveryMediaType.HIDBluetooth == ((Int32)this.DiscoveryManager.GetMediaTypes() & (Int32)DeviceDiscoveryMediaType.HIDBluetooth);
    }

    public Boolean EnableBluetooth(Boolean enable)
    {
        // The setting stores the inverse, so enable=true writes "False" under DISABLE_BLUETOOTH;
        // the result returned is the discovery manager's own.
        ZalbevanSettings.Instance.Set(SettingsKey.DISABLE_BLUETOOTH, (!enable).ToString(), null);
        return this.DiscoveryManager.EnableDiscoveries(DeviceDiscoveryMediaType.HIDBluetooth, enable);
    }

    public IReadOnlyCollection<String> GetPairedBluetoothDevices()
    {
        return this._pairedBluetoothDevices;
    }

    public Boolean IsBluetoothDevicePaired(String serialNumber)
    {
        // Uses List.Contains, which compares exactly, while ConnectDevice matches serials
        // case-insensitively.
        return this._pairedBluetoothDevices.Contains(serialNumber);
    }

    /// <summary>
    /// Idempotent: pairing a listed serial or unpairing an unlisted one leaves the list unchanged.
    /// The list is saved as a comma-joined string on every call, and the method returns true in
    /// every case.
    /// </summary>
    public Boolean PairBluetoothDevice(String serialNumber, Boolean pair)
    {
        if (pair)
        {
            if (!this._pairedBluetoothDevices.Contains(serialNumber))
            {
                this._pairedBluetoothDevices.Add(serialNumber);
            }
        }
        else if (this._pairedBluetoothDevices.Contains(serialNumber))
        {
            this._pairedBluetoothDevices.Remove(serialNumber);
        }
        ZalbevanSettings.Instance.Set(SettingsKey.PAIRED_BLUETOOTH_DEVICES, String.Join(",", this._pairedBluetoothDevices), null);
        return true;
    }

    public Boolean HasDevices()
    {
        return this._devices.Count > 0;
    }

    public Boolean HasDevices(DeviceType deviceType)
    {
        // Exact type equality, unlike EnumerateDevices and GetDeviceCount, which test whether the
        // device's type bits lie within a mask.
        return this._devices.Values.Any(device => device.Type == deviceType);
    }

    public Zalbevan2Device[] GetDevices()
    {
        return this._devices.Values.ToArray();
    }

    public Zalbevan2Device[] GetDevices(DeviceDiscoveryMediaType mediaType)
    {
        // Keeps devices whose media type bits are all contained in mediaType, so passing a union
        // of two media types returns devices of either kind.
        return this._devices.Values.Where(device => (mediaType & device.MediaType) == device.MediaType).ToArray();
    }

    public Zalbevan2Device[] GetDevices(DeviceType deviceType)
    {
        return this.EnumerateDevices(deviceType).ToArray();
    }

    public IEnumerable<Zalbevan2Device> EnumerateDevices()
    {
        return this._devices.Values;
    }

    public IEnumerable<Zalbevan2Device> EnumerateDevices(DeviceType deviceType)
    {
        // HasFlag is true when every bit of device.Type is set in deviceType, so passing a union
        // of types enumerates devices of any of them.
        return this._devices.Values.Where(device => deviceType.HasFlag(device.Type));
    }

    public Int32 GetDeviceCount()
    {
        return this._devices.Count;
    }

    public Int32 GetDeviceCount(DeviceType deviceType)
    {
        return this._devices.Values.Count(device => deviceType.HasFlag(device.Type));
    }

    public Boolean TryGetDevice(String deviceId, out Zalbevan2Device device)
    {
        // Lookup is case-insensitive because of the dictionary's comparer.
        return this._devices.TryGetValue(deviceId, out device);
    }

    public Zalbevan2Device GetDevice(String deviceId)
    {
        Zalbevan2Device device;
        if (this.TryGetDevice(deviceId, out device))
        {
            return device;
        }
        Tracer.Trace("Zalbevan2DeviceManager.GetDevice: failed since deviceId (" + deviceId + ") not found.");
        return null;
    }

    public DeviceType GetDeviceTypes()
    {
        // ORs every connected device's type together; with no devices the result is the default,
        // empty value.
        return this._devices.Values.Aggregate(default(DeviceType), (types, device) => types | device.Type);
    }

    public Boolean HasContextualWheelDevices()
    {
        const DeviceType deviceTypes = DeviceType.ZalbevanCt | DeviceType.ZalbevanLive | DeviceType.ZalbevanLiveS;
        // True when any device carries at least one of the three types in the mask.
        return this._devices.Values.Any(device => (device.Type & deviceTypes) != 0);
    }

    public Zalbevan2Device GetDeviceByMcuId(String deviceMcuId)
    {
        // Returns the first device whose McuIdString matches ignoring case; a miss is traced and
        // yields null.
        var device = this._devices.Values.FirstOrDefault(candidate => candidate.McuIdString.EqualsNoCase(deviceMcuId));
        if (device == null)
        {
            Tracer.Trace("Zalbevan2DeviceManager.GetDeviceByMcuId: device with mcuId " + deviceMcuId + " not found");
        }
        return device;
    }

    /// <summary>
    /// Flashing mode is defined only by whether an MCU id is set, so calling FlashingStarted with
    /// null leaves the manager out of flashing mode.
    /// </summary>
    private Boolean _isFlashingOngoing => _flashingDeviceMcuId != null;

    private Byte[] _flashingDeviceMcuId = null;

    /// <summary>
    /// While set, OnDiscoveryEvent drops non-firmware discoveries, ConnectDevice rejects devices
    /// with another MCU id, and the post-connect Reset is skipped. FlashingFinished must be called
    /// to return to normal handling.
    /// </summary>
    public void FlashingStarted(Byte[] flashingDeviceMcuId)
    {
        _flashingDeviceMcuId = flashingDeviceMcuId;
    }

    public void FlashingFinished()
    {
        _flashingDeviceMcuId = null;
    }

    private void OnDiscoveryEvent(Object sender, DeviceDiscoveryEventArgs e)
    {
        // The raw discovery is forwarded before any filtering, so subscribers also see devices
        // ignored during flashing and duplicates.
        if (this.DiscoveryEvent != null)
        {
            this.DiscoveryEvent(this, e);
        }
        if (e.IsDiscovered)
        {
            // During flashing only Firmware and BootloaderVersion discoveries go on; anything else
            // is neither recorded nor connected, so the retry timer will not pick it up later.
            if (this._isFlashingOngoing && e.MediaType != DeviceDiscoveryMediaType.Firmware && e.MediaType != DeviceDiscoveryMediaType.BootloaderVersion)
            {
                Tracer.Warning($"Zalbevan2DeviceManager: ignoring {e.MediaType} device {e.DeviceId} during flashing");
                return;
            }
            lock (this._detectedDevices)
            {
                // A duplicate discovery for a recorded id is dropped. Retries for that id come
                // from the timer, which reuses the stored arguments.
                if (this._detectedDevices.ContainsKey(e.DeviceId))
                {
                    Tracer.Warning("Zalbevan2DeviceManager.OnDiscoveryEvent: device " + e.DeviceId + " already detected");
                    return;
                }
                this._detectedDevices[e.DeviceId] = e;
            }
            // Connection runs synchronously on the discovery event's thread; a null result means
            // rejected, failed or already handled, and then no telemetry is sent.
            var connectedDevice = this.ConnectDevice(e);
            if (connectedDevice != null)
            {
                var now = DateTime.Now;
                // Tick difference divided by TicksPerMillisecond gives milliseconds; for example
                // 25,000,000 ticks apart gives 2500.
                var connectTime = (now.Ticks - connectedDevice.DeviceDetectedTicks) / TimeSpan.TicksPerMillisecond;
                ServiceTelemetrySender.DeviceConnect(connectedDevice, connectTime);
                Tracer.Warning($@"Zalbevan2DeviceManager.OnDiscoveryEvent: total connect time = {connectTime/1000.0f:0.00}ms");
            }
        }
        else
        {
            DeviceDiscoveryEventArgs removedArgs;
            lock (this._detectedDevices)
            {
                // Removed from the detected table first so the retry timer stops trying to
                // reconnect the lost device; the removed value is not used.
                this._detectedDevices.TryRemove(e.DeviceId, out removedArgs);
            }
            this.DisconnectDevice(e.DeviceId);
        }
    }
    /// <summary>
    /// Runs on timer threads every 100 ms while started. The scratch list is cleared and refilled
    /// under the detected-table lock, so overlapping ticks do not share it mid-build.
    /// </summary>
    private void DetectedDevicesTimerElapsed(Object sender, EventArgs e)
    {
        lock (this._detectedDevices)
        {
            this._detectedButNotConnectedDevices.Clear();
            foreach (var kvp in this._detectedDevices)
            {
                if (!this._devices.ContainsKey(kvp.Key))
                {
                    // Detected but absent from the connected dictionary, either because an earlier
                    // connect failed or was rejected, or because one is still running.
                    this._detectedButNotConnectedDevices.Add(kvp.Value);
                }
            }
            if (this._detectedButNotConnectedDevices.Count == 0)
            {
                return;
            }
            Tracer.Warning($"Zalbevan2DeviceManager.OnCheckForDetectedDevicesTimerElapsed: {this._detectedButNotConnectedDevices.Count} devices detected but not connected");
            foreach (var detectedDevice in this._detectedButNotConnectedDevices)
            {
                Tracer.Trace("Zalbevan2DeviceManager.OnCheckForDetectedDevicesTimerElapsed: ConnectDevice for " + detectedDevice.DeviceId);
                // Each retry runs as a separate task outside this lock; ConnectDevice's
                // in-progress list turns a retry that overlaps a running connect into a no-op.
                Helpers.StartNewTask(() => this.ConnectDevice(detectedDevice), TaskCreationOptions.DenyChildAttach);
            }
        }
    }

    /// <summary>
    /// Clears detected entries for the stopped media type so the timer stops retrying them; devices
    /// already connected through that media type stay connected.
    /// </summary>
    private void OnDiscoveryStopped(Object sender, DeviceDiscoveryManagerEventArgs e)
    {
        lock (this._detectedDevices)
        {
            Tracer.Trace($@"Zalbevan2DeviceManager.OnDiscoveryStopped: {e.MediaType}");
            var deviceIdsToRemove = new List<String>();
            foreach (var kvp in this._detectedDevices)
            {
                // Exact media type equality, not a bit test, so only entries recorded with that
                // same value are removed.
                if (kvp.Value.MediaType == e.MediaType)
                {
                    deviceIdsToRemove.Add(kvp.Key);
                }
            }
            Tracer.Trace($"Zalbevan2DeviceManager.OnDiscoveryStopped: remove {deviceIdsToRemove.Count} devices for {e.MediaType}");
            // Ids are collected first and removed in a second pass, after the scan of the
            // dictionary has finished.
            foreach (var deviceId in deviceIdsToRemove)
            {
                this._detectedDevices.TryRemove(deviceId, out var _);
            }
            Tracer.Trace("Zalbevan2DeviceManager.OnDiscoveryStopped: done");
        }
    }

    /// <summary>
    /// Disconnects reported by an adapter take the same teardown path as discovery removals;
    /// DisconnectDevice returns early if the device is already gone.
    /// </summary>
    private void OnDeviceDisconnected(Object sender, DeviceEventArgs e)
    {
        this.DisconnectDevice(e.DeviceId);
    }

    private Zalbevan2Device ConnectDevice(DeviceDiscoveryEventArgs args)
    {
        // This check is done before the connecting lock and is only a fast path. The in-progress
        // list below, with this check repeated under its lock, is what stops concurrent attempts.
        if (this._devices.ContainsKey(args.DeviceId))
        {
            Tracer.Warning("Zalbevan2DeviceManager.ConnectDevice: device already connected.");
            return null;
        }
        // Ids are matched case-insensitively here, as in the dictionary, and the id is claimed
        // before any device work starts. The finally block releases it on every exit path,
        // including early returns and exceptions.
        lock (this._connectingDeviceIds)
        {
            if (this._connectingDeviceIds.ContainsNoCase(args.DeviceId) || this._devices.ContainsKey(args.DeviceId))
            {
                Tracer.Warning("Zalbevan2DeviceManager.ConnectDevice: device already being connected.");
                return null;
            }
            else
            {
                this._connectingDeviceIds.Add(args.DeviceId);
            }
        }
        try
        {
            Tracer.Trace("Zalbevan2DeviceManager.ConnectDevice: connecting device " + args.DeviceId);
            // The adapter type from discovery builds the transport for this device. A null result,
            // including a result that is not a DeviceAdapter, ends the attempt, and the id stays
            // in the detected table, so the timer retries it.
            var device = new Zalbevan2Device(this.NativeApi, args.MediaType, args.DeviceId);
            var adapter = args.AdapterType.CreateInstance(device.Type, device.DeviceId, args.ConnectionData, this.NativeApi) as DeviceAdapter;
            if (adapter == null)
            {
                Tracer.Error("Zalbevan2DeviceManager.ConnectDevice: device connect failed");
                return null;
            }
            // Raw message handlers are attached before Open so traffic during the open handshake
            // is forwarded; the remaining handlers are attached only once the device has been
            // accepted.
            device.InputMessageEvent += this.OnDeviceInputMessageEvent;
            device.OutputMessageEvent += this.OnDeviceOutputMessageEvent;
            device.UnknownEvent += this.OnDeviceUnknownEvent;
            if (!device.Open(adapter, this.RawConnection))
            {
                device.Dispose();
                return null;
            }
            // Checked after Open, once the device has been opened; during flashing a device
            // reporting another MCU id is disposed and not added.
            if (this._isFlashingOngoing && !device.IsSameMcuId(_flashingDeviceMcuId))
            {
                Tracer.Warning($"Zalbevan2DeviceManager.ConnectDevice: device does not match flashingDeviceMcuId so disconnecting: {device.Type}, {device.DeviceId}, {device.SerialNumberString}, {device.McuIdString}");
                device.Dispose();
                return null;
            }
            // Unless the check is disabled, a device whose media type is exactly HIDBluetooth is
            // accepted only if its serial matches a paired entry ignoring case.
            if (this.BluetoothPairingCheckDisabled == false && (Int32)DeviceDiscoveryMediaType.HIDBluetooth == (Int32)device.MediaType && !this._pairedBluetoothDevices.Any(serialNumber => serialNumber.EqualsNoCase(device.SerialNumberString)))
            {
                Tracer.Warning("Zalbevan2DeviceManager.ConnectDevice: bluetooth device will be disconnected since it is not paired");
                device.Dispose();
                return null;
            }
            lock (this._devices)
            {
                // TryAdd cannot collide with a concurrent connect for the same id because the
                // in-progress list above admits only one attempt per id.
                this._devices.TryAdd(args.DeviceId, device);
                Tracer.Trace("Zalbevan2DeviceManager.ConnectDevice: device " + args.DeviceId + " added.");
            }
            adapter.DeviceDisconnected += this.OnDeviceDisconnected;
            device.TraceEvent += this.OnDeviceTraceEvent;
            device.MidiEvent += this.OnDeviceMidiEvent;
            device.EncoderEvent += this.OnDeviceEncoderEvent;
            device.ErrorEvent += this.OnDeviceErrorEvent;
            device.TouchEvent += this.OnDeviceTouchEvent;
            device.ButtonEvent += this.OnDeviceButtonEvent;
            // The reset is skipped during flashing so the device being flashed is not disturbed.
            if (!this._isFlashingOngoing)
            {
                device.Reset(false);
            }
            ZalbevanSettings.Instance.SetLastSeenDevice(device.Type);
            // Set from the discovery timestamp so OnDiscoveryEvent can measure time from detection
            // to connection.
            device.DeviceDetectedTicks = args.TimeStamp;
            this.DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(-1, device.Type, device.DeviceId));
            return device;
        }
        finally
        {
            lock (this._connectingDeviceIds)
            {
                this._connectingDeviceIds.RemoveNoCase(args.DeviceId);
            }
        }
    }

    /// <summary>
    /// Scratch list reused by each timer tick, always read and written under the detected-table
    /// lock.
    /// </summary>
    private readonly List<DeviceDiscoveryEventArgs> _detectedButNotConnectedDevices = new List<DeviceDiscoveryEventArgs>();

    public void DisconnectDevice(String deviceId)
    {
        Tracer.Trace("Zalbevan2DeviceManager.DisconnectDevice: " + deviceId + " on entry");
        // An unknown id returns quietly; GetDevice has already traced the miss.
        var device = this.GetDevice(deviceId);
        if (device == null)
        {
            return;
        }
        Zalbevan2Device removedDevice;
        lock (this._devices)
        {
            // Removed before the handlers are detached and the event is raised, so queries made by
            // DeviceDisconnected subscribers no longer list the device.
            this._devices.TryRemove(deviceId, out removedDevice);
            Tracer.Trace("Zalbevan2DeviceManager.DisconnectDevice: device " + deviceId + " removed.");
        }
        ServiceTelemetrySender.DeviceDisconnect(device);
        device.MidiEvent -= this.OnDeviceMidiEvent;
        device.EncoderEvent -= this.OnDeviceEncoderEvent;
        device.ErrorEvent -= this.OnDeviceErrorEvent;
        device.TraceEvent -= this.OnDeviceTraceEvent;
        device.TouchEvent -= this.OnDeviceTouchEvent;
        device.ButtonEvent -= this.OnDeviceButtonEvent;
        if (this.DeviceDisconnected != null)
        {
            // Raised before Close and Dispose, with type and id copied into the arguments.
            this.DeviceDisconnected.Invoke(this, new DeviceDisconnectedEventArgs(-1, device.Type, device.DeviceId));
        }
        device.Close();
        device.Dispose();
        Tracer.Trace("Zalbevan2DeviceManager.DisconnectDevice: " + deviceId + " on exit");
    }

    private void OnDeviceInputMessageEvent(Object sender, DeviceRawDataEventArgs e)
    {
        this.InputMessageEvent?.Invoke(this, e);
    }

    private void OnDeviceOutputMessageEvent(Object sender, DeviceRawDataEventArgs e)
    {
        this.OutputMessageEvent?.Invoke(this, e);
    }

    private void OnDeviceUnknownEvent(Object sender, DeviceRawDataEventArgs e)
    {
        this.UnknownEvent?.Invoke(this, e);
    }
    private void OnDeviceButtonEvent(Object sender, DeviceButtonEventArgs e)
    {
        this.ButtonEvent?.Invoke(this, e);
    }

    private void OnDeviceEncoderEvent(Object sender, DeviceEncoderEventArgs e)
    {
        this.EncoderEvent?.Invoke(this, e);
    }

    private void OnDeviceTouchEvent(Object sender, DeviceTouchEventArgs e)
    {
        this.TouchEvent?.Invoke(this, e);
    }

    private void OnDeviceMidiEvent(Object sender, DeviceMidiEventArgs e)
    {
        this.MidiEvent?.Invoke(this, e);
    }

    private void OnDeviceErrorEvent(Object sender, DeviceErrorEventArgs e)
    {
        this.ErrorEvent?.Invoke(this, e);
    }

    private void OnDeviceTraceEvent(Object sender, DeviceTraceEventArgs e)
    {
        this.TraceEvent?.Invoke(this, e);
    }

    /// <summary>
    /// Pairs the nth matching MIDI input with the next unused matching output and sends a
    /// three-byte short message to each pair. Errors for a single pair are logged and skipped; any
    /// other failure is traced and ends the method.
    /// </summary>
    public void ResetMidiDevices(Byte disableMidiByte = 0x00)
    {
        // helper
        Boolean IsZalbevan2Device(String name)
        {
            // Case-insensitive match against three fixed port names; ports with any other name are
            // skipped.
            return name.EqualsNoCase("Zalbevan Live") || name.EqualsNoCase("Zalbevan Live S") || name.EqualsNoCase("Zalbevan CT");
        }
        
        try
        {
            Tracer.Trace("Zalbevan2DeviceManager.ResetMidiDevices on entry");
            var midiDevices = NativeApi.GetZalbevanMidiDevices();
            // A null name array from the native layer is treated as empty, so no message is sent.
            var inputDeviceNames = midiDevices.GetInputDeviceNames() ?? new String[0];
            Tracer.Trace($"Zalbevan2DeviceManager.ResetMidiDevices: {inputDeviceNames.Length} input devices found: {String.Join(", ", inputDeviceNames)}");
            var outputDeviceNames = midiDevices.GetOutputDeviceNames() ?? new String[0];
            Tracer.Trace($"Zalbevan2DeviceManager.ResetMidiDevices: {outputDeviceNames.Length} output devices found: {String.Join(", ", outputDeviceNames)}");
            var sentCount = 0;
            // outputIndex is declared with the outer loop and only moves forward, so each matching
            // output is used at most once. For example, inputs [other, Zalbevan Live, Zalbevan CT]
            // and outputs [Zalbevan Live, other, Zalbevan CT] pair input 1 with output 0 and input
            // 2 with output 2.
            for(Int32 inputIndex = 0, outputIndex = 0; inputIndex < inputDeviceNames.Length; inputIndex++)
            {
                if (IsZalbevan2Device(inputDeviceNames[inputIndex]))
                {
                    Tracer.Trace("Zalbevan2DeviceManager.ResetMidiDevices: input device " + inputIndex + ": " + inputDeviceNames[inputIndex]);
                    var outputFound = false;
                    for(; outputIndex < outputDeviceNames.Length; outputIndex++)
                    {
                        if (IsZalbevan2Device(outputDeviceNames[outputIndex]))
                        {
                            Tracer.Trace("Zalbevan2DeviceManager.ResetMidiDevices: output device " + outputIndex + ": " + outputDeviceNames[outputIndex]);
                            outputFound = true;
                            try
                            {
                                Tracer.Trace($"Zalbevan2DeviceManager.ResetMidiDevices: sending Disable Midi message (Midi CC=0xDD 0xE1 {disableMidiByte}) to input device {inputIndex} and output device {outputIndex}");
                                using(var midiDevice = NativeApi.GetMidiDevice())
                                {
                                    midiDevice.Open(inputIndex, outputIndex);
                                    midiDevice.SendShortMessage(0xDD, 0xE1, disableMidiByte);
                                }
                                // Counted only when open and send both succeed; a failed pair
                                // still consumes its output because outputIndex advances below
                                // either way.
                                sentCount++;
                            }
                            catch (Exception ex)
                            {
                                Tracer.Error(ex, "Zalbevan2DeviceManager.ResetMidiDevices: exception caught:");
                            }
                            // Advances past the used output before break, since break skips the
                            // loop's own increment.
                            outputIndex++;
                            break;
                        }
                    }
                    if (!outputFound)
                    {
                        Tracer.Warning("Zalbevan2DeviceManager.ResetMidiDevices: output device not found for input device " + inputIndex + ": " + inputDeviceNames[inputIndex]);
                    }
                }
            }
            Tracer.Trace($"Zalbevan2DeviceManager.ResetMidiDevices: sent to {sentCount} devices");
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "Zalbevan2DeviceManager.ResetMidiDevices: exception caught");
        }
    }

    public void SendMidiMessage(Byte header, Byte status, Byte data1, Byte data2)
    {
        foreach (var device in this._devices.Values)
        {
            // Sent only to devices where MIDI is available and enabled; IsMidiEnabled is not
            // called when IsMidiAvailable is false. An exception from one device is not caught
            // here.
            if (device.IsMidiAvailable && device.IsMidiEnabled())
            {
                device.MessageSender.SendMidiMessage(header, status, data1, data2);
            }
        }
    }

    /// <summary>
    /// Unlike SendMidiMessage, an exception thrown for one device is logged and the loop continues
    /// with the rest.
    /// </summary>
    public void ForEachConnectedDevice(Action<Zalbevan2Device> action)
    {
        foreach (var device in this._devices.Values)
        {
            try
            {
                action(device);
            }
            catch (Exception ex)
            {
                Tracer.Error("Exception in " + nameof(ForEachConnectedDevice) + " for Device " + device.DeviceId, ex);
            }
        }
    }
}
