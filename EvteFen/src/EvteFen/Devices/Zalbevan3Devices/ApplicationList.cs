/*
 * Pairs the follow-active-application setting, read from the state manager, with the applications
 * DeviceState30.GetApplicationList collects; both values are set once in the constructor.
 */
using System;
using System.Collections.Generic;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public class ApplicationList
    {
        private readonly Boolean dynamicModeEnabled;
        private readonly List<ApplicationInformation> applications;

        public Boolean DynamicModeEnabled => this.dynamicModeEnabled;

        public List<ApplicationInformation> Applications => this.applications;

        public ApplicationList(Boolean dynamicModeEnabled, List<ApplicationInformation> applications)
        {
            this.dynamicModeEnabled = dynamicModeEnabled;
            // The caller's list is kept by reference, so later changes to it show through
            // Applications.
            this.applications = applications;
        }
    }
}
