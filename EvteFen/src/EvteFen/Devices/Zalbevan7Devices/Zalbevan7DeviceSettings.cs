/*
 * Holds display brightness, scale factor and the per-dial reverse and multiplier values. The
 * constructor loads each from ZalbevanSettings.Instance, and every accepted change is written back
 * there. Public properties and Reset go through private setters that validate, store and then
 * raise SettingChanged, so listeners see the new value already in place. Dial values live in
 * arrays indexed by DialType from Scroller up to, but not including, None; setters ignore invalid
 * ids and getters return defaults for them.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;

    /// <summary>
    /// Every change is written to ZalbevanSettings before the in-memory field is updated, and
    /// SettingChanged is raised after both.
    /// </summary>
    public sealed class Zalbevan7DeviceSettings
    {
        private const String DisplayBrightnessSettingName = "DisplayBrightness70";
        private const Int32 DefaultDisplayBrightness = 70;
        private const Int32 MinDisplayBrightness = 2;
        /// <summary>
        /// The constructor overwrites this initializer with the stored value and uses the same
        /// default when nothing is stored.
        /// </summary>
        private Int32 _displayBrightness = DefaultDisplayBrightness;

        private const String ScaleFactorSettingName = "ScaleFactor72";
        private const Int32 DefaultScaleFactor = 100;
        private Int32 _scaleFactor = DefaultScaleFactor;

        /// <summary>
        /// Holds -1 for a reversed dial and otherwise the DialType.Wheel value cast to Int32. The
        /// properties only test for a negative entry, and GetReverseClicks returns the raw entry.
        /// </summary>
        private readonly Int32[] _reverseClicks;

        public const Int32 DefaultClicksMultiplier = 0;
        public const Int32 MinClicksMultiplier = -10;
        public const Int32 MaxClicksMultiplier = 10;
        /// <summary>
        /// SetClicksMultiplier keeps entries within MinClicksMultiplier..MaxClicksMultiplier, but
        /// values loaded in the constructor are not range-checked.
        /// </summary>
        private readonly Int32[] _clicksMultipliers;

        public event EventHandler<Zalbevan7DeviceSettingChangedEventArgs> SettingChanged;

        public Int32 DisplayBrightness
        {
            get
            {
                return this._displayBrightness;
            }

            set
            {
                this.SetDisplayBrightness(value);
            }
        }

        public Int32 ScaleFactor
        {
            get
            {
                return this._scaleFactor;
            }

            set
            {
                this.SetScaleFactor(value);
            }
        }

        public Boolean ScrollerReverseClicks
        {
            get
            {
                return this._reverseClicks[(Int32)DialType.Scroller] < 0;
            }

            set
            {
                this.SetReverseClicks((Int32)DialType.Scroller, value);
            }
        }

        public Boolean WheelReverseClicks
        {
            get
            {
                return this._reverseClicks[(Int32)DialType.Wheel] < 0;
            }

            set
            {
                this.SetReverseClicks((Int32)DialType.Wheel, value);
            }
        }

        public Int32 ScrollerClicksMultiplier
        {
            get
            {
                return this._clicksMultipliers[(Int32)DialType.Scroller];
            }

            set
            {
                this.SetClicksMultiplier((Int32)DialType.Scroller, value);
            }
        }

        public Int32 WheelClicksMultiplier
        {
            get
            {
                return this._clicksMultipliers[(Int32)DialType.Wheel];
            }

            set
            {
                this.SetClicksMultiplier((Int32)DialType.Wheel, value);
            }
        }

        public Zalbevan7DeviceSettings()
        {
            this._displayBrightness = ZalbevanSettings.Instance.Get(DisplayBrightnessSettingName, DefaultDisplayBrightness);
            this._scaleFactor = ZalbevanSettings.Instance.Get(ScaleFactorSettingName, DefaultScaleFactor);
            // Casting DialType.None gives the array length, so None acts as a count and every
            // valid control id lies below it.
            this._reverseClicks = new Int32[(Int32)DialType.None];
            this._clicksMultipliers = new Int32[(Int32)DialType.None];

            for (var i = (Int32)DialType.Scroller; i < (Int32)DialType.None; i++)
            {
                // Converts the stored boolean to the same -1 or Wheel encoding that
                // SetReverseClicks writes.
                this._reverseClicks[i] = ZalbevanSettings.Instance.Get(GetReverseClicksSettingName(i), false) ? -1 : (Int32)DialType.Wheel;
                this._clicksMultipliers[i] = ZalbevanSettings.Instance.Get(GetClicksMultiplierSettingName(i), DefaultClicksMultiplier);
            }
        }

        /// <summary>
        /// Returns false and changes nothing for any other device type. Zalbevan7 resets only
        /// brightness, and the scale factor is kept.
        /// </summary>
        public Boolean Reset(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Zalbevan7:
                    this.SetDisplayBrightness(DefaultDisplayBrightness);
                    break;

                case DeviceType.Zalbevan7Encoder:
                    for (var i = (Int32)DialType.Scroller; i < (Int32)DialType.None; i++)
                    {
                        this.SetReverseClicks(i, false);
                        this.SetClicksMultiplier(i, DefaultClicksMultiplier);
                    }

                    break;

                default:
                    Tracer.Warning($"Failed to reset Zalbevan7DeviceSettings for device type {deviceType}");
                    return false;
            }

            return true;
        }

        private void SetDisplayBrightness(Int32 displayBrightness)
        {
            // Accepts 1 through 100 inclusive, so 0 or 101 is dropped without being stored or
            // announced. An unchanged value also returns early, so setting the same brightness
            // again raises no event.
            if (displayBrightness > 0 && displayBrightness <= 100)
            {
                if (displayBrightness == this.DisplayBrightness)
                {
                    return;
                }

                this._displayBrightness = displayBrightness;
                ZalbevanSettings.Instance.Set(DisplayBrightnessSettingName, this._displayBrightness);

                this.RaiseSettingChangedEvent(Zalbevan7DeviceSettingName.DisplayBrightness, -1, this._displayBrightness);
            }
        }

        private void SetScaleFactor(Int32 scaleFactor)
        {
            // Has no range check: any value that differs from the current one is stored and
            // announced.
            if (scaleFactor != this.ScaleFactor)
            {
                this._scaleFactor = scaleFactor;
                ZalbevanSettings.Instance.Set(ScaleFactorSettingName, this._scaleFactor);

                this.RaiseSettingChangedEvent(Zalbevan7DeviceSettingName.ScaleFactor, -1, this._scaleFactor);
            }
        }

        /// <summary>
        /// An out-of-range id returns the not-reversed encoding instead of throwing.
        /// </summary>
        public Int32 GetReverseClicks(Int32 controlId)
        {
            if (!this.IsControlIdValid(controlId))
            {
                return (Int32)DialType.Wheel;
            }

            return this._reverseClicks[controlId];
        }

        private void SetReverseClicks(Int32 controlId, Boolean reverse)
        {
            // Has no equality check, so setting the same value still writes the store and raises
            // SettingChanged. Reset therefore raises one event per dial even when nothing changed.
            if (this.IsControlIdValid(controlId))
            {
                ZalbevanSettings.Instance.Set(this.GetReverseClicksSettingName(controlId), reverse);
                this._reverseClicks[controlId] = reverse ? -1 : (Int32)DialType.Wheel;

                this.RaiseSettingChangedEvent(Zalbevan7DeviceSettingName.ReverseClicks, controlId, this._reverseClicks[controlId]);
            }
        }

        private String GetReverseClicksSettingName(Int32 controlId)
        {
            return $"ReverseClicksOnEncoder{controlId}";
        }

        public Int32 GetClicksMultiplier(Int32 controlId)
        {
            if (!this.IsControlIdValid(controlId))
            {
                return DefaultClicksMultiplier;
            }

            return this._clicksMultipliers[controlId];
        }

        private void SetClicksMultiplier(Int32 controlId, Int32 clicksMultiplier)
        {
            if (!this.IsControlIdValid(controlId))
            {
                return;
            }

            // Accepts -10 through 10 inclusive: 11 or -11 returns with no change, while 10 is
            // stored. As with reverse clicks, an unchanged value is still written and announced.
            if (!(clicksMultiplier <= MaxClicksMultiplier) || clicksMultiplier < MinClicksMultiplier)
            {
                return;
            }

            ZalbevanSettings.Instance.Set(this.GetClicksMultiplierSettingName(controlId), clicksMultiplier);
            this._clicksMultipliers[controlId] = clicksMultiplier;

            this.RaiseSettingChangedEvent(Zalbevan7DeviceSettingName.ClicksMultiplier, controlId, clicksMultiplier);
        }

        private String GetClicksMultiplierSettingName(Int32 controlId)
        {
            return $"MultiplierForEncoder{controlId}";
        }

        private Boolean IsControlIdValid(Int32 controlId)
        {
            // Valid ids run from the Scroller value up to one below the None value, which matches
            // the array bounds.
            return controlId >= (Int32)DialType.Scroller && controlId < (Int32)DialType.None;
        }

        private void RaiseSettingChangedEvent(Zalbevan7DeviceSettingName settingName, Int32 controlId, Int32 settingValue)
        {
            // Handlers run synchronously on the caller's thread. An exception from a handler
            // reaches the setter's caller after the value has already been stored and persisted.
            this.SettingChanged?.Invoke(this, new Zalbevan7DeviceSettingChangedEventArgs(settingName, controlId, settingValue));
        }
    }
}
