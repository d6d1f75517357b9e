/*
 * Event data naming one device by id and the ControlAssignment for a single control on it, both
 * set at construction and read-only afterwards.
 */
using System;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public class ControlAssignmentChangedEventArgs : BaseDeviceEventArgs
    {
        private readonly ControlAssignment controlAssignment;

        public ControlAssignment ControlAssignment => this.controlAssignment;

        public ControlAssignmentChangedEventArgs(String deviceId, ControlAssignment controlAssignment)
            : base(deviceId)
        {
            this.controlAssignment = controlAssignment;
        }
    }
}
