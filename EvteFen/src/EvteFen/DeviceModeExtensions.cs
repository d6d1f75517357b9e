/*
 * Turns text into a DeviceMode, ignoring case, and returns a caller-chosen default for text that
 * fails to parse. The three one-line tests compare against a single mode each.
 */
namespace EvteFen
{
    using System;

    public static class DeviceModeExtensions
    {
        public static DeviceMode ParseDeviceMode(this String text, DeviceMode defaultValue = DeviceMode.None)
        {
            if (!text.TryParseDeviceMode(out DeviceMode deviceMode))
            {
                return defaultValue;
            }

            return deviceMode;
        }

        public static Boolean TryParseDeviceMode(this String text, out DeviceMode deviceMode)
        {
            // Enum.TryParse also accepts numeric text, so a digit string parses without matching a
            // named mode. Only a failed parse reaches the trace warning.
            if (Enum.TryParse(text, ignoreCase: true, out deviceMode))
            {
                return true;
            }

            Tracer.Warning($"Unknown device mode '{text}'");
            return false;
        }

        public static Boolean IsNormalMode(this DeviceMode deviceMode) => deviceMode == DeviceMode.Normal;
        public static Boolean IsWizardMode(this DeviceMode deviceMode) => deviceMode == DeviceMode.Wizard;
        public static Boolean IsSyncMode(this DeviceMode deviceMode) => deviceMode == DeviceMode.Sync;
    }
}
