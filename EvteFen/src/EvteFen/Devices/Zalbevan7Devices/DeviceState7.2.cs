/*
 * Turns raw button and encoder events from one device into profile-level events that subclasses
 * handle through two virtual hooks. The constructor takes the device from the device info and
 * creates a background queue for encoder events only when the device type has encoders. OnStart
 * attaches the device handlers and starts that queue, and OnStop reverses both. Button events are
 * converted on the thread that raises them, while encoder events are queued and converted on the
 * queue's thread. Both paths reset the idle timer and screen saver, then drop the event when there
 * is no ProfileState7 or the device is in wizard mode.
 */
using System;

namespace EvteFen.Devices.Zalbevan7Devices
{
#pragma warning disable CA1416 // Validate platform compatibility

    public abstract class DeviceState7 : DeviceState
    {
        private readonly BackgroundQueue<DeviceEncoderEventArgs> _encoderEventsQueue;

        private readonly Zalbevan7Device _device;

        private readonly INativeGui _nativeGui;

        protected Zalbevan7Device Device => this._device;

        protected INativeGui NativeGui => this._nativeGui;

        /// <summary>
        /// The cast yields null when the current profile state is not a ProfileState7, and both
        /// event paths then stop before reaching the hooks.
        /// </summary>
        public ProfileState7 ProfileState7 => this.ProfileState as ProfileState7;

        public DeviceState7(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode)
            : base(nativeApi, evteFen, deviceInfo, deviceMode)
        {
            // deviceInfo must be a Zalbevan7Device, because the next statements read Device.Type
            // and the cast yields null for any other type.
            this._device = deviceInfo as Zalbevan7Device;
            // With a null nativeApi the GUI stays null, which is why every use of _nativeGui below
            // is null-conditional.
            this._nativeGui = nativeApi?.GetNativeGui();

            if (SupportedDevices.HasEncoders(this.Device.Type))
            {
                // The queue is named with the device id and stays null for devices without
                // encoders.
                this._encoderEventsQueue = new BackgroundQueue<DeviceEncoderEventArgs>(this.ProcessEncoderEvents, "EncoderEventsQueue-" + this.DeviceInfo.DeviceId);
            }
        }

        protected override void OnStart()
        {
            this.Device.ButtonEvent += this.OnButtonEvent;
            this.Device.EncoderEvent += this.OnEncoderEvent;

            // Null-conditional because encoderless devices have no queue.
            this._encoderEventsQueue?.Start();
        }

        protected override void OnStop()
        {
            this._encoderEventsQueue?.Stop();

            this.Device.ButtonEvent -= this.OnButtonEvent;
            this.Device.EncoderEvent -= this.OnEncoderEvent;
        }

        private void OnButtonEvent(Object sender, DeviceButtonEventArgs deviceButtonEventArgs)
        {
            // While sleeping, a press is dropped before the idle timer or screen saver is touched,
            // so it does not wake anything.
            if (this.IsSleeping)
            {
                return;
            }

            this._nativeGui?.ResetSystemIdleTimer();
            this.ResetScreenSaver();

            if (this.ProfileState7 == null)
            {
                return;
            }

            if (this.DeviceMode.IsWizardMode())
            {
                return;
            }

            // The timestamp comes from local time ticks here, whereas encoder events keep the
            // timestamp carried in their args.
            DateTime utcNow = DateTime.Now;

            DeviceButtonEvent2 deviceButtonEvent2 = new DeviceButtonEvent2(utcNow.Ticks, this.DeviceInfo.Type, this.Device.DeviceId, deviceButtonEventArgs.ControlId, 0, deviceButtonEventArgs.EventType, 0);

            this.OnButtonEvent(deviceButtonEvent2);
        }

        /// <summary>
        /// Default hook ignores the event; subclasses override it to act on presses.
        /// </summary>
        protected virtual void OnButtonEvent(DeviceButtonEvent2 deviceButtonEvent)
        {
        }

        private void OnEncoderEvent(Object sender, DeviceEncoderEventArgs deviceEncoderEventArgs)
        {
            // Events that arrive while sleeping are discarded rather than queued for later.
            if (!this.IsSleeping)
            {
                this._encoderEventsQueue.Enqueue(deviceEncoderEventArgs);
            }
        }

        /// <summary>
        /// Runs on the background queue, one event at a time in arrival order.
        /// </summary>
        private void ProcessEncoderEvents(DeviceEncoderEventArgs deviceEncoderEventArgs)
        {
            this._nativeGui?.ResetSystemIdleTimer();
            this.ResetScreenSaver();

            if (this.ProfileState7 == null)
            {
                return;
            }

            if (this.DeviceMode.IsWizardMode())
            {
                return;
            }

            // Device type, id, control id and click count are copied straight from the raw args.
            DeviceEncoderEvent deviceEncoderEvent = new DeviceEncoderEvent(deviceEncoderEventArgs.TimeStamp, deviceEncoderEventArgs.DeviceType, deviceEncoderEventArgs.DeviceId, deviceEncoderEventArgs.ControlId, 0, deviceEncoderEventArgs.Clicks);

            this.OnEncoderEvent(deviceEncoderEvent);
        }

        /// <summary>
        /// Default hook ignores rotation; subclasses override it.
        /// </summary>
        protected virtual void OnEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
        {
        }

        protected override void OnShowOverlay(String primaryText, BitmapImage primaryIcon, String secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, String actionName, ProfileState profileState)
        {
            this._evteFen.Overlay72.Show(primaryText, primaryIcon, secondaryText, secondaryIcon, actionName, profileState);
        }
    }
}
