using System;
using System.Text;
using EvteFen.CanvasDrawing;
using EvteFen.Devices;

namespace EvteFen.Devices.Zalbevan7Devices
{
    public class Zalbevan7Device : DeviceInfo, IDisposable
    {
        // Button and encoder events...
        #region ButtonAndEncoderEvents

        private readonly DevicePressEventRepeater _repeater;
        public event EventHandler<DeviceButtonEventArgs> ButtonEvent;
        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;
        public event EventHandler<DeviceDfuTimeoutEventArgs> DfuTimeout;

        #endregion

        private bool _disposedValue;

        #region DeviceInfo

        public Zalbevan7DeviceInfo DeviceInfo { get; protected set; }

        // Device messages...
        protected ExtendedDevicesMessageHandler MessageHandler { get; private set; }
        protected Zalbevan7DeviceSettings DeviceSettings { get; private set; }
        /// <summary>
        /// Always false here; a bootloader variant is expected to override it.
        /// </summary>
        public virtual bool IsIsBootloader => false;

        #endregion

        /// <summary>
        /// Initializes a new instance of the Zalbevan7Device class with the specified device information and settings.
        /// </summary>
        /// <param name="deviceInfo">The information about the device.</param>
        /// <param name="deviceSettings">The settings for the device.</param>
        public Zalbevan7Device(Zalbevan7DeviceInfo deviceInfo, ExtendedDevicesMessageHandler messageHandler, Zalbevan7DeviceSettings deviceSettings)
            : base(GetDeviceInfo(deviceInfo))
        {
            // Validation happens after the base constructor has already consumed the info through
            // GetDeviceInfo.
            deviceInfo.CheckNullArgument(nameof(deviceInfo));
            if (!deviceInfo.DeviceType.IsZalbevanExtendedFamily())
            {
                throw new ArgumentException("Invalid device type", nameof(deviceInfo));
            }

            this.DeviceInfo = deviceInfo;
            this.MessageHandler = messageHandler;
            _repeater = new DevicePressEventRepeater(OnButtonPressRepeaterEvent);
            this.DeviceSettings = deviceSettings;
        }

        /// <summary>
        /// Runs before the constructor body, so a null info is only logged here and null is handed
        /// to the base; the null check in the body is what actually rejects it.
        /// </summary>
        private static DeviceInfo GetDeviceInfo(Zalbevan7DeviceInfo info)
        {
            if (info == null)
            {
                Tracer.Error("Unexpected device info null in constructor.");
                return null;
            }

            // A firmware version string that does not parse, or is null, falls back to an empty
            // Version, so construction never fails on a malformed version; the raw string is still
            // passed through unchanged.
            var version = Version.TryParse(info.FirmwareVersion, out var v) ? v : new Version();
            // Encoding.UTF8.GetBytes throws on a null serial number, so the base constructor fails
            // before the argument checks below run.
            var cp = Encoding.UTF8.GetBytes(info.SerialNumber);
            return new DeviceInfo(info.DeviceType, info.DeviceId, info.DisplayName, info.FirmwareVersion, version, cp, info.SerialNumber);
        }

        /// <summary>
        /// Opens the connection to the device.
        /// </summary>
        /// <returns>True if the connection was successfully opened; otherwise, false.</returns>
        public bool Open()
        {
            try
            {
                // Drops any press still being timed from a previous session so it cannot raise a
                // late long-press event.
                _repeater.Clear();
                
                Tracer.Trace($"Open {Type.GetDisplayName()} - PID: 0x{(uint)Type:X4}");

                Tracer.Trace($"Model: {DeviceModel}");

                Tracer.Trace($"Device ID: {DeviceId}");
                Tracer.Trace($"Serial number: {SerialNumberString}");
                Tracer.Trace($"FW version: {FirmwareVersionString}");

                if (DeviceInfo.FirmwareInfo != null)
                {
                    Tracer.Trace($"Firmware Info Length: {DeviceInfo.FirmwareInfo.Length}");
                    for (var i = 0; i < DeviceInfo.FirmwareInfo.Length; i++)
                    {
                        var fw = DeviceInfo.FirmwareInfo[i];
                        Tracer.Trace($"Firmware Info - Entity: {fw.Entity}" +
                                     $" - Type: 0x{fw.Type:X8}" +
                                     $" - Is Active: {fw.IsActive}" +
                                     $" - Version: {fw.VersionString}" +
                                     $" / {fw.Version}" +
                                     $" - Build: {fw.BuildString}" +
                                     $" / {fw.Build}" +
                                     $" - Prefix: {fw.PrefixString}");
                    }
                }

                // Any exception from the logging above or from OnOpen is caught and reported as a
                // failed open rather than thrown.
                return OnOpen();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Exception opening Zalbevan7 device.");
                return false;
            }
        }

        /// <summary>
        /// Override to do model-specific opening; the base accepts every open.
        /// </summary>
        protected virtual bool OnOpen()
        {
            return true;
        }

        /// <summary>
        /// Close Zalbevan7 device.
        /// </summary>
        public bool Close()
        {
            try
            {
                // Pending long-press timers are cleared before the subclass closes, so no repeater
                // events arrive for a closed device.
                _repeater.Clear();
                
                return OnClose();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception closing Zalbevan7 device.");
                return false;
            }
        }

        protected virtual bool OnClose()
        {
            return true;
        }

        /// <summary>
        /// Signal when a button was pressed.
        /// </summary>
        /// <param name="controlId">The control ID of the button.</param>
        /// <returns>True if the event was processed successfully, false otherwise.</returns>
        public bool ProcessButtonPressedEvent(int controlId)
        {
            return OnButtonPressedEvent(controlId);
        }

        /// <summary>
        /// Signal when a button was pressed.
        /// </summary>
        /// <param name="controlId">The control ID of the button.</param>
        protected virtual bool OnButtonPressedEvent(int controlId)
        {
            // Starts the long-press timer before the Pressed event is raised, so a quick release
            // still finds a running entry to stop.
            _repeater.Start(DateTime.Now.Ticks, (ulong) controlId, null);
            InvokeButtonEvent(controlId, DeviceButtonEventType.Pressed);
            return true;
        }

        /// <summary>
        /// Signal the device that a button was released.
        /// </summary>
        /// <param name="controlId">The control ID of the button.</param>
        /// <returns>True if the event was processed successfully, false otherwise.</returns>
        public bool ProcessButtonReleasedEvent(int controlId)
        {
            return OnButtonReleasedEvent(controlId);
        }

        /// <summary>
        /// Signal the device that a button was released.
        /// </summary>
        /// <param name="controlId">The control ID of the button.</param>
        protected virtual bool OnButtonReleasedEvent(int controlId)
        {
            // Stop returns how long the button was held, which is reported with the Released
            // event; pressed and released must use the same control ID for the entry to match.
            int ticks = _repeater.Stop((ulong) controlId);
            InvokeButtonEvent(controlId, DeviceButtonEventType.Released, ticks);
            return true;
        }


        /// <summary>
        /// Timer callback from the repeater started on press; it only reports long presses and
        /// timeouts, and a call with neither flag set is treated as a contract violation and
        /// throws.
        /// </summary>
        private void OnButtonPressRepeaterEvent(ulong buttonId, bool isLongPress, bool isTimedOut, int ticksHeld, object arg)
        {
            DeviceButtonEventType type;
            if (!isLongPress)
            {
                if (!isTimedOut)
                {
                    throw new InvalidOperationException();
                }

                type = DeviceButtonEventType.TimedOut;
            }
            else
            {
                type = DeviceButtonEventType.LongPress;
            }

            InvokeButtonEvent((int) buttonId, type, ticksHeld);
        }

        /// <summary>
        /// A ticksHeld of -1 marks events with no hold duration, such as Pressed.
        /// </summary>
        private void InvokeButtonEvent(int controlId, DeviceButtonEventType type, int ticksHeld = -1)
        {
            // Copying the delegate first keeps a handler removed on another thread from leaving a
            // null to invoke between the check and the call.
            var eventHandler = this.ButtonEvent;
            if (eventHandler != null)
            {
                // Handlers are invoked asynchronously, so subscribers may run after this method
                // returns and on another thread.
                Zalbevan.Helpers.BeginInvoke(
                    eventHandler,
                    this,
                    new DeviceButtonEventArgs(-1, this.Type, this.DeviceId, controlId, type, ticksHeld));
            }
        }

        /// <summary>
        /// Signal that an encoder was rotated, clocked or counter clocked.
        /// </summary>
        /// <param name="controlId">The control ID of the encoder.</param>
        /// <param name="clicks">The number of clicks the encoder was rotated by.</param>
        /// <returns>True if the event was processed successfully, false otherwise.</returns>
        public bool ProcessEncoderRotatedEvent(int controlId, int clicks)
        {
            return OnEncoderRotatedEvent(controlId, clicks);
        }

        /// <summary>
        /// Signal that an encoder was rotated, clocked or anticlocked.
        /// </summary>
        /// <param name="controlId">The control ID of the button.</param>
        /// <param name="clicks">The number of clicks the encoder was rotated by.</param>
        protected virtual bool OnEncoderRotatedEvent(int controlId, int clicks)
        {
            InvokeEncoderEvent(controlId, clicks);
            return true;
        }


        protected void InvokeEncoderEvent(int controlId, int clicks)
        {
            var eventHandler = this.EncoderEvent;
            if (eventHandler != null)
            {
                Zalbevan.Helpers.BeginInvoke(
                    eventHandler,
                    this,
                    new DeviceEncoderEventArgs(-1, this.Type, this.DeviceId, controlId, clicks));
            }
        }


        // Device functions...
        #region ButtonAndEncodersMethods
        /// <summary>
        /// Force the device to reset
        /// </summary>
        public bool ForceDeviceReset()
        {
            // With no message handler the command is not sent and false is returned; the same
            // applies to the commands below.
            return MessageHandler?.ForceDeviceReset(DeviceId) == true;
        }

        /// <summary>
        /// Start an authentication session
        /// </summary>
        public bool StartAuthentificationSession(string sessionName, string sessionPassword)
        {
            return MessageHandler?.StartAuthentificationSession(DeviceId, sessionName, sessionPassword) == true;
        }

        /// <summary>
        /// End the specified authentication session
        /// </summary>
        public bool EndAuthentificationSession(string sessionName)
        {
            return MessageHandler?.EndAuthentificationSession(DeviceId, sessionName) == true;
        }

        /// <summary>
        /// Enter dfu mode
        /// </summary>
        public bool EnterDfuMode(int dfuControlParam)
        {
            // The meaning of dfuControlParam is left to the message handler.
            return MessageHandler?.EnterDfuMode(DeviceId, dfuControlParam) == true;
        }
       
        /// <summary>
        /// Exit dfu mode
        /// </summary>
        public bool ExitDfuMode()
        {
            return MessageHandler?.ExitDfuMode(DeviceId) == true;
        }

        /// <summary>
        /// Raised from outside to report that the device did not finish DFU mode in time; it is
        /// delivered asynchronously like the other events.
        /// </summary>
        public void OnDfuTimeout()
        {
            var eventHandler = DfuTimeout;
            if (eventHandler != null)
            {
                Zalbevan.Helpers.BeginInvoke(
                    eventHandler,
                    this,
                    new DeviceDfuTimeoutEventArgs(-1, Type, DeviceId));
            }
        }

        /// <summary>
        /// Closing happens only on an explicit Dispose, not from a finalizer; the flag makes
        /// repeated Dispose calls harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    Close();
                }
                _disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// Plain data bag describing one device; the device class requires DeviceType to be in the
    /// extended family and SerialNumber to be set.
    /// </summary>
    public class Zalbevan7DeviceInfo
    {
        // Common device identification
        public DeviceType DeviceType { get; set; }

        // Common device identification
        public string DeviceId { get; set; }

        // Device product ID
        public int Pid { get; set; }

        // Common device identification
        public string DisplayName { get; set; }

        // Device serial number
        public string SerialNumber { get; set; }

        // Device firmware version
        public string FirmwareVersion { get; set; }

        // Device firmware info
        public Zalbevan7DeviceFirmwareInfo[] FirmwareInfo { get; set; }

        // Device Supported graphic specifications
        public uint MaxImageFps { get; set; }
        public uint MaxImageSize { get; set; }

        // Device areas
        public CanvasArea DisplayArea { get; set; }
        public CanvasArea[] ButtonsAreas { get; set; }

        /// <summary>
        /// Keep-alive timeout bounds; their unit is not fixed by this class.
        /// </summary>
        public int KeepAliveTimeoutMin { get; set; }
        public int KeepAliveTimeoutMax { get; set; }

        // Device adoption state
        public bool DeviceAdopted { get; set; }
        
        // Device display image size
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }

        public Zalbevan7DeviceInfo()
        {
        }

        /// <summary>
        /// Leaves FirmwareInfo, areas and graphics limits at their defaults; FirmwareInfo left null
        /// is skipped when logging on open.
        /// </summary>
        public Zalbevan7DeviceInfo(DeviceType deviceType, string deviceId, string serialNumber, string firmwareVersion, string displayName, int imageWidth, int imageHeight)
        {
            DeviceType = deviceType;
            DeviceId = deviceId;
            SerialNumber = serialNumber;
            FirmwareVersion = firmwareVersion;
            DisplayName = displayName;
            ImageWidth = imageWidth;
            ImageHeight = imageHeight;
        }
    }

    /// <summary>
    /// One firmware entry as reported by the device; each field is only logged on open.
    /// </summary>
    public class Zalbevan7DeviceFirmwareInfo
    {
        public bool IsActive { get; set; }
        public string VersionString { get; set; }
        public string BuildString { get; set; }
        public string PrefixString { get; set; }
        public int Version { get; set; }
        public int Build { get; set; }
        public uint Entity { get; set; }
        public uint Type { get; set; }

        public Zalbevan7DeviceFirmwareInfo()
        { }
    }
}
