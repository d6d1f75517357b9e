/*
 * Holds the details of one telemetry event: device, action string, control id, page index,
 * application name, profile display name, event id and total click count.
 */
namespace EvteFen.Telemetry
{
    public class RegisterEventData
    {
        private readonly DeviceInfo _deviceInfo;

        private readonly ActionString _actionString;

        private readonly Int32 _controlId;

        private readonly Int32 _pageIndex;

        private readonly String _applicationName;

        private readonly String _profileDisplayName;

        private readonly ScarifTelemetryEventId _eventId;

        private readonly Int32 _totalClicks;

        /// <summary>
        /// Each property returns its matching field directly and none has a setter, so the values
        /// can only come from the constructor and never change afterwards.
        /// </summary>
        public DeviceInfo DeviceInfo => this._deviceInfo;

        public ActionString ActionString => this._actionString;

        public Int32 ControlId => this._controlId;

        public Int32 PageIndex => this._pageIndex;

        public String ApplicationName => this._applicationName;

        public String ProfileDisplayName => this._profileDisplayName;

        public ScarifTelemetryEventId EventId => this._eventId;

        public Int32 TotalClicks => this._totalClicks;

        public RegisterEventData(DeviceInfo deviceInfo,
                                 ActionString actionString,
                                 Int32        controlId,
                                 Int32        pageIndex,
                                 String       applicationName,
                                 String       profileDisplayName,
                                 ScarifTelemetryEventId eventId,
                                 Int32        totalClicks)
        {
            // Stores each argument exactly as given with no validation, so null references and any
            // integer values pass through unchanged.
            this._deviceInfo = deviceInfo;
            this._actionString = actionString;
            this._controlId = controlId;
            this._pageIndex = pageIndex;
            this._applicationName = applicationName;
            this._profileDisplayName = profileDisplayName;
            this._eventId = eventId;
            this._totalClicks = totalClicks;
        }
    }
}
