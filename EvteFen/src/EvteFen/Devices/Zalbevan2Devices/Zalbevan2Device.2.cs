/*
 * Holds the state and public surface of one Zalbevan2 device: connection flags, hardware and
 * production data, image-format options, and the events that subscribers attach to for input,
 * output, errors and traces. The constructor records the native API, media type and device id,
 * then reads the DirectDraw setting. When image logging is enabled, it also empties a per-device
 * protocol log folder. The capability properties work out availability from the media type, the
 * wheel flag and the resolved subtype. The firmware update id comes from the tail of a type name.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Threading;

    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        #region Private Fields

        private readonly INativeApi nativeApi;
        private readonly Random random = new Random();

        private BackgroundQueue<DeviceRawDataEventArgs> eventQueue;

        private Boolean isInitialized;
        private Boolean isDisposed;
        private Boolean isClosing;

        private DevicePressEventRepeater buttonPressRepeater = null;
        private readonly Zalbevan2DeviceEncoderEventQueue encoderQueue = new Zalbevan2DeviceEncoderEventQueue();
        private readonly Boolean isImageLoggingEnabled;
        private readonly String logDirectory;
        /// <summary>
        /// Has one slot per EndPoint value, because its length is the numeric value of
        /// EndPoint.Count.
        /// </summary>
        private readonly UInt32[] configRegisters = new UInt32[(Int32)EndPoint.Count];
        /// <summary>
        /// Starts unsignaled, so any wait on it blocks until something sets it.
        /// </summary>
        private readonly ManualResetEvent readyEvent = new ManualResetEvent(false);
        private readonly DeviceChannel transport = new DeviceChannel();
        private readonly FlashModeController flashController = new FlashModeController();
        private readonly Zalbevan2DeviceMessageSender messageSender = new Zalbevan2DeviceMessageSender();

        private BackgroundTask encoderTask;
        private TouchTracker repeatState;
        private TouchTracker releaseState;

        private Zalbevan2DeviceSubType subType;
        private readonly DeviceDiscoveryMediaType mediaType;
        private DeviceAdapter adapter;
        private Zalbevan2DeviceHardwareInfo hardwareInfo;
        private Zalbevan2DeviceProductionData productionData;

        private Boolean usbConnected;
        private Boolean bluetoothConnected;
        private Boolean hasWheel;
        private Int64 deviceDetectedTicks;
        /// <summary>
        /// Backs IsRgb888ImageFormatSupported; the field keeps this name as it stands.
        /// </summary>
        private Boolean ColorComponents;
        private Boolean useRgb888;

        private Byte[] firmwareVersionBytes;
        private Int32 vibraWaveformIndex;
        private Boolean advancedHapticsEnabled;
        private const Int32 MaxAttempts = 6;
        /// <summary>
        /// Starts at 6 because it is initialized from the MaxAttempts constant.
        /// </summary>
        private Int32 backlightLevel = MaxAttempts;
        private System.Timers.Timer backlightTimer;
        private readonly MD5 md5Hasher = MD5.Create();
        private Int32 apiLevel = 1;
        private Boolean directDraw = true;
        private Boolean directFullDraw = false;
        /// <summary>
        /// Works out to 2500 milliseconds.
        /// </summary>
        private const Int32 TimeoutMilliseconds = 1000 * 2 + 500;

        private readonly Int32 screenWidth;
        private readonly Int32 tapTimeout;
        private readonly Int32 doubleTapTimeout;

        #endregion

        #region Public Properties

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
        /// A device with a wheel also has to resolve to the Zalbevan2 type; in every case only a USB
        /// connection qualifies.
        /// </summary>
        public Boolean IsFlashDriveAvailable
        {
            get
            {
                // A wheel device over USB must also map to DeviceType.Zalbevan2, so a wheel device
                // whose subtype maps to another type reports false even over USB.
                if (this.HasWheel)
                {
                    return Zalbevan.Helpers.GetTypeByDeviceSubType(this.SubType) == DeviceType.Zalbevan2 && this.MediaType == DeviceDiscoveryMediaType.Usb;
                }

                // A device without a wheel qualifies on media type alone, so any Bluetooth device
                // reports false here.
                return this.MediaType == DeviceDiscoveryMediaType.Usb;
            }
        }

        /// <summary>
        /// Follows the same rule as IsFlashDriveAvailable: USB only, and a device with a wheel must
        /// also resolve to the Zalbevan2 type.
        /// </summary>
        public Boolean IsBluetoothAvailable
        {
            get
            {
                if (this.HasWheel)
                {
                    return Zalbevan.Helpers.GetTypeByDeviceSubType(this.SubType) == DeviceType.Zalbevan2 && this.MediaType == DeviceDiscoveryMediaType.Usb;
                }

                return this.MediaType == DeviceDiscoveryMediaType.Usb;
            }
        }

        /// <summary>
        /// Unlike the two properties above, this ignores the wheel flag and the subtype.
        /// </summary>
        public Boolean IsMidiAvailable => this.MediaType == DeviceDiscoveryMediaType.Usb;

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
        /// The null-conditional access returns null, not throwing, while HardwareInfo has not been
        /// assigned.
        /// </summary>
        public Byte[] McuId => this.HardwareInfo?.McuId;

        public String McuIdString => this.HardwareInfo?.McuIdString;

        public Boolean HasWheel
        {
            get => this.hasWheel;
            // The setter is internal, so the wheel flag, and with it the two availability checks
            // above, can change only from within this assembly.
            internal set => this.hasWheel = value;
        }

        public Int64 DeviceDetectedTicks
        {
            get => this.deviceDetectedTicks;
            internal set => this.deviceDetectedTicks = value;
        }

        public Boolean IsRgb888ImageFormatSupported
        {
            get => this.ColorComponents;
            private set => this.ColorComponents = value;
        }

        public Boolean UseRgb888ImageFormat
        {
            get => this.useRgb888;
            // This setter does not consult IsRgb888ImageFormatSupported, so the two flags can
            // disagree.
            set => this.useRgb888 = value;
        }

        public Zalbevan2DeviceProductionData ProductionData
        {
            get => this.productionData;
            private set => this.productionData = value;
        }

        #endregion

        #region Public Events

        public event EventHandler<DeviceRawDataEventArgs> InputMessageEvent;
        public event EventHandler<DeviceRawDataEventArgs> OutputMessageEvent;
        public event EventHandler<DeviceButtonEventArgs> ButtonEvent;
        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;
        public event EventHandler<DeviceTouchEventArgs> TouchEvent;
        public event EventHandler<DeviceMidiEventArgs> MidiEvent;
        public event EventHandler<DeviceErrorEventArgs> ErrorEvent;
        public event EventHandler<DeviceTraceEventArgs> TraceEvent;
        public event EventHandler<DeviceRawDataEventArgs> UnknownEvent;

        #endregion

        #region Constructor

        public Zalbevan2Device(INativeApi nativeApi, DeviceDiscoveryMediaType mediaType, String deviceId) : base()
        {
            this.nativeApi = nativeApi;

            this.mediaType = mediaType;
            this.DeviceId = deviceId;
            // The ToString call dereferences deviceId, so a null id throws here, and only after
            // the native API and media type have been stored.
            this.DeviceModel = deviceId.ToString();
            this.CreateEventHelpers();

            this.IsDirectDraw = ZalbevanSettings.Instance.Get("DirectDraw", true);

            Tracer.Trace($"Zalbevan2Device constructor ({this.MediaType}: {deviceId}): this.IsDirectDraw = {this.IsDirectDraw}");

            // A failure while setting up logging is traced as a warning and does not abort
            // construction; if it happens before the path is built, logDirectory stays null.
            try
            {
                this.isImageLoggingEnabled = Tracer.IsImageLoggingEnabled();
                if (this.isImageLoggingEnabled)
                {
                    Tracer.Trace($"Zalbevan2Device constructor, _logMessages = {this.isImageLoggingEnabled}");

                    // Remove old directory and log new files to it.
                    this.logDirectory = Path.Combine(Tracer.GetLogFileDirectory(), "protocol", IoHelpers.ReplaceInvalidFileNameChars(deviceId));
                    IoHelpers.DeleteDirectory(this.logDirectory);

                    Tracer.Trace("Zalbevan2Device constructor, logMessagesPath = " + this.logDirectory);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Failed to check image logging enabled.");
            }
        }

        #endregion

        public override String GetFirmwareUpdateId()
        {
            // Uses the subtype's name unless it is Unknown; in that case it falls back to the name
            // of the base Type.
            String subType = this.SubType != Zalbevan2DeviceSubType.Unknown ? this.SubType.ToString() : this.Type.ToString();
            // The range takes the last nine characters, so a 12-character name yields the
            // characters from index 3 onward. A name shorter than nine characters makes the range
            // throw ArgumentOutOfRangeException.
            return subType[^9..];
        }
    }
}
