/*
 * Wraps one extended-family device. The constructor validates its info and builds a base
 * DeviceInfo from it. Open and Close reset a press repeater around the virtual OnOpen and OnClose
 * hooks. The Process methods turn raw button and encoder input into ButtonEvent and EncoderEvent
 * raisings: a press starts repeater tracking for its control id, the matching release stops it,
 * and the repeater can also call back with its own press or release. Reset, session and DFU
 * commands go to the message handler with this device's id.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Text;

    public class Zalbevan7Device : DeviceInfo, IDisposable
    {
        /// <summary>
        /// Created in the constructor with OnButtonPressRepeaterEvent as its callback. Press
        /// handling starts it, release handling stops it, and Open and Close clear it.
        /// </summary>
        private readonly DevicePressEventRepeater _devicePressEventRepeater;

        /// <summary>
        /// The constructor does not check this for null; when it is null, the command methods
        /// return false.
        /// </summary>
        private readonly ExtendedDevicesMessageHandler _extendedDevicesMessageHandler;

        private readonly Zalbevan7DeviceSettings _deviceSettings;

        public event EventHandler<DeviceButtonEventArgs> ButtonEvent;
        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;
        public event EventHandler<DeviceDfuTimeoutEventArgs> DfuTimeout;

        public Zalbevan7DeviceInfo DeviceInfo { get; protected set; }

        protected ExtendedDevicesMessageHandler MessageHandler => this._extendedDevicesMessageHandler;

        protected Zalbevan7DeviceSettings DeviceSettings => this._deviceSettings;

        public virtual Boolean IsIsBootloader => false;

        /// <summary>
        /// GetDeviceInfo runs inside the base call, before this body, so it must cope with a null
        /// deviceInfo on its own. The body then null-checks the argument and throws
        /// ArgumentException for a type outside the extended family.
        /// </summary>
        public Zalbevan7Device(Zalbevan7DeviceInfo deviceInfo, ExtendedDevicesMessageHandler messageHandler, Zalbevan7DeviceSettings deviceSettings)
            : base(GetDeviceInfo(deviceInfo))
        {
            deviceInfo.CheckNullArgument(nameof(deviceInfo));

            if (DeviceTypeExtensions.IsZalbevanExtendedFamily(deviceInfo.DeviceType) == false)
            {
                throw new ArgumentException("Device type is not extended", nameof(deviceInfo));
            }

            this.DeviceInfo = deviceInfo;
            this._extendedDevicesMessageHandler = messageHandler;
            this._deviceSettings = deviceSettings;

            this._devicePressEventRepeater = new DevicePressEventRepeater(this.OnButtonPressRepeaterEvent);
        }

        /// <summary>
        /// Copies identity fields into the base DeviceInfo, or logs an error and returns null when
        /// none is given. FirmwareVersion goes in both as raw text and parsed: "1.4.2" becomes
        /// Version 1.4.2, while text that Version.TryParse rejects, such as "abc" or null, becomes
        /// an empty Version (0.0).
        /// </summary>
        private static DeviceInfo GetDeviceInfo(Zalbevan7DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                Tracer.Error("DeviceInfo is null");
                return null;
            }

            var firmwareVersion = Version.TryParse(deviceInfo.FirmwareVersion, out var parsed) ? parsed : new Version();
            // The serial number's UTF-8 bytes fill the bootloader version slot; a null
            // SerialNumber makes GetBytes throw out of the constructor.
            var bootloaderVersion = Encoding.UTF8.GetBytes(deviceInfo.SerialNumber);

            return new DeviceInfo(
                deviceInfo.DeviceType,
                deviceInfo.DeviceId,
                deviceInfo.DisplayName,
                deviceInfo.FirmwareVersion,
                firmwareVersion,
                bootloaderVersion,
                deviceInfo.SerialNumber);
        }

        /// <summary>
        /// Returns OnOpen's result. Any exception from clearing, tracing or OnOpen is logged as a
        /// warning and reported as false rather than thrown.
        /// </summary>
        public Boolean Open()
        {
            try
            {
                this._devicePressEventRepeater.Clear();

                Tracer.Trace($"Zalbevan7Device - device {this.Type.GetDisplayName()}({(Int32)this.Type})");
                Tracer.Trace($"                                          model {this.DeviceModel}");
                Tracer.Trace($"                                          id {this.DeviceId}");
                Tracer.Trace($"                                          SN:{this.SerialNumberString}");
                Tracer.Trace($"                                          FW:{this.FirmwareVersionString}");

                // FirmwareInfo may be null, in which case only the device summary is traced.
                if (this.DeviceInfo.FirmwareInfo != null)
                {
                    Tracer.Trace($"Device fw {this.DeviceInfo.FirmwareInfo.Length}");
                    for (var i = 0; i < this.DeviceInfo.FirmwareInfo.Length; i++)
                    {
                        var fw = this.DeviceInfo.FirmwareInfo[i];
                        Tracer.Trace($"   fw entity:{fw.Entity}, type:{fw.Type:X}, active:{fw.IsActive}, version:{fw.VersionString}/{fw.Version}, build:{fw.BuildString}/{fw.Build}, prefix:{fw.PrefixString}");
                    }
                }

                return this.OnOpen();
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Zalbevan7Device - Open failed");
                return false;
            }
        }

        protected virtual Boolean OnOpen() => true;

        /// <summary>
        /// Mirrors Open: clears the repeater, then returns OnClose's result, turning any exception
        /// into an error trace and false. Dispose(true) calls this.
        /// </summary>
        public Boolean Close()
        {
            try
            {
                this._devicePressEventRepeater.Clear();

                return this.OnClose();
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Zalbevan7Device - Close failed");
                return false;
            }
        }

        protected virtual Boolean OnClose() => true;

        public Boolean ProcessButtonPressedEvent(Int32 controlId) => this.OnButtonPressedEvent(controlId);

        /// <summary>
        /// Starts tracking with the current tick count and no state before raising Press. Press
        /// never carries a click count; the count arrives with the matching release.
        /// </summary>
        protected virtual Boolean OnButtonPressedEvent(Int32 controlId)
        {
            this._devicePressEventRepeater.Start(DateTime.Now.Ticks, (UInt64)controlId, null);

            this.InvokeButtonEvent(controlId, DeviceButtonEventType.Press, -1);

            return true;
        }

        public Boolean ProcessButtonReleasedEvent(Int32 controlId) => this.OnButtonReleasedEvent(controlId);

        /// <summary>
        /// Stop's return value for this control becomes the Release event's clicks.
        /// </summary>
        protected virtual Boolean OnButtonReleasedEvent(Int32 controlId)
        {
            var clicks = this._devicePressEventRepeater.Stop((UInt64)controlId);

            this.InvokeButtonEvent(controlId, DeviceButtonEventType.Release, clicks);

            return true;
        }

        /// <summary>
        /// Repeater callback. isPressed takes precedence: (true, any) gives Press, (false, true)
        /// gives Release, and (false, false) throws InvalidOperationException. The id is cast back
        /// to Int32, reversing the cast made when tracking started.
        /// </summary>
        private void OnButtonPressRepeaterEvent(UInt64 controlId, Boolean isPressed, Boolean isReleased, Int32 clicks, Object state)
        {
            var eventType = isPressed == false
                ? isReleased == false ? throw new InvalidOperationException() : DeviceButtonEventType.Release
                : DeviceButtonEventType.Press;

            this.InvokeButtonEvent((Int32)controlId, eventType, clicks);
        }

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed after the null check cannot
        /// leave it null at the call. With no subscribers, nothing is raised.
        /// </summary>
        private void InvokeButtonEvent(Int32 controlId, DeviceButtonEventType eventType, Int32 clicks)
        {
            var eventHandler = this.ButtonEvent;
            if (eventHandler is null)
            {
                return;
            }

            eventHandler.BeginInvoke(this, new DeviceButtonEventArgs(-1, this.Type, this.DeviceId, controlId, eventType, clicks));
        }

        public Boolean ProcessEncoderRotatedEvent(Int32 controlId, Int32 clicks) => this.OnEncoderRotatedEvent(controlId, clicks);

        protected virtual Boolean OnEncoderRotatedEvent(Int32 controlId, Int32 clicks)
        {
            this.InvokeEncoderEvent(controlId, clicks);

            return true;
        }

        /// <summary>
        /// Uses the same local-copy null check as InvokeButtonEvent and passes clicks through
        /// unchanged. It is protected so subclasses can raise encoder events directly.
        /// </summary>
        protected void InvokeEncoderEvent(Int32 controlId, Int32 clicks)
        {
            EventHandler<DeviceEncoderEventArgs> encoderEvent = this.EncoderEvent;
            if (encoderEvent is null)
            {
                return;
            }

            encoderEvent.BeginInvoke(this, new DeviceEncoderEventArgs(-1, this.Type, this.DeviceId, controlId, clicks));
        }

        /// <summary>
        /// Each command returns the handler's own result, or false when MessageHandler is null.
        /// </summary>
        public Boolean ForceDeviceReset() => this.MessageHandler?.ForceDeviceReset(this.DeviceId) ?? false;

        public Boolean StartAuthentificationSession(String sessionName, String sessionPassword) => this.MessageHandler?.StartAuthentificationSession(this.DeviceId, sessionName, sessionPassword) ?? false;

        public Boolean EndAuthentificationSession(String sessionName) => this.MessageHandler?.EndAuthentificationSession(this.DeviceId, sessionName) ?? false;

        public Boolean EnterDfuMode(Int32 dfuControlParam) => this.MessageHandler?.EnterDfuMode(this.DeviceId, dfuControlParam) ?? false;

        public Boolean ExitDfuMode() => this.MessageHandler?.ExitDfuMode(this.DeviceId) ?? false;

        /// <summary>
        /// Public trigger for DfuTimeout. It uses the same local-copy null check and does nothing
        /// without subscribers.
        /// </summary>
        public void OnDfuTimeout()
        {
            var dfuTimeout = this.DfuTimeout;
            if (dfuTimeout is null)
            {
                return;
            }

            dfuTimeout.BeginInvoke(this, new DeviceDfuTimeoutEventArgs(-1, this.Type, this.DeviceId));
        }

        private Boolean _disposed;

        /// <summary>
        /// Closes the device only on the first call, and only when disposing is true. _disposed is
        /// set in either case, so later calls return at once.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                this.Close();
            }

            _disposed = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
