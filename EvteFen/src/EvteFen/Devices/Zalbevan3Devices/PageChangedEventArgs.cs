/*
 * Event data for a page shown on a device: its index and the page count, the ControlAssignment of
 * each control, the profile details and the application list, all stored at construction and
 * exposed read-only.
 */
using System;
using System.Collections.Generic;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public class PageChangedEventArgs : BaseDeviceEventArgs
    {
        private readonly Int32 pageIndex;
        private readonly Int32 pageCount;
        private readonly List<ControlAssignment> controlAssignments;
        private readonly ProfileInformation profileInformation;
        private readonly ApplicationList applicationList;

        public Int32 PageIndex => this.pageIndex;

        public Int32 PageCount => this.pageCount;

        public List<ControlAssignment> ControlAssignments => this.controlAssignments;

        public ProfileInformation ProfileInformation => this.profileInformation;

        public ApplicationList ApplicationList => this.applicationList;

        public PageChangedEventArgs(String deviceId, Int32 pageIndex, Int32 pageCount, List<ControlAssignment> controlAssignments, ProfileInformation profileInformation, ApplicationList applicationList)
            : base(deviceId)
        {
            this.pageIndex = pageIndex;
            this.pageCount = pageCount;
            // The list is not copied, so changes the caller makes later are visible to handlers.
            this.controlAssignments = controlAssignments;
            this.profileInformation = profileInformation;
            this.applicationList = applicationList;
        }
    }
}
