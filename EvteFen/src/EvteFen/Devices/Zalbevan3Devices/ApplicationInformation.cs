/*
 * Read-only record of one application, filled by DeviceState30.GetApplicationList: its internal
 * name, the name shown to users and the display name of its default profile, all set once in the
 * constructor.
 */
using System;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public class ApplicationInformation
    {
        private readonly String applicationName;
        private readonly String applicationDisplayName;
        private readonly String defaultProfileDisplayName;

        public String ApplicationName => this.applicationName;

        public String ApplicationDisplayName => this.applicationDisplayName;

        public String DefaultProfileDisplayName => this.defaultProfileDisplayName;

        public ApplicationInformation(String applicationName, String applicationDisplayName, String defaultProfileDisplayName)
        {
            this.applicationName = applicationName;
            this.applicationDisplayName = applicationDisplayName;
            this.defaultProfileDisplayName = defaultProfileDisplayName;
        }
    }
}
