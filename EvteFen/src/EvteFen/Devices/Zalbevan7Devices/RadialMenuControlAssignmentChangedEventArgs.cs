namespace EvteFen.Devices.Zalbevan7Devices
{
    /// <summary>
    /// Class representing the <see cref="Zalbevan7Device.ControlAssignmentChangedEvent" /> event subscribers arguments.
    /// </summary>
    public class RadialMenuControlAssignmentChangedEventArgs : RadialMenuEventArgs
    {
        /// <summary>
        /// Gets or sets the <see cref="DeviceState72ControlAssignment"/> reflecting the incoming control assignment change message data.
        /// </summary>
        /// <value>The <see cref="DeviceState72ControlAssignment"/> reflecting the incoming control assignment change message data.</value>
        public DeviceState72ControlAssignment ControlAssignment { get; set; }
        /// <summary>
        /// Gets or sets the integer value ranging from 1 to 100 indicating the current icon scale factor.
        /// </summary>
        /// <value>The integer value ranging from 1 to 100 indicating the current icon scale factor.</value>
        public int ScaleFactor { get; set; }
        /// <summary>
        /// Initializes a new instance of the RadialMenuControlAssignmentChangedEventArgs class.
        /// </summary>
        public RadialMenuControlAssignmentChangedEventArgs()
        { }
        /// <summary>
        /// Initializes a new instance of the RadialMenuControlAssignmentChangedEventArgs class.
        /// </summary>
        /// <param name="deviceId">The affected device id.</param>
        /// <param name="controlAssignment">The <see cref="DeviceState72ControlAssignment"/> reflecting the incoming control assignment change message data.</param>
        /// <param name="scaleFactor">The integer value ranging from 1 to 100 indicating the current icon scale factor.</param>
        public RadialMenuControlAssignmentChangedEventArgs(string deviceId, DeviceState72ControlAssignment controlAssignment, int scaleFactor)
            : base(deviceId)
        {
            // The 1 to 100 range of the scale factor is not checked here, so values outside it
            // pass through unchanged.
            ControlAssignment = controlAssignment;
            ScaleFactor = scaleFactor;
        }
    }
}
