/*
 * Converts text to DeviceMode values with a fallback default, and tests a mode against Normal,
 * Wizard or Sync.
 */
namespace EvteFen
{
    using System;

    public static class DeviceModeExtensions
    {
        public static DeviceMode ParseDeviceMode(this String text, DeviceMode defaultValue = DeviceMode.None)
        {
            return text.TryParseDeviceMode(out var deviceMode) ? deviceMode : defaultValue;
        }

        public static Boolean TryParseDeviceMode(this String text, out DeviceMode deviceMode)
        {
            // Case is ignored, so "wizard" parses as Wizard. On failure, Enum.TryParse leaves
            // deviceMode at its default value, which the caller sees alongside false.
            if (Enum.TryParse(text, true, out deviceMode))
            {
                return true;
            }

            Tracer.Warning($"Enum cannot be parsed: DeviceMode.{text}");
            return false;
        }

        public static Boolean IsNormalMode(this DeviceMode deviceMode)
            => deviceMode == DeviceMode.Normal;

        public static Boolean IsWizardMode(this DeviceMode deviceMode)
            => deviceMode == DeviceMode.Wizard;

        public static Boolean IsSyncMode(this DeviceMode deviceMode)
            => deviceMode == DeviceMode.Sync;
    }
}
