/*
 * Base state for this device family that turns raw device button and encoder events into events
 * for subclasses. Button events pass a gate check and go straight to the virtual OnButtonEvent on
 * the raising thread. Encoder events pass the same gate, wait on a per-device background queue,
 * and reach the virtual OnEncoderEvent from that queue. OnStart subscribes and starts the queue,
 * OnStop stops it and unsubscribes, and profile changes refresh a cached flag that the gate reads.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using EvteFen = global::Zalbevan.EvteFen;

    public abstract class DeviceState7 : DeviceState
    {
        /// <summary>
        /// Created only for device types with encoders, so it stays null for other types; OnStart
        /// and OnStop reach it through null-conditional calls.
        /// </summary>
        private readonly BackgroundQueue<DeviceEncoderEventArgs> _deviceEncoderEventQueue;
        /// <summary>
        /// Starts true so events pass before the first profile change; OnProfileStateChanged
        /// overwrites it.
        /// </summary>
        private Boolean _isProfileStateEnabled = true;

        private readonly Zalbevan7Device _device;
        private readonly INativeGui _nativeGui;

        protected Zalbevan7Device Device => this._device;

        protected INativeGui NativeGui => this._nativeGui;

        public ProfileState7 ProfileState7 => this.ProfileState as ProfileState7;

        public DeviceState7(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode)
            : base(nativeApi, evteFen, deviceInfo, deviceMode)
        {
            // deviceInfo must be an Zalbevan7Device. Otherwise Device is null and the next line
            // throws.
            this._device = deviceInfo as Zalbevan7Device;
            this._nativeGui = nativeApi?.GetNativeGui();

            if (SupportedDevices.HasEncoders(this.Device.Type))
            {
                this._deviceEncoderEventQueue = new BackgroundQueue<DeviceEncoderEventArgs>(this.ProcessEncoderEvents, $"DeviceEncoder{this.DeviceInfo.DeviceId}");
            }
        }

        protected override void OnStart()
        {
            this.Device.ButtonEvent += this.OnButtonEvent;

            if (SupportedDevices.HasEncoders(this.Device.Type))
            {
                this.Device.EncoderEvent += this.OnEncoderEvent;
                this._deviceEncoderEventQueue?.Start();
            }
        }

        protected override void OnStop()
        {
            this._deviceEncoderEventQueue?.Stop();

            this.Device.ButtonEvent -= this.OnButtonEvent;
            this.Device.EncoderEvent -= this.OnEncoderEvent;
        }

        /// <summary>
        /// A null profile state or application passes a null name to IsApplicationEnabled; the
        /// result gates every later event in CanProcessEvent.
        /// </summary>
        protected override void OnProfileStateChanged(ProfileState profileState) =>
            this._isProfileStateEnabled = this._evteFen.ProfileManager.IsApplicationEnabled(this.DeviceInfo.Type, profileState?.Application?.Name);

        private void OnButtonEvent(Object sender, DeviceButtonEventArgs e)
        {
            if (this.CanProcessEvent())
            {
                // The timestamp is taken at handling time from DateTime.Now.Ticks, while encoder
                // events keep the timestamp carried in their event args.
                var deviceButtonEvent = new DeviceButtonEvent2(DateTime.Now.Ticks, this.DeviceInfo.Type, this.Device.DeviceId, e.ControlId, 0, e.EventType, 0);
                this.OnButtonEvent(deviceButtonEvent);
            }
        }

        protected virtual void OnButtonEvent(DeviceButtonEvent2 deviceButtonEvent)
        {
        }

        private void OnEncoderEvent(Object sender, DeviceEncoderEventArgs e)
        {
            if (this.CanProcessEvent())
            {
                // This handler is subscribed only under the same encoder check that created the
                // queue, so the queue is not null here.
                this._deviceEncoderEventQueue.Enqueue(e);
            }
        }

        private void ProcessEncoderEvents(DeviceEncoderEventArgs ea)
        {
            var deviceEncoderEvent = new DeviceEncoderEvent(ea.TimeStamp, ea.DeviceType, ea.DeviceId, ea.ControlId, 0, ea.Clicks);
            this.OnEncoderEvent(deviceEncoderEvent);
        }

        protected virtual void OnEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
        {
        }

        protected override void OnShowOverlay(String primaryText,
                                              BitmapImage primaryIcon,
                                              String secondaryText,
                                              ZalbevanOverlaySecondaryIcon secondaryIcon,
                                              String actionName,
                                              ProfileState profileState)
            => this._evteFen.Overlay72.Show(primaryText, primaryIcon, secondaryText, secondaryIcon, actionName, profileState);

        /// <summary>
        /// A sleeping device is rejected before any timer is touched. Every other event resets the
        /// idle timer and screen saver even if a later check rejects it, so activity keeps the
        /// screen awake while the profile is disabled, missing or in wizard mode.
        /// </summary>
        private Boolean CanProcessEvent()
        {
            if (this.IsSleeping)
            {
                return false;
            }

            this.NativeGui?.ResetSystemIdleTimer();
            this.ResetScreenSaver();

            if (!this._isProfileStateEnabled)
            {
                return false;
            }

            if (this.ProfileState7 == null)
            {
                return false;
            }

            if (this.DeviceMode.IsWizardMode())
            {
                return false;
            }

            return true;
        }
    }
}
