/*
 * Event data reporting whether follow-active-application mode is on or off for one device type.
 * Both values are fixed at construction and exposed read-only.
 */
namespace EvteFen
{
    using System;

    public class FollowActiveApplicationModeChangedEventArgs : EventArgs
    {
        private readonly DeviceType deviceType;
        private readonly Boolean followActiveApplication;

        public DeviceType DeviceType => this.deviceType;

        public Boolean FollowActiveApplication => this.followActiveApplication;

        public FollowActiveApplicationModeChangedEventArgs(DeviceType deviceType, Boolean followActiveApplication)
        {
            this.deviceType = deviceType;
            this.followActiveApplication = followActiveApplication;
        }
    }
}
