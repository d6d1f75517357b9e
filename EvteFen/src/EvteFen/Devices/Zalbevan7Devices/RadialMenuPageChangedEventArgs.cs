namespace EvteFen.Devices.Zalbevan7Devices
{
    using System.Collections.Generic;

    /// <summary>
    /// Class representing the <see cref="Zalbevan7Device.PageChangedEvent" /> event subscribers arguments.
    /// </summary>
    public class RadialMenuPageChangedEventArgs : RadialMenuEventArgs
    {
        /// <summary>
        /// Gets or sets a list of an implementation dependent <see cref="DeviceState72ControlAssignment"/> objects.
        /// </summary>
        /// <value>The list of an implementation dependent <see cref="DeviceState72ControlAssignment"/> objects.</value>
        public List<DeviceState72ControlAssignment> ControlAssignments { get; set; }
        /// <summary>
        /// Gets or sets the integer value ranging from 1 to 100 indicating the current icon scale factor.
        /// </summary>
        /// <value>The integer value ranging from 1 to 100 indicating the current icon scale factor.</value>
        public int ScaleFactor { get; set; }

        /// <summary>
        /// Initializes a new instance of the RadialMenuPageChangedEventArgs class.
        /// </summary>
        public RadialMenuPageChangedEventArgs()
        { }

        /// <summary>
        /// Initializes a new instance of the RadialMenuPageChangedEventArgs class.
        /// </summary>
        /// <param name="deviceId">The affected device id.</param>
        /// <param name="controlAssignments">A list of implementation dependent control assignments.</param>
        /// <param name="scaleFactor">The integer value ranging from 1 to 100 indicating the current icon scale factor.</param>
        public RadialMenuPageChangedEventArgs(string deviceId, List<DeviceState72ControlAssignment> controlAssignments, int scaleFactor)
            : base(deviceId)
        {
            // The list is stored by reference, not copied, so later changes by the caller are
            // visible to subscribers.
            ControlAssignments = controlAssignments;
            ScaleFactor = scaleFactor;
        }
    }
}
