/*
 * Keeps a registry of connected devices that a discovery manager reports, opening each one through
 * an adapter and re-raising its events from this manager. Start subscribes to discovery and starts
 * a 50 ms timer. A discovered event records its arguments in _detectedDevices and tries
 * ConnectDevice at once. The timer keeps retrying, on background tasks, any recorded id not yet in
 * _devices. A lost event drops the record and calls DisconnectDevice, and Stop closes every
 * device. The manager also keeps a Bluetooth paired-serial list saved in settings, a
 * firmware-flashing filter and a MIDI reset pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalbevan.Midi;


namespace EvteFen.Devices.Zalbevan2Devices
{
    public class Zalbevan2DeviceManager : EvteFenManagerBase
    {
        /// <summary>
        /// Connected devices keyed by device id, with ids compared ignoring case; an entry is added
        /// only after the device opened and passed the flashing and pairing checks in
        /// ConnectDevice.
        /// </summary>
        private readonly ConcurrentDictionary<string, Zalbevan2Device> _devices = new ConcurrentDictionary<string, Zalbevan2Device>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ids currently inside ConnectDevice, guarded by its own lock, so that a second attempt
        /// for the same id from the discovery handler or a timer task returns null instead of
        /// opening the device twice.
        /// </summary>
        private readonly List<string> _openingDevices = new List<string>();

        /// <summary>
        /// Latest discovery arguments per device id; the timer retries connecting from these until
        /// the id appears in _devices, a lost event arrives, or OnDiscoveryStopped removes it.
        /// </summary>
        private readonly ConcurrentDictionaryNoCase<DeviceDiscoveryEventArgs> _detectedDevices = new ConcurrentDictionaryNoCase<DeviceDiscoveryEventArgs>();

        private readonly System.Timers.Timer _detectedDevicesTimer = new System.Timers.Timer();

        /// <summary>
        /// Serial numbers allowed to connect over Bluetooth, loaded from settings in Start and
        /// rewritten to settings by PairBluetoothDevice.
        /// </summary>
        private readonly List<string> _bluetoothPairedDevices = new List<string>();

        /// <summary>
        /// Scratch list reused on every timer tick and touched only while holding the
        /// _detectedDevices lock.
        /// </summary>
        private readonly List<DeviceDiscoveryEventArgs> _devicesToConnect = new List<DeviceDiscoveryEventArgs>();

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


        private readonly DeviceDiscoveryManager _discoveryManager;

        private bool _bluetoothPairingCheckDisabled;

        private bool _rawConnection;

        private bool _isStarted;

        public DeviceDiscoveryManager DiscoveryManager => this._discoveryManager;

        /// <summary>
        /// When true, ConnectDevice accepts Bluetooth devices whose serial number is not in the
        /// paired list.
        /// </summary>
        public bool BluetoothPairingCheckDisabled { get => this._bluetoothPairingCheckDisabled; set => this._bluetoothPairingCheckDisabled = value; }

        /// <summary>
        /// Passed as the second argument to device.Open for every device that ConnectDevice opens.
        /// </summary>
        public bool RawConnection { get => this._rawConnection; set => this._rawConnection = value; }


        public bool IsStarted { get => _isStarted; private set => _isStarted = value; }


        /// <summary>
        /// Creates the discovery manager and sets up the retry timer to fire every 50 ms
        /// repeatedly, but starts neither; Start does that.
        /// </summary>
        public Zalbevan2DeviceManager(INativeApi nativeApi)
            : base(nativeApi, null)
        {
            this._discoveryManager = new DeviceDiscoveryManager(nativeApi);
            this._detectedDevicesTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.DetectedDevicesTimerElapsed);
            this._detectedDevicesTimer.AutoReset = true;
            this._detectedDevicesTimer.Interval = 50d;
        }

        /// <summary>
        /// Holding the lock on NativeApi serialises this with Stop, and a second call while started
        /// only traces and returns. Any exception is traced and not rethrown, and IsStarted is set
        /// last, so it stays false if a step before it throws.
        /// </summary>
        public void Start(DeviceDiscoveryMediaType mediaTypes = DeviceDiscoveryMediaType.All)
        {
            try
            {
                lock (NativeApi)
                {
                    if (this.IsStarted)
                    {
                        Tracer.Trace("EvteFenBase.EvteFenBase()");
                        return;
                    }

                    Tracer.Trace("EvteFenBase.Start()");
                    this._bluetoothPairedDevices.Clear();
                    // Reads the comma-separated serial list from the "Bluetooth" section,
                    // defaulting to an empty string, and replaces whatever the list held before.
                    this._bluetoothPairedDevices.AddRange(ZalbevanSettings.Instance.Get("PairedDevices", "", "Bluetooth").SplitCsv(','));
                    this._detectedDevicesTimer.Start();
                    this._discoveryManager.DiscoveryEvent += new EventHandler<DeviceDiscoveryEventArgs>(this.OnDiscoveryEvent);
                    this._discoveryManager.DiscoveryStopped += new EventHandler<DeviceDiscoveryManagerEventArgs>(this.OnDiscoveryStopped);
                    this._discoveryManager.Start(mediaTypes);
                    this.IsStarted = true;
                    Tracer.Trace("EvteFenBase.Run(3)");
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace("EvteFenBase.Start(): Error opening device - {0}", ex);
            }
        }

        /// <summary>
        /// Teardown runs in this order: clear the flag, stop the timer and discovery, unsubscribe,
        /// then for each device reset it, raise DeviceDisconnected, close and dispose it. After
        /// that _devices is emptied.
        /// </summary>
        public void Stop()
        {
            try
            {
                lock (this.NativeApi)
                {
                    if (!IsStarted)
                    {
                        Tracer.Trace("EvteFenBase.Stop()");
                        return;
                    }

                    this.IsStarted = false;
                    Tracer.Trace("EvteFenBase.Stop(): Stop detection devices timer");

                    this._detectedDevicesTimer.Stop();
                    this._discoveryManager.Stop();

                    // Removing a freshly built delegate works because delegates compare equal when
                    // their target and method match.
                    this._discoveryManager.DiscoveryEvent -= new EventHandler<DeviceDiscoveryEventArgs>(this.OnDiscoveryEvent);
                    this._discoveryManager.DiscoveryStopped -= new EventHandler<DeviceDiscoveryManagerEventArgs>(this.OnDiscoveryStopped);
                    foreach (var device in this._devices.Values)
                    {
                        // isDeviceClosing is false here, while ConnectDevice resets with true.
                        device.Reset(isDeviceClosing: false);

                        if (this.DeviceDisconnected != null)
                        {
                            this.DeviceDisconnected(this, (new DeviceDisconnectedEventArgs(-1L, device.Type, device.DeviceId)));
                        }

                        device.Close();
                        device.Dispose();
                    }

                    this._devices.Clear();
                    Tracer.Trace("EvteFenBase.Stop(): Done");
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace("EvteFenBase.Stop(): Stop Error", ex);
            }
        }

        /// <summary>
        /// True only when the Bluetooth bit is set in the media types the discovery manager
        /// reports.
        /// </summary>
        public bool IsBluetoothEnabled() => (DeviceDiscoveryMediaType.Bluetooth & this._discoveryManager.GetMediaTypes()) == DeviceDiscoveryMediaType.Bluetooth;


        /// <summary>
        /// Stores the inverted value as "DiscoveryDisabled" and returns whatever the discovery
        /// manager reports for the change.
        /// </summary>
        public bool EnableBluetooth(bool enable)
        {
            ZalbevanSettings.Instance.Set("DiscoveryDisabled", (enable == false).ToString(), "Bluetooth");
            return this._discoveryManager.EnableDiscoveries(DeviceDiscoveryMediaType.Bluetooth, enable);
        }

        public IReadOnlyCollection<string> GetPairedBluetoothDevices() => _bluetoothPairedDevices;

        public bool IsBluetoothDevicePaired(string serialNumber) => _bluetoothPairedDevices.Contains(serialNumber);

        /// <summary>
        /// Adds the serial if absent or removes it if present, then saves the whole list joined by
        /// commas and always returns true; for example, with the list [A], pairing B saves "A,B"
        /// and unpairing A then saves "B".
        /// </summary>
        public bool PairBluetoothDevice(string serialNumber, bool pair)
        {
            if (pair)
            {
                if (!_bluetoothPairedDevices.Contains(serialNumber))
                {
                    _bluetoothPairedDevices.Add(serialNumber);
                }
            }
            else if (_bluetoothPairedDevices.Contains(serialNumber))
            {
                _bluetoothPairedDevices.Remove(serialNumber);
            }

            ZalbevanSettings.Instance.Set("PairedDevices", string.Join(",", _bluetoothPairedDevices), "Bluetooth");
            return true;
        }

        public bool HasDevices() => this._devices.Count > 0;

        /// <summary>
        /// Matches only devices whose type equals deviceType exactly, whereas EnumerateDevices and
        /// GetDeviceCount accept any type contained in a combined flag value.
        /// </summary>
        public bool HasDevices(DeviceType deviceType) => _devices.Values.Any(a => a.Type == deviceType);

        public Zalbevan2Device[] GetDevices() => this._devices.Values.ToArray();

        /// <summary>
        /// A device matches when all of its media flags lie within mediaType, so a combined filter
        /// returns devices of each included medium.
        /// </summary>
        public Zalbevan2Device[] GetDevices(DeviceDiscoveryMediaType mediaType) => this._devices.Values.Where(a => (mediaType & a.MediaType) == a.MediaType).ToArray<Zalbevan2Device>();

        public Zalbevan2Device[] GetDevices(DeviceType deviceType) => this.EnumerateDevices(deviceType).ToArray<Zalbevan2Device>();

        public IEnumerable<Zalbevan2Device> EnumerateDevices() => this._devices.Values;

        /// <summary>
        /// HasFlag is true when every bit of the device's type is set in deviceType, so passing
        /// several types OR-ed together returns devices of any of them.
        /// </summary>
        public IEnumerable<Zalbevan2Device> EnumerateDevices(DeviceType deviceType) => this._devices.Values.Where(a => deviceType.HasFlag(a.Type));

        public int GetDeviceCount() => this._devices.Count;

        public int GetDeviceCount(DeviceType deviceType) => this._devices.Values.Count(a => deviceType.HasFlag(a.Type));

        public bool TryGetDevice(string deviceId, out Zalbevan2Device device) => _devices.TryGetValue(deviceId, out device);

        /// <summary>
        /// Missing ids are traced and give null rather than an exception.
        /// </summary>
        public Zalbevan2Device GetDevice(string deviceId)
        {
            if (this.TryGetDevice(deviceId, out Zalbevan2Device device))
            {
                return device;
            }

            Tracer.Trace("EvteFenBase.GetDevice(\"" + (deviceId + "\"): Device Not Found"));
            return null;
        }

        /// <summary>
        /// ORs the types of all connected devices together; with no devices the result is
        /// DeviceType.None.
        /// </summary>
        public DeviceType GetDeviceTypes()
        {
            var deviceType = DeviceType.None;
            foreach (var device in this._devices.Values)
            {
                deviceType |= device.Type;
            }

            return deviceType;
        }

        public bool HasContextualWheelDevices() => this.HasDevices(DeviceType.Wheel) || this.HasDevices(DeviceType.Zalbevan1) || this.HasDevices(DeviceType.ZalbevanLiveS);

        /// <summary>
        /// Compares MCU id strings ignoring case and returns the first match, or null after a trace
        /// when none matches.
        /// </summary>
        public Zalbevan2Device GetDeviceByMcuId(string deviceMcuId)
        {
            var device = this._devices.Values.FirstOrDefault(a => a.McuIdString.EqualsNoCase(deviceMcuId));
            if (!(device is Zalbevan2Device) ) {
                Tracer.Trace("EvteFenBase.GetDeviceByMcuId(\"" + deviceMcuId + "\"): Device Not Found");
            }

            return device;
        }

        /// <summary>
        /// A non-null MCU id means flashing is in progress. While it is, OnDiscoveryEvent drops
        /// non-Bluetooth discoveries and ConnectDevice keeps only the device with that MCU id.
        /// </summary>
        private bool _isFlashingOngoing => flashingDeviceMcuId != null;

        private byte[] flashingDeviceMcuId = null;

        public void FlashingStarted(byte[] flashingDeviceMcuId)
        {
            this.flashingDeviceMcuId = flashingDeviceMcuId;
        }

        public void FlashingFinished()
        {
            this.flashingDeviceMcuId = null;
        }

        /// <summary>
        /// Every discovery event is forwarded to subscribers first, including those filtered out
        /// below. Discovered devices are recorded and connected right away on the calling thread;
        /// lost devices are unrecorded and disconnected.
        /// </summary>
        private void OnDiscoveryEvent(object sender, DeviceDiscoveryEventArgs e)
        {
            if (this.DiscoveryEvent != null) {
                this.DiscoveryEvent(this, e);
            }

            if (e.IsDiscovered) {
                if (_isFlashingOngoing && e.MediaType is not (DeviceDiscoveryMediaType.Bluetooth or DeviceDiscoveryMediaType.BluetoothDirectIo))
                {
                    Tracer.Warning($"Device flashing in progress - ignoring discovery via media '{e.MediaType}' for device '{e.DeviceId}'");
                    return;
                }

                lock (this._detectedDevices) {
                    // A repeated discovery keeps the first recorded arguments and only logs a
                    // warning, but the connect attempt below still runs.
                    if (this._detectedDevices.ContainsKey(e.DeviceId)) {
                        Tracer.Warning("EvteFenBase.OnDiscoveryEvent(): Device \"" + e.DeviceId + "\" already is in list! ");
                    }
                    else {
                        this._detectedDevices[e.DeviceId] = e;
                    }
                }

                // Null means already connected, already opening, rejected or failed to open;
                // telemetry is then skipped, and the timer retries while the record remains.
                var device = this.ConnectDevice(e);
                if (device == null) {
                    return;
                }

                var curTime = DateTime.Now;
                // Treats DeviceDetectedTicks, copied from the discovery timestamp, as DateTime
                // ticks; a difference of 25,000,000 ticks gives 2500 ms, logged as "2.50 sec".
                var connectTime = (curTime.Ticks - device.DeviceDetectedTicks) / TimeSpan.TicksPerMillisecond;
                ServiceTelemetrySender.DeviceConnect(device, connectTime);
                Tracer.Warning($"EvteFenBase.OnDiscoveryEvent(): Device was connected in {connectTime / 1000.0F:0.00} sec");
            }
            else {
                lock (this._detectedDevices) {
                    this._detectedDevices.TryRemove(e.DeviceId, out _);
                }

                this.DisconnectDevice(e.DeviceId);
            }
        }

        /// <summary>
        /// Every tick collects the recorded ids not yet connected and starts one long-running task
        /// per id that calls ConnectDevice without waiting. Because ticks come every 50 ms, an
        /// earlier attempt may still be running, and _openingDevices makes the repeat return null.
        /// A rejected device stays recorded, so it is tried again on later ticks.
        /// </summary>
        private void DetectedDevicesTimerElapsed(object sender, EventArgs e)
        {
            lock (this._detectedDevices) {
                this._devicesToConnect.Clear();
                foreach (var kvp in this._detectedDevices) {
                    if (!this._devices.ContainsKey(kvp.Key)) {
                        this._devicesToConnect.Add(kvp.Value);
                    }
                }

                if (this._devicesToConnect.Count == 0) {
                    return;
                }

                Tracer.Warning($"{_devicesToConnect.Count} device(s) to connect in EvteFenBase.DetectedDevicesTimerElapsed()...");
                foreach (var detectedEvent in this._devicesToConnect) {
                    Tracer.Trace($"EvteFenBase.DetectedDevicesTimerElapsed(): Device '{detectedEvent.DeviceId}' timer open...");
                    // detectedEvent is a foreach variable, so each lambda captures its own
                    // element.
                    Helpers.StartNewTask(() => {
                        return ConnectDevice(detectedEvent);
                    }, TaskCreationOptions.LongRunning);
                }
            }
        }

        /// <summary>
        /// Removes only the records whose media type equals the stopped one exactly; devices
        /// already connected stay in _devices.
        /// </summary>
        private void OnDiscoveryStopped(object sender, DeviceDiscoveryManagerEventArgs e)
        {
            lock (this._detectedDevices) {
                Tracer.Trace($"EvteFenBase.OnDiscoveryStopped({e.MediaType}): Remove all detected devices in list...");
                var removeDevicesIds = new List<string>();
                foreach (var kvp in this._detectedDevices) {
                    if (kvp.Value.MediaType == e.MediaType) {
                        removeDevicesIds.Add(kvp.Key);
                    }
                }

                Tracer.Trace($"{removeDevicesIds.Count} device(s) to remove in EvteFenBase.OnDiscoveryStopped({e.MediaType})...");
                foreach (var deviceId in removeDevicesIds) {
                    this._detectedDevices.TryRemove(deviceId, out _);
                }

                Tracer.Trace("EvteFenBase.OnDiscoveryStopped(): Done");
            }
        }

        /// <summary>
        /// Wired to each adapter's DeviceDisconnected in ConnectDevice.
        /// </summary>
        private void OnDeviceDisconnected(object sender, DeviceEventArgs e) => this.DisconnectDevice(e.DeviceId);

        /// <summary>
        /// The first ContainsKey check is a quick exit without a lock; the check repeated under the
        /// _openingDevices lock, followed by adding the id, is what reserves it. The finally block
        /// releases the reservation on every return and on exceptions, which are not caught here
        /// and reach the caller.
        /// </summary>
        private Zalbevan2Device ConnectDevice(DeviceDiscoveryEventArgs e)
        {
            if (this._devices.ContainsKey(e.DeviceId))
            {
                Tracer.Warning("EvteFenBase.ConnectDevice(): Aready is exists!");
                return null;
            }

            lock (this._openingDevices)  {
                if (this._openingDevices.ContainsNoCase(e.DeviceId) || this._devices.ContainsKey(e.DeviceId)) {
                    Tracer.Warning("EvteFenBase.ConnectDevice(): Aready is opening! Skip opening.");
                    return null;
                }

                this._openingDevices.Add(e.DeviceId);
            }

            Zalbevan2Device device = null;
            try {
                Tracer.Trace("EvteFenBase.ConnectDevice(): Make device for '" + e.DeviceId + "'");
                device = new Zalbevan2Device(NativeApi, e.MediaType, e.DeviceId);

                // The adapter comes from the discovery's adapter type, built with the device type,
                // id and connection data; a null result or a non-DeviceAdapter ends the attempt.
                var adapter = e.AdapterType.CreateInstance(device.Type, device.DeviceId, e.ConnectionData, NativeApi) as DeviceAdapter;
                if (adapter == null) {
                    Tracer.Error("EvteFenBase.ConnectDevice(): Can't create device adapter!");
                    return null;
                }

                // Raw message handlers are attached before Open, so traffic during opening is
                // already forwarded.
                device.InputMessageEvent += new EventHandler<DeviceRawDataEventArgs>(this.OnDeviceInputMessageEvent);
                device.OutputMessageEvent += new EventHandler<DeviceRawDataEventArgs>(this.OnDeviceOutputMessageEvent);
                device.UnknownEvent += new EventHandler<DeviceRawDataEventArgs>(this.OnDeviceUnknownEvent);

                if (!device.Open(adapter, this.RawConnection))
                {
                    device.Dispose();
                    return null;
                }

                // The flashing filter runs after Open and compares against the opened device's MCU
                // id.
                if (_isFlashingOngoing && !device.IsSameMcuId(flashingDeviceMcuId))
                {
                    Tracer.Warning($"Device flashing in progress - ignoring not flashed device '{device.Type}', '{device.DeviceId}', '{device.SerialNumberString}', '{device.McuIdString}'");
                    device.Dispose();
                    return null;
                }

                // Rejects only when the check is enabled, the medium is exactly Bluetooth
                // (BluetoothDirectIo is not checked), and no paired serial equals the device's
                // serial ignoring case.
                if (!this.BluetoothPairingCheckDisabled && (DeviceDiscoveryMediaType.Bluetooth == device.MediaType) && !this._bluetoothPairedDevices.Any(x => x.EqualsNoCase(device.SerialNumberString)))
                {
                    Tracer.Warning("Pairing Service - device is not paired");
                    device.Dispose();
                    return null;
                }

                lock (this._devices)
                {
                    // TryAdd silently does nothing if the id is already present.
                    this._devices.TryAdd(e.DeviceId, device);
                    Tracer.Trace("EvteFenBase.ConnectDevice(): Add device "
                                   + e.DeviceId
                                   + " to device list");

                }

                // The disconnect and input handlers are attached only after the device is in
                // _devices, so a disconnect raised from here on can be found by DisconnectDevice.
                adapter.DeviceDisconnected += this.OnDeviceDisconnected;
                device.ButtonEvent += new EventHandler<DeviceButtonEventArgs>(this.OnDeviceButtonEvent);
                device.EncoderEvent += new EventHandler<DeviceEncoderEventArgs>(this.OnDeviceEncoderEvent);
                device.TouchEvent += new EventHandler<DeviceTouchEventArgs>(this.OnDeviceTouchEvent);
                device.MidiEvent += new EventHandler<DeviceMidiEventArgs>(this.OnDeviceMidiEvent);
                device.ErrorEvent += new EventHandler<DeviceErrorEventArgs>(this.OnDeviceErrorEvent);
                device.TraceEvent += new EventHandler<DeviceTraceEventArgs>(this.OnDeviceTraceEvent);

                // Skip resetting device during a firmware flashing: the device is going to disconnect and reconnect anyway
                if (!_isFlashingOngoing) {
                    // Reset with isDeviceClosing set to true runs only when no flashing is in
                    // progress.
                    device.Reset(isDeviceClosing: true);
                }

                ZalbevanSettings.Instance.SetLastSeenDevice(device.Type);

                // Stored so OnDiscoveryEvent can compute how long connecting took.
                device.DeviceDetectedTicks = e.TimeStamp;

                this.DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(-1, device.Type, device.DeviceId));

            }
            finally {
                lock (this._openingDevices) {
                    this._openingDevices.RemoveNoCase(e.DeviceId);
                }
            }

            return device;
        }

        /// <summary>
        /// Unknown ids return after the trace in GetDevice. The device is removed from the registry
        /// first, then the six handlers added after registration are detached. DeviceDisconnected
        /// is raised before Close and Dispose, so subscribers can still read the device's type and
        /// id.
        /// </summary>
        public void DisconnectDevice(string deviceId)
        {
            Tracer.Trace("EvteFenBase.DisconnectDevice(): Start to close device \"" + deviceId + "\"");
            Zalbevan2Device device = this.GetDevice(deviceId);
            if (device == null) {
                return;
            }

            lock (this._devices) {
                this._devices.TryRemove(deviceId, out _);
                Tracer.Trace("EvteFenBase.DisconnectDevice(): Removed from device list \"" + deviceId + "\"");
            }

            ServiceTelemetrySender.DeviceDisconnect(device);

            device.ButtonEvent -= new EventHandler<DeviceButtonEventArgs>(this.OnDeviceButtonEvent);
            device.EncoderEvent -= new EventHandler<DeviceEncoderEventArgs>(this.OnDeviceEncoderEvent);
            device.TouchEvent -= new EventHandler<DeviceTouchEventArgs>(this.OnDeviceTouchEvent);
            device.MidiEvent -= new EventHandler<DeviceMidiEventArgs>(this.OnDeviceMidiEvent);
            device.ErrorEvent -= new EventHandler<DeviceErrorEventArgs>(this.OnDeviceErrorEvent);
            device.TraceEvent -= new EventHandler<DeviceTraceEventArgs>(this.OnDeviceTraceEvent);

            if (this.DeviceDisconnected != null) {
                this.DeviceDisconnected(this, new DeviceDisconnectedEventArgs(-1, device.Type, device.DeviceId));
            }

            device.Close();
            device.Dispose();
            Tracer.Trace("EvteFenBase.DisconnectDevice(): Device has been closed \"" + deviceId + "\"");
        }

        /// <summary>
        /// These forwarders raise the manager's events with the manager as sender in place of the
        /// device.
        /// </summary>
        private void OnDeviceInputMessageEvent(object sender, DeviceRawDataEventArgs e) => this.InputMessageEvent?.Invoke(this, e);

        private void OnDeviceOutputMessageEvent(object sender, DeviceRawDataEventArgs e) => this.OutputMessageEvent?.Invoke(this, e);

        private void OnDeviceUnknownEvent(object sender, DeviceRawDataEventArgs e) => this.UnknownEvent?.Invoke(this, e);

        private void OnDeviceButtonEvent(object sender, DeviceButtonEventArgs e) => this.ButtonEvent?.Invoke(this, e);

        private void OnDeviceEncoderEvent(object sender, DeviceEncoderEventArgs e) => this.EncoderEvent?.Invoke(this, e);

        private void OnDeviceTouchEvent(object sender, DeviceTouchEventArgs e) => this.TouchEvent?.Invoke(this, e);

        private void OnDeviceMidiEvent(object sender, DeviceMidiEventArgs e) => this.MidiEvent?.Invoke(this, e);

        private void OnDeviceErrorEvent(object sender, DeviceErrorEventArgs e) => this.ErrorEvent?.Invoke(this, e);

        private void OnDeviceTraceEvent(object sender, DeviceTraceEventArgs e) => this.TraceEvent?.Invoke(this, e);


        /// <summary>
        /// Pairs each input whose name matches one of the three names exactly (ignoring case) with
        /// the next matching output not yet used, then sends a three-byte short message ending in
        /// disableMidiByte. For example, with inputs ["Other", "Ixtelin", "2- Zalbevan"] and
        /// outputs ["Zalbevan Live", "X", "Ixtelin"], input 1 pairs with output 0 and input 2 with
        /// output 2.
        /// </summary>
        public void ResetMidiDevices(byte disableMidiByte = 0)
        {   
            bool IsZalbevan2Device(string deviceName) => deviceName.EqualsNoCase("2- Zalbevan") || deviceName.EqualsNoCase("Zalbevan Live") || deviceName.EqualsNoCase("Ixtelin");

            try {
                Tracer.Trace("EvteFen::ResetMidiDevices(): Start reset Zalbevan midi devices");

                // get arry of input, output names
                IZalbevanMidiDevices lpMidiDevices = NativeApi.GetZalbevanMidiDevices();
                // A null name array from the native layer is treated as empty.
                var inputNames = lpMidiDevices.GetInputDeviceNames() ?? new string[0];
                Tracer.Trace($"inputDeviceNames nums: {inputNames.Length}, names: {string.Join(",", inputNames)}.");

                var outputDeviceNames = lpMidiDevices.GetOutputDeviceNames() ?? new string[0];
                Tracer.Trace($"outputDeviceNames nums: {outputDeviceNames.Length}, names: {string.Join(",", outputDeviceNames)}.");

                var resetDeviceCount = 0;
                var nextOutputIndex = 0;

                for (var inputIndex = 0; inputIndex < inputNames.Length; inputIndex++) {
                    var inputName = inputNames[inputIndex];
                    if (!IsZalbevan2Device(inputName)) {
                        continue;
                    }

                    Tracer.Trace($"Found midi input index: {inputIndex}, name: {inputName}.");
                    var outputFound = false;

                    // Starting at nextOutputIndex ensures each output is paired with at most one
                    // input, in order.
                    for (var outputIndex = nextOutputIndex; outputIndex < outputDeviceNames.Length; outputIndex++) {
                        var outputName = outputDeviceNames[outputIndex];
                        if (!IsZalbevan2Device(outputName)) {
                            continue;
                        }

                        Tracer.Trace($"Found midi output index: {outputIndex}, name: {outputName}.");
                        outputFound = true;
                        try {
                            Tracer.Trace($"Resetting midi device with disableMidiByte: {disableMidiByte}, input index: {inputIndex}, output index: {outputIndex}.");
                            // A fresh MIDI device is opened for each pair and disposed as soon as
                            // the message is sent.
                            using (IMidiDevice midiDevice = NativeApi.GetMidiDevice()) {
                                midiDevice.Open(inputIndex, outputIndex);
                                midiDevice.SendShortMessage(new byte[] { 0xE7, 0xEB, disableMidiByte });
                            }

                            resetDeviceCount++;
                        }
                        catch (Exception ex) {
                            Tracer.Error(ex, "EvteFen::MidiDeviceDetectedEvent() - Error");
                        }

                        // The output is consumed even when sending failed, so the next input
                        // searches after it.
                        nextOutputIndex = outputIndex + 1;
                        break;
                    }

                    if (!outputFound) {
                        Tracer.Warning($"No midi output found for input index: {inputIndex}, name: {inputName}.");
                    }
                }

                Tracer.Trace($"{resetDeviceCount} zalbevan midi device(s) reset in EvteFenBase.ResetMidiDevices().");
            }
            catch (Exception ex) {
                Tracer.Error(ex, "EvteFen.ResetMidiDevices()");
            }
        }

        /// <summary>
        /// Sends through the first connected device that has MIDI available and enabled, then
        /// stops; with no such device nothing is sent. ConcurrentDictionary does not guarantee
        /// enumeration order, so which device comes first is not fixed.
        /// </summary>
        public void SendMidiMessage(byte header, byte status, byte data1, byte data2)
        {
            foreach (var device in this._devices.Values) {
                if (device.IsMidiAvailable && device.IsMidiEnabled())
                {
                    device.MessageSender.SendMidiMessage(header, status, data1, data2);
                    return;
                }
            }
        }

        /// <summary>
        /// An exception from the action for one device is logged, and the loop moves on to the
        /// remaining devices.
        /// </summary>
        public void ForEachConnectedDevice(Action<Zalbevan2Device> action)
        {
            foreach (var device in this._devices.Values) {
                try {
                    action(device);
                }
                catch (Exception ex) {
                    Tracer.Error("EvteFen.ForEachConnectedDevice(action) Error with device " + device.DeviceId + ": ", ex);
                }
            }
        }
    }
}
