/*
 * Immutable record of one control event for telemetry registration. It carries the device, action,
 * control and page, the application and profile display names, the event id and the total click
 * count, all set once in the constructor with no validation, so any of the names may be null.
 */
namespace EvteFen.Telemetry
{
    using System;

    public class RegisterEventData
    {
        public DeviceInfo DeviceInfo { get; }

        public ActionString ActionString { get; }

        public Int32 ControlId { get; }

        public Int32 PageIndex { get; }

        public string ApplicationName { get; }

        public string ProfileDisplayName { get; }

        public ScarifTelemetryEventId EventId { get; }

        public Int32 TotalClicks { get; }

        public RegisterEventData(DeviceInfo deviceInfo, ActionString actionString, Int32 controlId, Int32 pageIndex, String applicationName, String profileDisplayName, ScarifTelemetryEventId eventId, Int32 totalClicks)
        {
            this.DeviceInfo = deviceInfo;
            this.ActionString = actionString;
            this.ControlId = controlId;
            this.PageIndex = pageIndex;
            this.ApplicationName = applicationName;
            this.ProfileDisplayName = profileDisplayName;
            this.EventId = eventId;
            this.TotalClicks = totalClicks;
        }
    }
}
