/*
 * Represents one device of this family and forwards its display, brightness, device-state and
 * keep-alive requests to the shared message handler, always passing its own DeviceId. Opening the
 * device logs its reported capabilities, starts keep-alive and caches the current device state;
 * closing it stops keep-alive. The public On...Event methods update the cached state and raise the
 * matching events, and entering the streaming state reapplies the stored brightness. A button
 * press that arrives while the device is not streaming is swallowed, and so is the next release.
 * Keep-alive start, stop and the started flag are serialized through a single lock.
 */
using System;
using System.Linq;
using EvteFen.CanvasDrawing;

namespace EvteFen.Devices.Zalbevan7Devices
{
    public class Zalbevan70Device : Zalbevan7Device
    {
        #region Private fields

        /// <summary>
        /// Guards _isKeepAliveStarted so that a restart inside StartKeepAlive and a concurrent
        /// StopKeepAlive cannot interleave their handler calls.
        /// </summary>
        readonly Object _lock = new Object();

        Boolean _isKeepAliveStarted = false;

        /// <summary>
        /// -1 means no press is being swallowed; any other value means a press was absorbed outside
        /// streaming, so the next release must be absorbed too.
        /// </summary>
        Int32 _releasedButtonId = -1;

        /// <summary>
        /// Values stay at these defaults until a StartKeepAlive call passes all its checks, so
        /// after a failed start the properties still read 70 and 84.
        /// </summary>
        Int32 _keepAliveInterval = 70;  // seconds

        Int32 _keepAliveTimeout = 84;   // seconds

        #endregion

        #region EventHandlers...

        public event EventHandler<DeviceBrightnessChangedEventArgs> BrightnessChanged;

        public event EventHandler<DeviceKeepAliveTimeoutEventArgs> KeepAliveTimedOut;

        public event EventHandler<Zalbevan70DeviceStateChangedEventArgs> DeviceStateChanged;

        public event EventHandler<Zalbevan70DeviceReadyEventArgs> DeviceReady;

        #endregion

        #region Public properties

        public Zalbevan70DeviceState DeviceState { get; private set; }

        #endregion

        #region Constructor(s)...

        public Zalbevan70Device(Zalbevan7DeviceInfo deviceInfo, ExtendedDevicesMessageHandler messageHandler, Zalbevan7DeviceSettings deviceSettings)
            : base(deviceInfo, messageHandler, deviceSettings)
        {
            // The base constructor has already run by this point; this check rejects a null device
            // info or one whose type is not of this family.
            if (deviceInfo == null || deviceInfo.DeviceType.IsZalbevan70() == false)
            {
                throw new ArgumentException("The deviceInfo is not a valid device info for a Zalbevan 7.0 device! 0001", nameof(deviceInfo));
            }
        }

        #endregion

        #region Device open

        protected override Boolean OnOpen()
        {
            // Logging...

            String Format(CanvasArea area) => $"Shape: {area.Shape} X: {area.Location.X} Y: {area.Location.Y} Width: {area.Location.Width} Height: {area.Location.Height}";

            // With a null DeviceInfo the lifted comparison is false, so nothing is logged and no
            // member is dereferenced.
            if (this.DeviceInfo?.MaxImageSize > 0)
            {
                Tracer.Trace($"MaxDisplayFps: { this.DeviceInfo.MaxImageFps }");

                Tracer.Trace($"MaxDisplayImageSize: { this.DeviceInfo.MaxImageSize }");

                Tracer.Trace($"DisplayArea: { Format(this.DeviceInfo.DisplayArea) }");

                Tracer.Trace($"Buttons count: { this.DeviceInfo.ButtonsAreas.Length } items, values: { String.Join(", ", this.DeviceInfo.ButtonsAreas.Select(a => $"{a.Location.X} Y: {a.Location.Y}")) }");
            }

            if (this.DeviceInfo?.KeepAliveTimeoutMin > 0)
            {
                Tracer.Trace($"KeepAliveTimeoutMin: { this.DeviceInfo.KeepAliveTimeoutMin } seconds");

                Tracer.Trace($"KeepAliveTimeoutMax: { this.DeviceInfo.KeepAliveTimeoutMax } seconds");
            }

            // The result is ignored, so the device still opens successfully when keep-alive is
            // disabled or both start attempts fail.
            this.StartKeepAlive();

            // IsStreaming, IsDfuMode and IsStandby read this cached value; later changes reach it
            // only through OnDeviceStateChangedEvent.
            this.DeviceState = this.GetDeviceState();

            return true;
        }

        protected override Boolean OnClose()
        {
            // terminate is false here, while a restart in StartKeepAlive passes true.
            this.StopKeepAlive(false);

            return true;
        }

        #endregion

        #region Device state

        public Zalbevan70DeviceState GetDeviceState()
        {
            // Queries the device each time and does not refresh the cached DeviceState property.
            return this.MessageHandler.GetDeviceState(this.DeviceId);
        }

        public Boolean SetDeviceState(Zalbevan70DeviceState deviceState)
        {
            return this.MessageHandler.SetDeviceState(this.DeviceId, deviceState);
        }

        public Boolean IsStreaming()
        {
            return this.DeviceState == Zalbevan70DeviceState.Streaming;
        }

        public Boolean IsDfuMode()
        {
            return this.DeviceState == Zalbevan70DeviceState.DFU_PINGED_CRADLE_MODE;
        }

        public Boolean IsStandby()
        {
            // Two distinct state values both count as standby.
            return this.DeviceState == Zalbevan70DeviceState.Standby || this.DeviceState == Zalbevan70DeviceState.StandbyUnknown;
        }

        public Boolean OnDeviceStateChangedEvent(Zalbevan70DeviceState oldDeviceState, Zalbevan70DeviceState newDeviceState)
        {
            // The cache is updated before the event fires, so handlers calling IsStreaming already
            // see the new state.
            this.DeviceState = newDeviceState;

            this.DeviceStateChanged?.Invoke(this, new Zalbevan70DeviceStateChangedEventArgs(-1, this.Type, this.DeviceId, oldDeviceState, newDeviceState));

            if (newDeviceState == Zalbevan70DeviceState.Streaming)
            {
                // It seems that streaming mode will restore the backlight to its default brightness, so we
                // need to restore it to the stored level.
                this.RestoreBrightness();
            }

            return true;
        }

        #endregion

        #region Buttons event

        protected override Boolean OnButtonPressedEvent(Int32 controlId)
        {
            // Only while streaming is the press passed to the base handling; otherwise its id is
            // remembered and the press is reported as handled.
            if (this.IsStreaming() == true)
            {
                return base.OnButtonPressedEvent(controlId);
            }

            _releasedButtonId = controlId;

            return true;
        }

        protected override Boolean OnButtonReleasedEvent(Int32 controlId)
        {
            // With no swallowed press the release goes to the base. Otherwise the marker is
            // cleared and the release is absorbed, whatever controlId it carries.
            if (_releasedButtonId < 0)
            {
                return base.OnButtonReleasedEvent(controlId);
            }

            _releasedButtonId = -1;
            return true;
        }

        #endregion

        #region Display image

        public Boolean ClearScreen()
        {
            return this.MessageHandler.ClearScreen(this.DeviceId);
        }

        public Boolean SetDisplayImage(Int32 x, Int32 y, Int32 width, Int32 height, BitmapImageFormat imageFormat, Byte[] imageBytes)
        {
            return this.MessageHandler.SetDisplayImage(this.DeviceId, x, y, width, height, imageFormat, imageBytes);
        }

        public Boolean SetDisplayImage(Int32 x, Int32 y, Int32 width, Int32 height, BitmapImageFormat imageFormat, BitmapImage bitmapImage)
        {
            // A null bitmap yields null bytes, which are passed on to the handler unchanged.
            return this.SetDisplayImage(x, y, width, height, imageFormat, bitmapImage?.ToArray(imageFormat));
        }

        public Boolean SetDisplayImage(BitmapImageFormat imageFormat, Byte[] imageBytes)
        {
            // Always targets a fixed 76 by 76 region at the origin, not DeviceInfo.DisplayArea.
            return this.SetDisplayImage(0, 0, 76, 76, imageFormat, imageBytes);
        }

        public Boolean SetDisplayImage(BitmapImageFormat imageFormat, BitmapImage bitmapImage)
        {
            return this.SetDisplayImage(imageFormat, bitmapImage?.ToArray(imageFormat));
        }

        public event EventHandler<Zalbevan70DeviceTestDisplayImageEventArgs> TestDisplayImageEvent;

        #endregion

        #region Button image

        public Boolean TryGetButtonArea(Int32 buttonIndex, out CanvasArea buttonArea)
        {
            buttonArea = null;

            if (this.DeviceInfo?.ButtonsAreas == null)
            {
                Tracer.Warning($"TryGetButtonArea returned false, DeviceInfo?.ButtonsAreas == null");
                return false;
            }

            // Per the warning, this fails when buttonIndex lies outside ButtonsAreas, leaving
            // buttonArea unusable.
            if (this.DeviceInfo.ButtonsAreas.TryGetItem(buttonIndex, out buttonArea) == false)
            {
                Tracer.Warning($"TryGetButtonArea returned false, buttonIndex: { buttonIndex }, out of _deviceInfo.ButtonsAreas range");
                return false;
            }

            return true;
        }

        public Boolean SetButtonImage(BitmapImageFormat imageFormat, Int32 buttonId, Byte[] imageBytes)
        {
            // buttonId is used as an index into ButtonsAreas, and the image is drawn at that
            // area's location and size; an unknown index returns false without calling the
            // handler.
            if (this.TryGetButtonArea(buttonId, out CanvasArea buttonArea) == true)
            {
                return this.SetDisplayImage(buttonArea.Location.X, buttonArea.Location.Y, buttonArea.Location.Width, buttonArea.Location.Height, imageFormat, imageBytes);
            }

            return false;
        }

        #endregion

        #region Brightness

        public Int32 GetBrightness()
        {
            return this.MessageHandler.GetBrightness(this.DeviceId);
        }

        public Boolean SetBrightness(Int32 brightness, Boolean saveToSettings = true)
        {
            // Ensure brightness is an integer value in the range 0..100.
            if (brightness < 0 || brightness > 100)
            {
                // Out-of-range values are rejected before anything is stored, so 120 returns false
                // and leaves the settings untouched, while 0 and 100 are accepted.
                return false;
            }

            // The value is stored before the handler call, so it persists even if the device
            // rejects it; RestoreBrightness passes false to avoid rewriting the stored value with
            // itself.
            if (saveToSettings == true)
            {
                this.DeviceSettings.DisplayBrightness = brightness;
            }

            return this.MessageHandler.SetBrightness(this.DeviceId, brightness);
        }

        /// <summary>
        /// Restore the the backlight level to the saved brightness level.
        /// </summary>
        private void RestoreBrightness()
        {
            // The stored brightness is sent to the device again without being saved a second time.
            this.SetBrightness(this.DeviceSettings.DisplayBrightness, false);
        }

        /// <summary>
        /// Brightness has changed.
        /// </summary>
        public Boolean OnBrightnessChangedEvent(Int32 brightness)
        {
            // Only raises the event; DeviceSettings.DisplayBrightness is not updated here.
            this.BrightnessChanged?.Invoke(this, new DeviceBrightnessChangedEventArgs(-1, this.Type, DeviceId, brightness));
            return true;
        }

        #endregion

        #region Keep alive

        /// <summary>
        /// Changed only by a StartKeepAlive call that passes all its checks.
        /// </summary>
        public Int32 KeepAliveInterval
        {
            get => _keepAliveInterval;
            private set => _keepAliveInterval = value;
        }

        public Int32 KeepAliveTimeout
        {
            get => _keepAliveTimeout;
            private set => _keepAliveTimeout = value;
        }

        public Boolean IsKeepAliveStarted()
        {
            lock (_lock)
            {
                return _isKeepAliveStarted;
            }
        }

        public Boolean StartKeepAlive()
        {
            var settings = ZalbevanSettings.Instance;

            // When the key is absent, keep-alive counts as enabled.
            if (settings.Get("device.keepAlive.enabled", true, "Keep-Alive") == false)
            {
                Tracer.Trace($"Keep-Alive is disabled in settings! Settings won't be read, and not used!");
                return false;
            }

            // A 70-second interval with a 300-second timeout is tried first; it fails, for
            // example, when 300 lies outside the device's min..max range.
            if (this.StartKeepAlive(70, 300) == true)
            {
                return true;
            }

            // Fallback after error:

            Int32 timeoutMax = this.DeviceInfo?.KeepAliveTimeoutMax ?? 0;

            // Integer division gives the interval, so a maximum of 180 yields interval 20 and
            // timeout 180. A null DeviceInfo gives 0 here, but that attempt then fails on the
            // DeviceInfo null check.
            return this.StartKeepAlive(timeoutMax / 9, timeoutMax);
        }

        public Boolean StartKeepAlive(Int32 keepAliveInterval, Int32 keepAliveTimeout)
        {
            lock (_lock)
            {
                Tracer.Trace($"StartKeepAlive, interval: { keepAliveInterval }, timeout: { keepAliveTimeout } seconds");

                if (this.DeviceInfo == null)
                {
                    Tracer.Error($"StartKeepAlive, this._deviceInfo == null");
                    return false;
                }

                // Equal values are rejected as well, so (84, 84) fails, while (70, 84) passes this
                // check.
                if (keepAliveInterval >= keepAliveTimeout)
                {
                    Tracer.Error($"StartKeepAlive, Invalid values for timeout and interval! They should be larger than zero and timeout is alway longer than interval counter!");

                    return false;
                }

                // The timeout must lie within the device's inclusive range; the interval itself is
                // not range-checked.
                if (keepAliveTimeout < this.DeviceInfo.KeepAliveTimeoutMin || keepAliveTimeout > this.DeviceInfo.KeepAliveTimeoutMax)
                {
                    Tracer.Error($"StartKeepAlive, timeout is out of expected range! We expect it to be from { this.DeviceInfo.KeepAliveTimeoutMin } to { this.DeviceInfo.KeepAliveTimeoutMax } seconds");

                    return false;
                }

                // A running keep-alive is stopped with terminate true before the new values are
                // applied. StopKeepAlive takes the same lock, which is reentrant for the thread
                // that already holds it.
                if (_isKeepAliveStarted == true)
                {
                    this.StopKeepAlive(true);
                }

                // The flag and properties are set before the handler call, which returns no
                // result, so this method reports success once the checks pass.
                _isKeepAliveStarted = true;

                this.KeepAliveInterval = keepAliveInterval;

                this.KeepAliveTimeout = keepAliveTimeout;

                this.MessageHandler.StartKeepAlive(this.DeviceId, this.KeepAliveInterval, this.KeepAliveTimeout);

                return true;
            }
        }

        public void StopKeepAlive(Boolean terminate)
        {
            lock (_lock)
            {
                // Stopping twice, or stopping before any start, does nothing and makes no handler
                // call.
                if (_isKeepAliveStarted == false)
                {
                    return;
                }

                _isKeepAliveStarted = false;

                this.MessageHandler.StopKeepAlive(this.DeviceId, terminate);
            }
        }

        public Boolean OnKeepAliveTimeoutEvent()
        {
            // Only raises the event; the started flag stays set, so a later StopKeepAlive still
            // reaches the handler.
            this.KeepAliveTimedOut?.Invoke(this, new DeviceKeepAliveTimeoutEventArgs(-1, this.Type, DeviceId));
            return true;
        }

        #endregion
    }
}
