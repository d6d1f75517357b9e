/*
 * Holds one device's display brightness, scale factor, and per-control click reversal and click
 * multiplier for nine controls, loading every value from ZalbevanSettings in the constructor. Each
 * public setter goes through a private Set method that validates the value, writes it to
 * ZalbevanSettings under the Device category, updates the field and raises SettingChanged
 * synchronously. Brightness and scale factor skip all of this when the value is unchanged, while
 * the per-control setters persist and notify on every valid call. Reset restores defaults for one
 * device type.
 */
using System;

namespace EvteFen.Devices.Zalbevan7Devices
{
    public sealed class Zalbevan7DeviceSettings
    {
        #region Fields

        private const String DisplayBrightnessSettingName = "DisplayBrightness70";

        private const Int32 DefaultDisplayBrightness = 70;

        private const Int32 MinDisplayBrightness = 2;

        /// <summary>
        /// The constructor replaces this initial value with the stored one, so the default only
        /// matters when nothing is stored.
        /// </summary>
        private Int32 _displayBrightness = Zalbevan7DeviceSettings.DefaultDisplayBrightness;

        private const String ScaleFactorSettingName = "ScaleFactor72";

        private const Int32 DefaultScaleFactor = 100;

        private Int32 _scaleFactor = Zalbevan7DeviceSettings.DefaultScaleFactor;

        /// <summary>
        /// Scroller and wheel are controls 0 and 1 within the nine-slot arrays.
        /// </summary>
        private const Int32 ScrollerControlId = 0;

        private const Int32 WheelControlId = 1;

        /// <summary>
        /// Stores a sign per control, -1 for reversed and +1 for normal, which GetReverseClicks
        /// hands out directly.
        /// </summary>
        private readonly Int32[] _reverseClicks;

        public const Int32 DefaultClicksMultiplier = 0;

        public const Int32 MinClicksMultiplier = -10;

        public const Int32 MaxClicksMultiplier = 10;

        /// <summary>
        /// Per-control multipliers, with setter writes limited to MinClicksMultiplier through
        /// MaxClicksMultiplier.
        /// </summary>
        private readonly Int32[] _clicksMultiplier;

        #endregion

        #region Properties

        public Int32 DisplayBrightness
        {
            get => this._displayBrightness;
            set => this.SetDisplayBrightness(value);
        }

        public Int32 ScaleFactor
        {
            get => this._scaleFactor;
            set => this.SetScaleFactor(value);
        }

        public Boolean ScrollerReverseClicks
        {
            get => this._reverseClicks[Zalbevan7DeviceSettings.ScrollerControlId] < 0;
            set => this.SetReverseClicks(Zalbevan7DeviceSettings.ScrollerControlId, value);
        }

        public Boolean WheelReverseClicks
        {
            get => this._reverseClicks[Zalbevan7DeviceSettings.WheelControlId] < 0;
            set => this.SetReverseClicks(Zalbevan7DeviceSettings.WheelControlId, value);
        }

        public Int32 ScrollerClicksMultiplier
        {
            get => this._clicksMultiplier[Zalbevan7DeviceSettings.ScrollerControlId];
            set => this.SetClicksMultiplier(Zalbevan7DeviceSettings.ScrollerControlId, value);
        }

        public Int32 WheelClicksMultiplier
        {
            get => this._clicksMultiplier[Zalbevan7DeviceSettings.WheelControlId];
            set => this.SetClicksMultiplier(Zalbevan7DeviceSettings.WheelControlId, value);
        }

        #endregion

        #region Events

        public event EventHandler<Zalbevan7DeviceSettingChangedEventArgs> SettingChanged;

        #endregion

        public Zalbevan7DeviceSettings()
        {
            // Nine slots, matching the 0 to 8 range accepted by IsControlIdValid.
            this._reverseClicks = new Int32[9];
            this._clicksMultiplier = new Int32[9];

            this._displayBrightness = ZalbevanSettings.Instance.Get(Zalbevan7DeviceSettings.DisplayBrightnessSettingName, Zalbevan7DeviceSettings.DefaultDisplayBrightness, SettingsCategory.Device);
            this._scaleFactor = ZalbevanSettings.Instance.Get(Zalbevan7DeviceSettings.ScaleFactorSettingName, Zalbevan7DeviceSettings.DefaultScaleFactor, SettingsCategory.Device);

            for (Int32 controlId = 0; controlId < 9; controlId++)
            {
                // A stored true becomes -1 and a missing or false entry becomes +1.
                this._reverseClicks[controlId] = ZalbevanSettings.Instance.Get(this.GetReverseClicksSettingName(controlId), false, SettingsCategory.Device) ? -1 : +1;
                // Values read here are taken as stored, without the range check
                // SetClicksMultiplier applies.
                this._clicksMultiplier[controlId] = ZalbevanSettings.Instance.Get(this.GetClicksMultiplierSettingName(controlId), 0, SettingsCategory.Device);
            }
        }

        /// <summary>
        /// Each device type resets only its own settings: Zalbevan7 restores brightness,
        /// Zalbevan7Live restores reversal and multipliers for all nine controls. Returns false for
        /// any other type without changing anything.
        /// </summary>
        public Boolean Reset(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Zalbevan7:
                    SetDisplayBrightness(Zalbevan7DeviceSettings.DefaultDisplayBrightness);
                    break;

                case DeviceType.Zalbevan7Live:
                    for (Int32 controlId = 0; controlId < 9; controlId++)
                    {
                        // Neither per-control setter compares against the current value, so
                        // resetting a Live device always persists and raises 9 × 2 = 18
                        // SettingChanged events.
                        SetReverseClicks(controlId, false);
                        SetClicksMultiplier(controlId, Zalbevan7DeviceSettings.DefaultClicksMultiplier);
                    }
                    break;

                default:
                    Tracer.Warning($".SetDefault: Unknown device type ({deviceType})");
                    return false;
            }

            return true;
        }

        private void SetDisplayBrightness(Int32 displayBrightness)
        {
            // Only 1 to 100 is accepted; for example 0 or 101 is ignored with nothing stored and
            // no event.
            if (displayBrightness <= 0 || displayBrightness > 100)
            {
                return;
            }

            // An unchanged value is neither written nor announced.
            if (displayBrightness == this.DisplayBrightness)
            {
                return;
            }

            this._displayBrightness = displayBrightness;

            ZalbevanSettings.Instance.Set(Zalbevan7DeviceSettings.DisplayBrightnessSettingName, this._displayBrightness, SettingsCategory.Device);

            // Control id -1 marks a device-wide setting in the event.
            this.RaiseSettingChangedEvent(Zalbevan7DeviceSettingName.DisplayBrightness, -1, this._displayBrightness);
        }

        /// <summary>
        /// Any integer is accepted; only a value equal to the current one is skipped.
        /// </summary>
        private void SetScaleFactor(Int32 scaleFactor)
        {
            if (scaleFactor == this.ScaleFactor)
            {
                return;
            }

            this._scaleFactor = scaleFactor;

            ZalbevanSettings.Instance.Set(Zalbevan7DeviceSettings.ScaleFactorSettingName, this._scaleFactor, SettingsCategory.Device);

            this.RaiseSettingChangedEvent(Zalbevan7DeviceSettingName.ScaleFactor, -1, this._scaleFactor);
        }

        public Int32 GetReverseClicks(Int32 controlId)
        {
            if (this.IsControlIdValid(controlId))
            {
                // Returns the sign, -1 or +1, rather than a boolean.
                return this._reverseClicks[controlId];
            }

            // An out-of-range control id reads as not reversed.
            return +1;
        }

        private void SetReverseClicks(Int32 controlId, Boolean reverseClicks)
        {
            if (this.IsControlIdValid(controlId))
            {
                // The setting is written before the field changes, and the event reports the sign
                // rather than the boolean.
                ZalbevanSettings.Instance.Set(this.GetReverseClicksSettingName(controlId), reverseClicks, SettingsCategory.Device);
                this._reverseClicks[controlId] = reverseClicks ? -1 : +1;

                this.RaiseSettingChangedEvent(Zalbevan7DeviceSettingName.ReverseClicks, controlId, this._reverseClicks[controlId]);
            }
        }

        private String GetReverseClicksSettingName(Int32 controlId)
        {
            return $"ReverseClicks{controlId}";
        }

        public Int32 GetClicksMultiplier(Int32 controlId)
        {
            if (this.IsControlIdValid(controlId))
            {
                return this._clicksMultiplier[controlId];
            }

            // An out-of-range control id reads as the default multiplier 0.
            return 0;
        }

        private void SetClicksMultiplier(Int32 controlId, Int32 clicksMultiplier)
        {
            // For example 11 or -11, or control id 9, is ignored with nothing stored and no event.
            if (!this.IsControlIdValid(controlId) || clicksMultiplier < Zalbevan7DeviceSettings.MinClicksMultiplier || clicksMultiplier > Zalbevan7DeviceSettings.MaxClicksMultiplier)
            {
                return;
            }

            ZalbevanSettings.Instance.Set(this.GetClicksMultiplierSettingName(controlId), clicksMultiplier, SettingsCategory.Device);

            this._clicksMultiplier[controlId] = clicksMultiplier;

            this.RaiseSettingChangedEvent(Zalbevan7DeviceSettingName.ClickMultiplier, controlId, clicksMultiplier);
        }

        private String GetClicksMultiplierSettingName(Int32 controlId)
        {
            return $"ClicksMultiplier{controlId}";
        }

        private Boolean IsControlIdValid(Int32 controlId) => controlId >= 0 && controlId <= 8;

        private void RaiseSettingChangedEvent(Zalbevan7DeviceSettingName settingName, Int32 controlId, Int32 settingValue)
        {
            // Handlers run on the setter's thread before the setter returns.
            this.SettingChanged?.Invoke(this, new Zalbevan7DeviceSettingChangedEventArgs(settingName, controlId, settingValue));
        }
    }
}
