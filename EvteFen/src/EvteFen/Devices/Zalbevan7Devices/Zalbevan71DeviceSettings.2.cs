/*
 * Computes a time-based acceleration multiplier for each of nine rotary controls. Curves come from
 * a JSON file when it loads with exactly nine entries, otherwise from per-control defaults, and
 * every curve has Update called so its cached MidFactor matches its values. AdjustClicks compares
 * the time since the previous call for the same control against the curve's two thresholds.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.IO;

    /// <summary>
    /// Per-control acceleration curves, loaded from RotationSettings.json in the Zalbevan data
    /// directory when that file exists, otherwise built from defaults.
    /// </summary>
    public sealed class Zalbevan71DeviceSettings
    {
        // Properties
        public Zalbevan71DeviceRotationSettings[] RotationSettings { get; set; } = new Zalbevan71DeviceRotationSettings[9];

        // Values
        private const Int32 _rotationSettingAcceleration = 2;
        private readonly String _filename;
        /// <summary>
        /// Per-control time of the previous AdjustClicks call; it starts at 0, so the first call
        /// sees a huge gap and gets the low multiplier.
        /// </summary>
        private readonly Int64[] _lastRotationTimestamp = new Int64[9];

        // Constructors
        public Zalbevan71DeviceSettings()
        {
            this._filename = Path.Combine(Helpers.GetZalbevanDataDirectory(), "RotationSettings.json");

            // Runs first so file values win; slots still null afterwards, from a missing or
            // rejected file, get defaults in the loop below.
            this.UpdateSettingsFromFile();

            for (var i = 0; i < this.RotationSettings.Length; i++)
            {
                if (this.RotationSettings[i] == null)
                {
                    this.RotationSettings[i] = new Zalbevan71DeviceRotationSettings(i);
                }
                this.RotationSettings[i].Update();
            }
        }

        // Methods
        public Double AdjustClicks(Int32 controlId, Double clicks)
        {
            // Out-of-range ids pass the clicks through unchanged and record no timestamp.
            if ((controlId < 0) || (controlId >= 9))
            {
                return clicks;
            }

            var timestamp = Helpers.GetCurrentMilliseconds();

            var timeDifference = timestamp - this._lastRotationTimestamp[controlId];
            var rotationSetting = this.RotationSettings[controlId];

            Single multiplier;
            // With control 0 defaults (2.5 under 150 ms, 1.25 over 250 ms, MidFactor 0.0125), a
            // 200 ms gap gives 1.25 + 0.0125 × 50 = 1.875, and the line meets 2.5 at exactly 150
            // ms.
            if (timeDifference < rotationSetting.HighMultiplierThreshold)
            {
                multiplier = rotationSetting.HighMultiplierValue;
            }
            else if (timeDifference <= rotationSetting.LowMultiplierThreshold)
            {
                multiplier = rotationSetting.LowMultiplierValue;
                multiplier += rotationSetting.MidFactor * (rotationSetting.LowMultiplierThreshold - timeDifference);
            }
            else
            {
                multiplier = rotationSetting.LowMultiplierValue;
            }

            // Updated on every call, so the next gap is measured from this rotation whichever
            // branch was taken.
            this._lastRotationTimestamp[controlId] = timestamp;

            return clicks * multiplier;
        }

        // Methods
        private void UpdateSettingsFromFile()
        {
            if (File.Exists(this._filename) == false)
            {
                return;
            }

            var settings = JsonHelpers.DeserializeAnyObjectFromFile<Zalbevan71DeviceRotationSettings[]>(this._filename);
            // A file with the wrong entry count is rejected as a whole, leaving every slot null
            // for the constructor to fill with defaults.
            if ((settings == null) || (settings.Length != this.RotationSettings.Length))
            {
                Tracer.Error("Rotations settings configuration file exist but does not follow the required format.");
                return;
            }

            for (var i = 0; i < this.RotationSettings.Length; i++)
            {
                this.RotationSettings[i] = settings[i];
                this.RotationSettings[i].Update();
            }
            Tracer.Error("Rotations settings configuration file successfully loaded.");
        }

        public class Zalbevan71DeviceRotationSettings
        {
            // Properties
            public Single LowMultiplierValue { get; set; }
            public Int32 LowMultiplierThreshold { get; set; }
            public Single HighMultiplierValue { get; set; }
            public Int32 HighMultiplierThreshold { get; set; }
            public Single MidFactor { get; private set; }

            // Constructors
            public Zalbevan71DeviceRotationSettings(Int32 controlId)
            {
                switch (controlId)
                {
                    case 0:
                        this.LowMultiplierValue = 1.25F;
                        this.HighMultiplierThreshold = 150;
                        this.HighMultiplierValue = 2.5F;
                        this.LowMultiplierThreshold = 250;
                        break;
                    default:
                        this.LowMultiplierValue = 1.25F;
                        this.HighMultiplierThreshold = 150;
                        this.HighMultiplierValue = 1.75F;
                        this.LowMultiplierThreshold = 250;
                        break;
                }
            }

            // Methods
            public void Update()
            {
                // Slope of the straight line between the two thresholds; it is cached, so Update
                // must be called again after any property changes.
                this.MidFactor = (this.HighMultiplierValue - this.LowMultiplierValue) / (this.LowMultiplierThreshold - this.HighMultiplierThreshold);
            }
        }
    }
}
