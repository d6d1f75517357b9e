/*
 * Controls one device of a specific type by forwarding state, image, brightness and keep-alive
 * requests to the message handler under this device's DeviceId. OnOpen logs display and keep-alive
 * capabilities, starts keep-alive and caches the device state. The On...Event methods are entry
 * points for notifications: they update the cached DeviceState and raise the matching events. The
 * cached state decides whether button presses go to the base class or are absorbed. A private lock
 * guards the keep-alive flag so that start and stop calls from different threads see one
 * consistent value.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Linq;

    using EvteFen.CanvasDrawing;

    public class Zalbevan70Device : Zalbevan7Device
    {
        public event EventHandler<DeviceBrightnessChangedEventArgs> BrightnessChanged;

        public event EventHandler<DeviceKeepAliveTimeoutEventArgs> KeepAliveTimedOut;

        public event EventHandler<Zalbevan70DeviceStateChangedEventArgs> DeviceStateChanged;

        public event EventHandler<Zalbevan70DeviceReadyEventArgs> DeviceReady;

        /// <summary>
        /// Cached copy, not a live query: set in OnOpen and in OnDeviceStateChangedEvent, and read
        /// by IsStreaming, IsDfuMode and IsStandby.
        /// </summary>
        public Zalbevan70DeviceState DeviceState { get; private set; }

        private readonly Object _keepAliveLock = new Object();

        private Boolean _keepAliveStarted = false;

        /// <summary>
        /// A value of -1 means no press was absorbed; any other value is the control id of a press
        /// taken while the device was not streaming.
        /// </summary>
        private Int32 _keepAliveButtonId = -1;

        public Zalbevan70Device(Zalbevan7DeviceInfo deviceInfo, ExtendedDevicesMessageHandler messageHandler, Zalbevan7DeviceSettings deviceSettings) : base(deviceInfo, messageHandler, deviceSettings)
        {
            // This check runs after the base constructor has already received the same deviceInfo.
            if ((deviceInfo is null) || !deviceInfo.DeviceType.IsZalbevan70())
            {
                throw new ArgumentException("Invalid device information for a Zalbevan 70 device", "deviceInfo");
            }
        }

        protected override Boolean OnOpen()
        {
            String Format(CanvasArea area) => $"Shape={area.Shape} at {area.Location.X}, {area.Location.Y} size {area.Location.Width}, {area.Location.Height}";

            // With a null DeviceInfo the null-conditional comparison is false, so nothing is
            // traced and the block cannot dereference it.
            if (this.DeviceInfo?.MaxImageSize > 0)
            {
                Tracer.Trace($"Display image: MaxImageFps={this.DeviceInfo.MaxImageFps}");
                Tracer.Trace($"Display image: MaxImageSize={this.DeviceInfo.MaxImageSize}");
                Tracer.Trace($"Areas: {Format(this.DeviceInfo.DisplayArea)}");
                Tracer.Trace($"Button images: Amount={this.DeviceInfo.ButtonsAreas.Length} Areas: {String.Join(" ", this.DeviceInfo.ButtonsAreas.Select(a => $"{a.Location.X},{a.Location.Y}"))}");
            }

            if (this.DeviceInfo?.KeepAliveTimeoutMin > 0)
            {
                Tracer.Trace($"Keep-alive: min={this.DeviceInfo.KeepAliveTimeoutMin}s");
                Tracer.Trace($"Keep-alive: max={this.DeviceInfo.KeepAliveTimeoutMax}s");
            }

            // Keep-alive starts before the state is read, and its result is ignored, so opening
            // returns true even when keep-alive is disabled or rejected.
            this.StartKeepAlive();

            this.DeviceState = this.GetDeviceState();

            return true;
        }

        protected override Boolean OnClose()
        {
            // Passes terminate as false; the restart path inside StartKeepAlive passes true
            // instead.
            this.StopKeepAlive(false);

            return true;
        }

        public Zalbevan70DeviceState GetDeviceState() => this.MessageHandler.GetDeviceState(this.DeviceId);

        public Boolean SetDeviceState(Zalbevan70DeviceState deviceState) => this.MessageHandler.SetDeviceState(this.DeviceId, deviceState);

        public Boolean IsStreaming() => Zalbevan70DeviceState.StateStreaming == this.DeviceState;

        public Boolean IsDfuMode() => Zalbevan70DeviceState.StateDfu == this.DeviceState;

        public Boolean IsStandby()
        {
            // Both standby and sleep count as standby.
            if ((this.DeviceState == Zalbevan70DeviceState.StateStandby) || (this.DeviceState == Zalbevan70DeviceState.StateSleep))
            {
                return true;
            }

            return false;
        }

        public Boolean OnDeviceStateChangedEvent(Zalbevan70DeviceState oldDeviceState, Zalbevan70DeviceState newDeviceState)
        {
            // The cache is updated before handlers run, so a handler calling IsStreaming already
            // sees the new state.
            this.DeviceState = newDeviceState;

            this.DeviceStateChanged?.Invoke(this, new Zalbevan70DeviceStateChangedEventArgs(-1, this.Type, this.DeviceId, oldDeviceState, newDeviceState));
            switch (newDeviceState)
            {
                case Zalbevan70DeviceState.StateStreaming:
                    // Entering streaming reapplies the saved brightness without writing it back to
                    // settings.
                    this.RestoreBrightness();
                    break;
            }

            return true;
        }

        protected override bool OnButtonPressedEvent(int controlId)
        {
            if (this.IsStreaming())
            {
                return base.OnButtonPressedEvent(controlId);
            }

            // A press outside streaming is absorbed and remembered so that its matching release is
            // absorbed too.
            this._keepAliveButtonId = controlId;

            return true;
        }

        protected override bool OnButtonReleasedEvent(int controlId)
        {
            // Releases are forwarded only when no press was absorbed, so a press forwarded during
            // streaming gets a forwarded release.
            if (this._keepAliveButtonId < 0)
            {
                return base.OnButtonReleasedEvent(controlId);
            }

            // Clearing the id lets the next release be forwarded again.
            this._keepAliveButtonId = -1;

            return true;
        }

        public Boolean ClearScreen() => this.MessageHandler.ClearScreen(this.DeviceId);

        /// <summary>
        /// Sets the display image at specified location
        /// </summary>
        /// <param name="x"> Image location, starting from the left side, increasing to the right</param>
        /// <param name="y"> Image location, starting from the top, increasing to the bottom</param>
        /// <param name="width"> Width of the image</param>
        /// <param name="height"> Height of the image</param>
        /// <param name="imageBytes">Image in SDK supported format</param>
        public Boolean SetDisplayImage(Int32 x, Int32 y, Int32 width, Int32 height, BitmapImageFormat imageFormat, Byte[] imageBytes) =>
            this.MessageHandler.SetDisplayImage(this.DeviceId, x, y, width, height, imageFormat, imageBytes);

        /// <summary>
        /// A null bitmap gives null bytes, which are passed on unchanged to the byte overload.
        /// </summary>
        public Boolean SetDisplayImage(Int32 x, Int32 y, Int32 width, Int32 height, BitmapImageFormat imageFormat, BitmapImage bitmapImage) =>
            this.SetDisplayImage(x, y, width, height, imageFormat, bitmapImage?.ToArray(imageFormat));

        /// <summary>
        /// Always targets the fixed region at the origin with width and height 77, whatever the
        /// image size.
        /// </summary>
        public Boolean SetDisplayImage(BitmapImageFormat imageFormat, Byte[] imageBytes) => this.SetDisplayImage(0, 0, 77, 77, imageFormat, imageBytes);

        public Boolean SetDisplayImage(BitmapImageFormat imageFormat, BitmapImage bitmapImage) => this.SetDisplayImage(imageFormat, bitmapImage?.ToArray(imageFormat));

        public event EventHandler<Zalbevan70DeviceTestDisplayImageEventArgs> TestDisplayImageEvent;

        /// <summary>
        /// Gets the boundaries of the device's button
        /// </summary>
        public Boolean TryGetButtonArea(Int32 buttonIndex, out CanvasArea buttonArea)
        {
            buttonArea = null;

            // A null DeviceInfo is caught here as well, through the null-conditional access.
            if (this.DeviceInfo?.ButtonsAreas is null)
            {
                Tracer.Warning("The device info buttons areas value was not initialized");
                return false;
            }

            // When TryGetItem finds no entry for the index, the method warns and returns false.
            if (!this.DeviceInfo.ButtonsAreas.TryGetItem(buttonIndex, out buttonArea))
            {
                Tracer.Warning($"The device does not contain a button with button index: {buttonIndex}.");
                return false;
            }

            return true;
        }

        public Boolean SetButtonImage(BitmapImageFormat imageFormat, Int32 buttonId, Byte[] imageBytes)
        {
            // buttonId is used as an index into ButtonsAreas, and the image goes to that area's
            // rectangle.
            if (this.TryGetButtonArea(buttonId, out CanvasArea buttonArea))
            {
                return this.SetDisplayImage(buttonArea.Location.X, buttonArea.Location.Y, buttonArea.Location.Width, buttonArea.Location.Height, imageFormat, imageBytes);
            }

            return false;
        }

        public Int32 GetBrightness() => this.MessageHandler.GetBrightness(this.DeviceId);

        public Boolean SetBrightness(Int32 brightness, Boolean saveToSettings = true)
        {
            // Accepts 0 to 100 inclusive; for example, 101 returns false and neither the settings
            // nor the device are touched.
            if ((brightness < 0) || (brightness > 100))
            {
                return false;
            }

            if (saveToSettings)
            {
                // The setting is written before the device call, so it is kept even if that call
                // returns false.
                this.DeviceSettings.DisplayBrightness = brightness;
            }

            return this.MessageHandler.SetBrightness(this.DeviceId, brightness);
        }

        private void RestoreBrightness() => this.SetBrightness(this.DeviceSettings.DisplayBrightness, false);

        public Boolean OnBrightnessChangedEvent(Int32 brightness)
        {
            this.BrightnessChanged?.Invoke(this, new DeviceBrightnessChangedEventArgs(-1, this.Type, this.DeviceId, brightness));

            return true;
        }

        #region Device keep-alive

        /// <summary>
        /// The defaults 60 and 300 are replaced only when a StartKeepAlive call passes validation.
        /// </summary>
        public Int32 KeepAliveInterval { get; private set; } = 60;

        public Int32 KeepAliveTimeout { get; private set; } = 300;

        public Boolean IsKeepAliveStarted()
        {
            lock (this._keepAliveLock)
            {
                return this._keepAliveStarted;
            }
        }

        public Boolean StartKeepAlive()
        {
            // Check if the keep-alive messages are enabled (in the settings file)
            if (!ZalbevanSettings.Instance.Get("deviceKeepAlive.enabled", true, "Whether or not to send periodic keep-alive messages to the device"))
            {
                Tracer.Trace("Keep-alive feature: DISABLED");
                return false;
            }

            // First try the default keep-alive values
            if (this.StartKeepAlive(60, 300))
            {
                return true;
            }

            // If, for some reason, setting the default keep-alive values did not succeed, just try the device's maximum keep-alive timeout
            var deviceKeepAliveTimeout = this.DeviceInfo?.KeepAliveTimeoutMax ?? 0;
            // The fallback uses half the maximum as the interval; for example, a maximum of 600
            // gives interval 300 and timeout 600. With null DeviceInfo this yields 0 and 0, which
            // the overload rejects at its null check.
            return this.StartKeepAlive(deviceKeepAliveTimeout / 2, deviceKeepAliveTimeout);
        }

        public Boolean StartKeepAlive(Int32 keepAliveInterval, Int32 keepAliveTimeout)
        {
            lock (this._keepAliveLock)
            {
                // Trace
                Tracer.Trace($"Keep-alive (interval={keepAliveInterval}s, timeout={keepAliveTimeout}s)");

                // Validate parameters
                if (this.DeviceInfo is null)
                {
                    Tracer.Error("StartKeepAlive()> Invalid device info");
                    return false;
                }

                // Equal values are rejected too, so the interval must be strictly shorter than the
                // timeout.
                if (keepAliveInterval >= keepAliveTimeout)
                {
                    Tracer.Error("StartKeepAlive()> Invalid keep-alive parameters: interval >= timeout");
                    return false;
                }

                // Only the timeout is checked against the device's range; the interval is checked
                // only against the timeout.
                if ((keepAliveTimeout < this.DeviceInfo.KeepAliveTimeoutMin) || (keepAliveTimeout > this.DeviceInfo.KeepAliveTimeoutMax))
                {
                    Tracer.Error($"StartKeepAlive()> Invalid keep-alive timeout value (min={this.DeviceInfo.KeepAliveTimeoutMin}s, max={this.DeviceInfo.KeepAliveTimeoutMax}s)");
                    return false;
                }

                // Make sure that the keep-alive is stopped before being started
                if (this._keepAliveStarted)
                {
                    // StopKeepAlive takes the same lock, which works here because C# locks are
                    // reentrant on the owning thread; terminate is true on this restart path.
                    this.StopKeepAlive(true);
                }

                // Make sure that the keep-alive is marked as started
                this._keepAliveStarted = true;

                // Tell the device to start keep-alive
                this.KeepAliveInterval = keepAliveInterval;
                this.KeepAliveTimeout = keepAliveTimeout;
                // The stored properties are passed, so they always match what the device was last
                // sent.
                this.MessageHandler.StartKeepAlive(this.DeviceId, this.KeepAliveInterval, this.KeepAliveTimeout);

                return true;
            }
        }

        public void StopKeepAlive(Boolean terminate)
        {
            lock (this._keepAliveLock)
            {
                // A second stop, or a stop before any start, returns here without messaging the
                // device.
                if (!this._keepAliveStarted)     // Make sure the keep-alive has indeed started before trying to stop it
                {
                    return;
                }

                // The flag is cleared before the message is sent, so concurrent callers see the
                // keep-alive as stopped immediately.
                this._keepAliveStarted = false;

                this.MessageHandler.StopKeepAlive(this.DeviceId, terminate);
            }
        }

        public Boolean OnKeepAliveTimeoutEvent()
        {
            // Only raises the event; the keep-alive flag stays set, so IsKeepAliveStarted still
            // returns true after a timeout.
            this.KeepAliveTimedOut?.Invoke(this, new DeviceKeepAliveTimeoutEventArgs(-1, this.Type, this.DeviceId));

            return true;
        }

        #endregion
    }
}
