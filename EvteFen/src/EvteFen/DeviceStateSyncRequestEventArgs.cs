/*
 * Event data for a device state sync request: a request type string plus the device type and the
 * application, profile and mode names, all stored unchanged from the constructor and exposed
 * read-only.
 */
namespace EvteFen
{
    using System;

    public class DeviceStateSyncRequestEventArgs : EventArgs
    {
        private readonly String requestType;
        private readonly DeviceType deviceType;
        private readonly String applicationName;
        private readonly String profileName;
        private readonly String modeName;

        public String RequestType => this.requestType;

        public DeviceType DeviceType => this.deviceType;

        public String ApplicationName => this.applicationName;

        public String ProfileName => this.profileName;

        public String ModeName => this.modeName;

        /// <summary>
        /// Arguments are stored as given and none is checked, so a null name reaches handlers as
        /// null.
        /// </summary>
        public DeviceStateSyncRequestEventArgs(String requestType, DeviceType deviceType, String applicationName, String profileName, String modeName)
        {
            this.requestType = requestType;
            this.deviceType = deviceType;
            this.applicationName = applicationName;
            this.profileName = profileName;
            this.modeName = modeName;
        }
    }
}
