/*
 * Counts clicks on one control for telemetry. A new record starts at one click with the current
 * UTC time, and Clicks and Timestamp stay settable so the holder can update them. GetKey builds a
 * 64-bit lookup key from the same inputs the constructor takes. Because it relies on hashes,
 * distinct inputs can share a key.
 */
namespace EvteFen.Telemetry
{
    using System;

    public class ControlEventCounterInfo
    {
        public DeviceType DeviceType { get; }
        public Byte[] SerialNumber { get; }
        public Int32 ButtonId { get; }
        public Int32 PageIndex { get; }
        public ActionString ActionString { get; }
        public string ProfileName { get; }
        public string ApplicationName { get; }
        public Int32 Clicks { get; set; }
        public DateTime Timestamp { get; set; }
        public ScarifTelemetryEventId EventId { get; }

        public ControlEventCounterInfo(DeviceType deviceType, Byte[] serialNumber, Int32 buttonId, Int32 pageIndex, ActionString actionString, String applicationName, String profileDisplayName, ScarifTelemetryEventId eventId)
        {
            this.DeviceType = deviceType;
            this.SerialNumber = serialNumber;
            this.ButtonId = buttonId;
            this.PageIndex = pageIndex;
            this.ActionString = actionString;
            this.ApplicationName = applicationName;
            this.ProfileName = profileDisplayName;
            this.Clicks = 1;
            this.Timestamp = DateTime.UtcNow;
            this.EventId = eventId;
        }

        public static long GetKey(DeviceType deviceType, Byte[] serialNumber, Int32 buttonId, Int32 pageIndex, ActionString actionString, String applicationName, String profileDisplayName, ScarifTelemetryEventId eventId)
        {
            // Packs the low byte of the device type into bits 24 to 31 and the low byte of the
            // button id into bits 0 to 7; deviceType 3 with buttonId 0x105 gives 0x03000005.
            var deviceTypeAndControlHash = ((Int32)deviceType & 0xFF) << 24 | (buttonId & 0xFF);
            // Arrays do not override GetHashCode, so two arrays with the same serial bytes usually
            // hash differently; a null array throws here.
            var serialNumberHash = serialNumber.GetHashCode();
            var actionStringHash = actionString?.ToString().GetHashCode() ?? 0;
            var applicationHash = applicationName?.GetHashCode() ?? String.Empty.GetHashCode();
            var profileHash = profileDisplayName?.GetHashCode() ?? String.Empty.GetHashCode();
            var eventHash = eventId.GetHashCode();
            var pageHash = pageIndex.GetHashCode();

            // Only the low 8 bits of the serial hash are used before everything is XORed together.
            var deviceHash = ((serialNumberHash & 0xFF) ^ actionStringHash ^ applicationHash ^ profileHash ^ eventHash ^ pageHash);
            // The UInt32 cast keeps a negative hash from sign-extending over the high half; a hash
            // of -1 fills only the low 32 bits.
            return ((long)deviceTypeAndControlHash << 32) | (UInt32)deviceHash;
        }
    }
}
