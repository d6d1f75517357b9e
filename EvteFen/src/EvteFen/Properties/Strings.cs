/*
 * Defines fixed camel-case key strings as constants. Because they are const fields, each value is
 * copied into the code that uses it when that code is compiled, so changing a value only takes
 * effect once that code is rebuilt too.
 */
namespace EvteFen.Properties
{
    using System;

    /// <summary>
    /// Names of the request parameters and device settings that the configuration channel
    /// (zalbevanConfig) reads.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// Members appear in alphabetical order of their names, and each value is the exact key
        /// text.
        /// </summary>
        public const String AlwaysShowEncoderPage = "alwaysShowEncoderPage";

        public const String Args = "args";

        public const String BacklightLevel = "backlightLevel";

        public const String BluetoothEnabled = "bluetoothEnabled";

        public const String ComponentName = "componentName";

        public const String DisplayBrightness = "displayBrightness";

        public const String FlashDriveEnabled = "flashDriveEnabled";

        public const String Language = "language";

        public const String MidiEnabled = "midiEnabled";

        public const String PairingMode = "pairingMode";

        public const String PluginName = "pluginName";

        public const String Rating = "rating";

        /// <summary>
        /// The value ends in "Up" although the member name ends in "UP"; the value, not the name,
        /// is the key text.
        /// </summary>
        public const String ScrollerClicksCountUP = "scrollerClicksCountUp";

        public const String ScrollerClicksMultiplier = "scrollerClicksMultiplier";

        public const String Text = "text";

        public const String Type = "type";

        public const String Url = "url";

        public const String VibraWaveformIndex = "vibraWaveformIndex";

        public const String WheelClicksMultiplier = "wheelClicksMultiplier";

        public const String WheelReverseClicks = "wheelReverseClicks";
    }
}
