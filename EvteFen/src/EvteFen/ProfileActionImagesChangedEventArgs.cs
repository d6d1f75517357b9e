/*
 * Event data naming a profile whose action images changed. The device type, application name and
 * profile name are copied from an ApplicationProfileInfo at construction, and the list of affected
 * action names is stored alongside them.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    using global::Zalbevan;

    public class ProfileActionImagesChangedEventArgs : EventArgs
    {
        private readonly DeviceType deviceType;

        private readonly String applicationName;

        private readonly String profileName;

        private readonly List<String> actionNames;

        public DeviceType DeviceType
        {
            get
            {
                return this.deviceType;
            }
        }

        public String ApplicationName
        {
            get
            {
                return this.applicationName;
            }
        }

        public String ProfileName
        {
            get
            {
                return this.profileName;
            }
        }

        public List<String> ActionNames
        {
            get
            {
                return this.actionNames;
            }
        }

        public ProfileActionImagesChangedEventArgs(ApplicationProfileInfo applicationProfileInfo, List<String> actionNames)
        {
            // applicationProfileInfo must not be null; dereferencing it here would throw a
            // NullReferenceException.
            this.deviceType = applicationProfileInfo.DeviceType;
            this.applicationName = applicationProfileInfo.ApplicationName;
            this.profileName = applicationProfileInfo.Name;
            // The list reference is stored as given, not copied, so later changes made by the
            // caller are seen through ActionNames.
            this.actionNames = actionNames;
        }
    }
}
