/*
 * Holds the state, settings and event wiring for one Zalbevan2 device. The constructor stores the
 * native API and media type, sets the device identity, reads the DirectDraw setting and prepares a
 * per-device image folder under the log directory. Most public properties have private or internal
 * setters, so outside callers can read hardware info, connection flags and image-format support
 * but cannot change them. Each public event keeps its handlers in a private delegate field, and
 * that field is updated by lock-free compare-and-swap helpers, so handlers subscribed from several
 * threads at once are not lost. SetFlashingMode sets the shared flash flag and empties the message
 * transport before flashing starts.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Timers;

    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        private readonly INativeApi nativeApi;

        private readonly Random random = new();

        private Boolean isLegacyApi;

        private Boolean isInitialized;

        private readonly Boolean debugDumpEnabled;

        private readonly String debugDumpDirectory;

        /// <summary>
        /// The array always has 18 entries; readonly fixes the array reference, but its elements
        /// can still be written.
        /// </summary>
        private readonly UInt32[] configRegisters = new UInt32[18];

        /// <summary>
        /// Created unsignaled, so any wait on it blocks until something calls Set.
        /// </summary>
        private readonly ManualResetEvent connectionSignal = new(false);

        private readonly MessageTransport messageTransport = new();

        private readonly FlashModeState flashState = new();

        private Zalbevan2DeviceSubType subType;

        private readonly DeviceDiscoveryMediaType mediaType;

        private DeviceAdapter adapter;

        private Zalbevan2DeviceHardwareInfo hardwareInfo;

        private readonly Zalbevan2DeviceMessageSender messageSender = new();

        private Boolean usbConnected;

        private Boolean bluetoothConnected;

        private Boolean hasWheel;

        private Int64 deviceDetectedTicks;

        private Boolean rgb888Supported;

        private Boolean useRgb888;

        private Zalbevan2DeviceProductionData productionData;

        /// <summary>
        /// Backing delegates for the public events below; each one is null until its first handler
        /// is added.
        /// </summary>
        private EventHandler<DeviceRawDataEventArgs> RawDataReceived;

        private EventHandler<DeviceRawDataEventArgs> RawDataDispatched;

        private EventHandler<DeviceButtonEventArgs> ButtonEvent2;

        private EventHandler<DeviceEncoderEventArgs> EncoderEvent2;

        private EventHandler<DeviceTouchEventArgs> TouchEvent2;

        private EventHandler<DeviceMidiEventArgs> MidiEvent2;

        private EventHandler<DeviceErrorEventArgs> ErrorEvent2;

        private EventHandler<DeviceTraceEventArgs> TraceEvent2;

        private EventHandler<DeviceRawDataEventArgs> UnhandledRawData;

        private Byte[] firmwareVersionBytes;

        private Int32 vibraWaveformIndex;

        private Boolean advancedHaptics;

        private const Int32 retryLimit = 6;

        private Int32 backlightLevel = 20;

        private System.Timers.Timer backlightTimer;

        private readonly MD5 md5Hasher = MD5.Create();

        private Int32 apiLevel = 1;

        private Boolean isDirectDraw = true;

        private Boolean isClosing;

        /// <summary>
        /// 2500 ms, which is two and a half seconds.
        /// </summary>
        private const Int32 ResponseTimeoutMs = 2500;

        private Boolean isDisposed;

        private BackgroundQueue<DeviceRawDataEventArgs> eventQueue;

        private DevicePressEventRepeater buttonRepeater;

        private readonly Zalbevan2DeviceEncoderEventQueue encoderQueue = new();

        private BackgroundTask encoderTask;

        private TouchTracker touchPanelTracker;

        private TouchTracker screenTouchTracker;

        private readonly Int32 tapMovementLimit = 155;

        private readonly Int32 longPressTime = 248;

        private readonly Int32 doubleTapTime = 248;

        public Zalbevan2DeviceSubType SubType
        {
            get => this.subType;
            private set => this.subType = value;
        }

        public DeviceDiscoveryMediaType MediaType => this.mediaType;

        public DeviceAdapter Adapter
        {
            get => this.adapter;
            private set => this.adapter = value;
        }

        public Zalbevan2DeviceHardwareInfo HardwareInfo
        {
            get => this.hardwareInfo;
            private set => this.hardwareInfo = value;
        }

        public Zalbevan2DeviceMessageSender MessageSender => this.messageSender;

        /// <summary>
        /// True only when HasWheel is set and SubType's numeric value is not 18. For example,
        /// HasWheel true with subtype 18 gives false, and without a wheel the result is always
        /// false whatever the subtype.
        /// </summary>
        public Boolean IsFlashDriveAvailable => this.HasWheel
            ? ((Int32)this.SubType == 18) == false
            : false;

        /// <summary>
        /// Same rule as IsFlashDriveAvailable: a wheel must be present and the subtype value must
        /// not be 18.
        /// </summary>
        public Boolean IsBluetoothAvailable => this.HasWheel
            ? ((Int32)this.SubType == 18) == false
            : false;

        public Boolean IsMidiAvailable => true;

        public Boolean IsUsbConnection
        {
            get => this.usbConnected;
            private set => this.usbConnected = value;
        }

        public Boolean IsBluetoothConnection
        {
            get => this.bluetoothConnected;
            private set => this.bluetoothConnected = value;
        }

        /// <summary>
        /// Returns null until HardwareInfo has been assigned.
        /// </summary>
        public Byte[] McuId => this.HardwareInfo?.McuId;

        public String McuIdString => this.HardwareInfo?.McuIdString;

        public Boolean HasWheel
        {
            get => this.hasWheel;
            internal set => this.hasWheel = value;
        }

        public Int64 DeviceDetectedTicks
        {
            get => this.deviceDetectedTicks;
            internal set => this.deviceDetectedTicks = value;
        }

        public Boolean IsRgb888ImageFormatSupported
        {
            get => this.rgb888Supported;
            private set => this.rgb888Supported = value;
        }

        public Boolean UseRgb888ImageFormat
        {
            get => this.useRgb888;
            set => this.useRgb888 = value;
        }

        public Zalbevan2DeviceProductionData ProductionData
        {
            get => this.productionData;
            private set => this.productionData = value;
        }

        /// <summary>
        /// Every event accessor passes its backing field by reference to AddEventHandler or
        /// RemoveEventHandler, so subscribing never replaces handlers added at the same moment by
        /// other threads.
        /// </summary>
        public event EventHandler<DeviceRawDataEventArgs> InputMessageEvent
        {
            add => AddEventHandler(ref this.RawDataReceived, value);
            remove => RemoveEventHandler(ref this.RawDataReceived, value);
        }

        public event EventHandler<DeviceRawDataEventArgs> OutputMessageEvent
        {
            add => AddEventHandler(ref this.RawDataDispatched, value);
            remove => RemoveEventHandler(ref this.RawDataDispatched, value);
        }

        public event EventHandler<DeviceButtonEventArgs> ButtonEvent
        {
            add => AddEventHandler(ref this.ButtonEvent2, value);
            remove => RemoveEventHandler(ref this.ButtonEvent2, value);
        }

        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent
        {
            add => AddEventHandler(ref this.EncoderEvent2, value);
            remove => RemoveEventHandler(ref this.EncoderEvent2, value);
        }

        public event EventHandler<DeviceTouchEventArgs> TouchEvent
        {
            add => AddEventHandler(ref this.TouchEvent2, value);
            remove => RemoveEventHandler(ref this.TouchEvent2, value);
        }

        public event EventHandler<DeviceMidiEventArgs> MidiEvent
        {
            add => AddEventHandler(ref this.MidiEvent2, value);
            remove => RemoveEventHandler(ref this.MidiEvent2, value);
        }

        public event EventHandler<DeviceErrorEventArgs> ErrorEvent
        {
            add => AddEventHandler(ref this.ErrorEvent2, value);
            remove => RemoveEventHandler(ref this.ErrorEvent2, value);
        }

        public event EventHandler<DeviceTraceEventArgs> TraceEvent
        {
            add => AddEventHandler(ref this.TraceEvent2, value);
            remove => RemoveEventHandler(ref this.TraceEvent2, value);
        }

        public event EventHandler<DeviceRawDataEventArgs> UnknownEvent
        {
            add => AddEventHandler(ref this.UnhandledRawData, value);
            remove => RemoveEventHandler(ref this.UnhandledRawData, value);
        }

        /// <summary>
        /// deviceId must not be null: DeviceId is assigned first, and then calling ToString on a
        /// null deviceId throws, which stops construction.
        /// </summary>
        public Zalbevan2Device(INativeApi nativeApi, DeviceDiscoveryMediaType mediaType, String deviceId)
        {
            this.nativeApi = nativeApi;
            this.mediaType = mediaType;

            this.DeviceId = deviceId;
            this.DeviceModel = deviceId.ToString();

            this.CreateEventHelpers();

            this.IsDirectDraw = ZalbevanSettings.Instance.Get("DirectDraw", true);

            Tracer.Trace($"Zalbevan2Device: Initializing a new Zalbevan2Device. IsDirectDraw: {this.IsDirectDraw}");

            // A failure while setting up image logging is caught and logged as a warning, and
            // construction still completes. If IsImageLoggingEnabled throws, both dump fields keep
            // their defaults, false and null. If a later step throws, the flag is already set but
            // the directory may still be null.
            try
            {
                this.debugDumpEnabled = Tracer.IsImageLoggingEnabled();

                Tracer.Trace($"Zalbevan2Device: Image logging enabled: {this.debugDumpEnabled}");

                // The device id has invalid file-name characters replaced so that it can be used
                // as a folder name under the log directory's Images folder.
                this.debugDumpDirectory = Path.Combine(Tracer.GetLogFileDirectory(), "Images", IoHelpers.ReplaceInvalidFileNameChars(deviceId));

                IoHelpers.DeleteDirectory(this.debugDumpDirectory);

                Tracer.Trace($"Zalbevan2Device: Image folder: {this.debugDumpDirectory}");
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Zalbevan2Device: Unable to access the IMAGE directory!");
            }
        }

        public override String GetFirmwareUpdateId()
        {
            // Uses the subtype's name unless the subtype is Unknown, in which case the base Type
            // name is used.
            String zalbevanDeviceType = (this.SubType != Zalbevan2DeviceSubType.Unknown) ? this.SubType.ToString() : this.Type.ToString();
            // Keeps the last 9 characters of that name; a 12-character name gives Substring(3). A
            // name shorter than 9 characters makes the start index negative, and Substring then
            // throws ArgumentOutOfRangeException.
            return zalbevanDeviceType.Substring(zalbevanDeviceType.Length - 9);
        }

        public void SetFlashingMode()
        {
            // The flag is set before the transport is cleared, and the method then blocks the
            // calling thread for 70 ms before returning.
            this.flashState.IsFlashMode = true;
            this.messageTransport.Clear();
            Thread.Sleep(70);
        }

        /// <summary>
        /// Lock-free add: the method takes a snapshot of the field, builds a new combined delegate
        /// and publishes it with CompareExchange only if the field still holds the snapshot.
        /// Delegates cannot be changed in place, so a failed swap leaves nothing half-written. If
        /// value is null, Combine returns the previous delegate and the field is unchanged.
        /// </summary>
        private static void AddEventHandler<T>(ref T field, T value) where T : Delegate
        {
            T current = field;
            T previous;
            do
            {
                previous = current;
                var combined = (T)Delegate.Combine(previous, value);
                // CompareExchange returns whatever the field held. If that differs from the
                // snapshot, another thread has changed the field, and the loop retries using the
                // newer value.
                current = Interlocked.CompareExchange(ref field, combined, previous);
            }
            while (current != (Object)previous);
        }

        /// <summary>
        /// Mirror of AddEventHandler. Removing a handler that is not subscribed leaves the list as
        /// it was, and removing the last handler sets the field to null.
        /// </summary>
        private static void RemoveEventHandler<T>(ref T field, T value) where T : Delegate
        {
            T current = field;
            T previous;
            do
            {
                previous = current;
                var remaining = (T)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref field, remaining, previous);
            }
            while (current != (Object)previous);
        }
    }
}
