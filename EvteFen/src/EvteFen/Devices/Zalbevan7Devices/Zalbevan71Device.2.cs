/*
 * Turns raw Zalbevan71 encoder rotation reports into paced encoder events. Each report is scaled
 * per control and added to a buffer under _clicksLock, and a 50 ms repeating timer drains the
 * buffers in steps of at most 12 clicks and raises the events. Scale and reversal factors are read
 * from the device settings in OnOpen and refreshed when a setting changes, so OnOpen must run
 * before rotations arrive.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Timers;

    public class Zalbevan71Device : Zalbevan7Device
    {
        // Values
        private readonly Zalbevan71DeviceSettings _additionalDeviceSettings = new Zalbevan71DeviceSettings();
        private Int64 _lastTimeClicked;
        private readonly Object _clicksLock = new Object();
        private readonly Timer _clicksTimer = new Timer();
        private readonly Int32[] _encoderClickFactor =
        {
            1,
            1,
            1,
            1,
            1,
            1,
            1,
            1,
            1
        };
        private readonly Int32[] _clickMultiplier =
        {
            1,
            1,
            1,
            1,
            1,
            1,
            1,
            1,
            1
        };
        private readonly Int32[] _clickDivider =
        {
            1,
            1,
            1,
            1,
            1,
            1,
            1,
            1,
            1
        };
        /// <summary>
        /// Pending scaled clicks for controls 0 to 8; both the rotation handler and the timer touch
        /// it only under _clicksLock.
        /// </summary>
        private readonly Int32[] _clickBuffer = new Int32[9];

        // Constructors
        public Zalbevan71Device(Zalbevan7DeviceInfo deviceInfo, ExtendedDevicesMessageHandler messageHandler, Zalbevan7DeviceSettings deviceSettings)
            : base(deviceInfo, messageHandler, deviceSettings)
        {
            // Only Zalbevan71 types are accepted; a null deviceInfo is rejected here as well.
            if (deviceInfo == null || deviceInfo.DeviceType.IsZalbevan71() == false)
            {
                throw new ArgumentException("Illegal deviceTypeInt", nameof(deviceInfo));
            }
        }

        // Methods
        protected override Boolean OnOpen()
        {
            this.DeviceSettings.SettingChanged += this.OnDeviceSettingChanged;
            this._clicksTimer.AutoReset = true;
            this._clicksTimer.Enabled = false;
            this._clicksTimer.Interval = 50;
            this._clicksTimer.Elapsed += this.OnClicksTimerElapsed;

            this.InitializeEncoderSettings();

            return base.OnOpen();
        }

        private void InitializeEncoderSettings()
        {
            for (var i = 0; i < 9; i++)
            {
                this._encoderClickFactor[i] = this.DeviceSettings.GetReverseClicks(i);
                this.UpdateClicksMultiplier(i, this.DeviceSettings.GetClicksMultiplier(i));
            }
        }

        /// <summary>
        /// Positive settings slow a control by dividing, negative ones speed it up by multiplying,
        /// and zero gives 1 and 1. Each step of 9 adds one: 20 gives divider 20/9+1 = 3, -20 gives
        /// multiplier 3, and 1 to 8 still give divider 1.
        /// </summary>
        private void UpdateClicksMultiplier(Int32 ControlId, Int32 multi)
        {
            if (multi == 0)
            {
                this._clickDivider[ControlId] = 1;
                this._clickMultiplier[ControlId] = 1;
            }

            if (multi > 0)
            {
                this._clickDivider[ControlId] = (multi / 9) + 1;
                this._clickMultiplier[ControlId] =  1;
            }

            if (multi < 0)
            {
                this._clickDivider[ControlId] = 1;
                this._clickMultiplier[ControlId] = -multi / 9 + 1;
            }
        }

        protected override Boolean OnClose()
        {
            // Stopping and detaching here keeps drains and setting refreshes from running after
            // close; buffered clicks stay as they are.
            this._clicksTimer.Enabled = false;
            this._clicksTimer.Elapsed -= this.OnClicksTimerElapsed;
            this.DeviceSettings.SettingChanged -= this.OnDeviceSettingChanged;

            return base.OnClose();
        }

        protected override Boolean OnEncoderRotatedEvent(Int32 controlId, Int32 clicks)
        {
            lock (this._clicksLock)
            {
                // Integer division truncates toward zero, so Math.Sign keeps every nonzero report
                // worth at least one click. With divider 3, clicks 5 adds 5/3+1 = 2 and clicks -2
                // adds 0-1 = -1.
                this._clickBuffer[controlId] += (clicks * _clickMultiplier[controlId] / _clickDivider[controlId]) + Math.Sign(clicks);
                if (this._clickBuffer[controlId] != 0 && !this._clicksTimer.Enabled)
                {
                    // Stamped only when the timer starts, so the timer measures time since the
                    // burst began, not since the latest click.
                    this._lastTimeClicked = Helpers.GetCurrentMilliseconds();
                    this._clicksTimer.Enabled = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Timer ticks run on thread-pool threads, hence the lock. Past 350 ms the timer turns
        /// itself off, yet that tick still drains; buffers are discarded only on a tick 750 ms or
        /// more after the burst began. Leftover clicks wait for the next rotation to restart the
        /// timer.
        /// </summary>
        private void OnClicksTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            Int64 currentElapsed;
            lock (this._clicksLock)
            {
                currentElapsed = Helpers.GetCurrentMilliseconds() - this._lastTimeClicked;
                if (currentElapsed > 350)
                {
                    this._clicksTimer.Enabled = false;
                }

                if (currentElapsed < 750)
                {
                    for (var i = 0; i < 9; i++)
                    {
                        if (this._clickBuffer[i] != 0)
                        {
                            this.ProcessClicks(i);
                        }
                    }
                }
                else
                {
                    for (var i = 0; i < 9; i++)
                    {
                        this._clickBuffer[i] = 0;
                    }
                }
            }
        }

        private Boolean ProcessClicks(Int32 controlId)
        {
            var clicks = this._clickBuffer[controlId];

            if (clicks == 0)
            {
                return false;
            }

            // A buffer of 30 is emitted as 12, 12 and 6 over three ticks.
            clicks = clicks < 0 ? Math.Max(clicks, -12) : Math.Min(clicks, 12);

            this._clickBuffer[controlId] -= clicks;

            clicks *= this._encoderClickFactor[controlId];

            this.InvokeEncoderEvent(controlId, clicks);

            return true;
        }

        /// <summary>
        /// Refreshes the cached factor for the one control named in the event; other setting names
        /// are ignored.
        /// </summary>
        private void OnDeviceSettingChanged(Object sender, Zalbevan7DeviceSettingChangedEventArgs e)
        {
            switch (e.SettingName)
            {
                case Zalbevan7DeviceSettingName.ReverseClicks:
                    this._encoderClickFactor[e.ControlId] = this.DeviceSettings.GetReverseClicks(e.ControlId);
                    break;
                case Zalbevan7DeviceSettingName.ClicksMultiplier:
                {
                    var multiplier = this.DeviceSettings.GetClicksMultiplier(e.ControlId);
                    this.UpdateClicksMultiplier(e.ControlId, multiplier);
                    break;
                }
            }
        }
    }
}
