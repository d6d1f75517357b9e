/*
 * Holds rotation-speed settings for nine encoder controls and scales click counts by how fast a
 * control is being turned. The constructor first tries to load all nine entries from
 * 71Settings.json in the Zalbevan data directory. It then fills any missing entry with built-in
 * defaults and computes each entry's MidFactor. AdjustClicks keeps the last rotation time for each
 * control and picks a multiplier from the gap since that control's previous call.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;
using System.IO;
using Helpers = Zalbevan.Helpers;

public sealed class Zalbevan71DeviceSettings
{
    /// <summary>
    /// Speed curve for one control. Gaps below HighMultiplierThreshold ms use HighMultiplierValue,
    /// gaps above LowMultiplierThreshold ms use LowMultiplierValue, and gaps between the two are
    /// interpolated; control 0 defaults to a lower top value than the others.
    /// </summary>
    public class Zalbevan71DeviceRotationSettings
    {
        public float LowMultiplierValue { get; set; }
        public Int32 LowMultiplierThreshold { get; set; }
        public float HighMultiplierValue { get; set; }
        public Int32 HighMultiplierThreshold { get; set; }
        public float MidFactor { get; private set; }

        public Zalbevan71DeviceRotationSettings(Int32 controlId)
        {
            if (0 == controlId)
            {
                this.LowMultiplierValue = 0.09f;
                this.LowMultiplierThreshold = 241;
                this.HighMultiplierValue = 0.4f;
                this.HighMultiplierThreshold = 90;
            }
            else
            {
                this.LowMultiplierValue = 0.09f;
                this.LowMultiplierThreshold = 241;
                this.HighMultiplierValue = 0.7f;
                this.HighMultiplierThreshold = 90;
            }
        }

        /// <summary>
        /// Must run after any threshold or value changes. MidFactor is the slope between the two
        /// points, e.g. (0.4 - 0.09) / (241 - 90) ≈ 0.00205 per ms for control 0.
        /// </summary>
        public void Update()
        {
            this.MidFactor = (this.HighMultiplierValue - this.LowMultiplierValue) / (this.LowMultiplierThreshold - this.HighMultiplierThreshold);
        }
    }

    private const Int32 SPEED_MULTIPLIERS_SIZE = 2;

    public Zalbevan71DeviceRotationSettings[] RotationSettings { get; set; } = new Zalbevan71DeviceRotationSettings[9];

    private readonly String _settingsFilePath;
    private readonly Int64[] _lastEncoderRotationTime = new Int64[9];

    public Zalbevan71DeviceSettings()
    {
        this._settingsFilePath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "71Settings.json");
        this.UpdateSettingsFromFile();
        for (var i = 0; i < this.RotationSettings.Length; i++)
        {
            if (this.RotationSettings[i] == null)
            {
                this.RotationSettings[i] = new(i);
            }

            this.RotationSettings[i].Update();
        }
    }

    //This function can be used to amplify and/or
    //normalize the number of clicks the device returns.
    //E.g. based on the speed of the rotation amplify
    //the number of clicks.
    public double AdjustClicks(Int32 controlId, Double clicks)
    {
        if (controlId < 0 || controlId >= 9)
        {
            return clicks;
        }
        var now = Helpers.GetCurrentMilliseconds();
        // Every in-range call updates the stored time, so the gap is always measured from the
        // previous call for the same control.
        var elapsedMilliseconds = now - this._lastEncoderRotationTime[controlId];

        this._lastEncoderRotationTime[controlId] = now;

        var rotationSetting = this.RotationSettings[controlId];

        float multiplier;

        if (elapsedMilliseconds < rotationSetting.HighMultiplierThreshold)
        {
            multiplier = rotationSetting.HighMultiplierValue;
        }
        else if (elapsedMilliseconds <= rotationSetting.LowMultiplierThreshold)
        {
            // This is linear between the thresholds and reaches HighMultiplierValue at the high
            // threshold. For example, control 0 with a 165 ms gap gets 0.09 + 0.00205 × 76 ≈
            // 0.246.
            multiplier = (float)(rotationSetting.LowMultiplierValue + (rotationSetting.MidFactor * (rotationSetting.LowMultiplierThreshold - elapsedMilliseconds)));
        }
        else
        {
            multiplier = rotationSetting.LowMultiplierValue;
        }
        return clicks * multiplier;
    }

    private void UpdateSettingsFromFile()
    {
        if (!File.Exists(this._settingsFilePath))
        {
            return;
        }

        var encoderSpeedSettings = JsonHelpers.DeserializeAnyObjectFromFile<Zalbevan71DeviceRotationSettings[]>(this._settingsFilePath);
        // If the file is missing, cannot be read or holds an array of the wrong length, every
        // entry stays null and the constructor's defaults apply.
        if (encoderSpeedSettings == null || encoderSpeedSettings.Length != this.RotationSettings.Length)
        {
            Tracer.Error("Encoder Settings from the config file could not be deserialized");
            return;
        }

        for (var i = 0; i < this.RotationSettings.Length; i++)
        {
            this.RotationSettings[i] = encoderSpeedSettings[i];
            this.RotationSettings[i].Update();
        }

        Tracer.Error("Encoder Settings updated from file");
    }
}
