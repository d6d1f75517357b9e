/*
 * Keeps a per-control telemetry click count and builds a 64-bit lookup key from the same fields. A
 * new record starts at one click, stamped with the current UTC time. Clicks and Timestamp stay
 * writable so the record can be updated later.
 */
namespace EvteFen.Telemetry
{
    using System;

    public class ControlEventCounterInfo
    {
        public DeviceType DeviceType { get; }

        public byte[] SerialNumber { get; }

        public int ButtonId { get; }

        public int PageIndex { get; }

        public ActionString ActionString { get; }

        public string ProfileName { get; }

        public string ApplicationName { get; }

        public int Clicks { get; set; }

        public DateTime Timestamp { get; set; }

        public ScarifTelemetryEventId EventId { get; }

        public ControlEventCounterInfo(DeviceType deviceType, byte[] serialNumber, int buttonId, int pageIndex, ActionString actionString, string applicationName, string profileDisplayName, ScarifTelemetryEventId eventId)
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

        public static long GetKey(DeviceType deviceType, byte[] serialNumber, int buttonId, int pageIndex, ActionString actionString, string applicationName, string profileDisplayName, ScarifTelemetryEventId eventId)
        {
            // The high half packs the masked device type, shifted up, with the masked button id,
            // so these fields stay positionally separate instead of hashed.
            var highPart = (((int)deviceType & EmbeddedData.GetIntValue(207)) << EmbeddedData.GetIntValue(153)) | (buttonId & EmbeddedData.GetIntValue(207));

            // serialNumber must be non-null; only its masked hash reaches the key.
            var serialHash = serialNumber.GetHashCode();
            // A null action adds 0 and null names hash as the empty string, so missing values
            // still give a key.
            var actionHash = actionString is null ? 0 : actionString.ToString().GetHashCode();
            var applicationHash = applicationName != null ? applicationName.GetHashCode() : String.Empty.GetHashCode();
            var profileHash = profileDisplayName != null ? profileDisplayName.GetHashCode() : String.Empty.GetHashCode();
            var eventHash = eventId.GetHashCode();
            var pageHash = pageIndex.GetHashCode();

            var lowPart = (serialHash & EmbeddedData.GetIntValue(207)) ^ actionHash ^ applicationHash ^ profileHash ^ eventHash ^ pageHash;

            // Casting lowPart to uint stops a negative XOR result from sign-extending over the
            // high bits when combined into the long.
            return ((long)highPart << EmbeddedData.GetIntValue(100)) | (uint)lowPart;
        }
    }
}
