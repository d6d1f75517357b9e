namespace EvteFen.Devices.Zalbevan7Devices
{
    /// <summary>
    /// Class representing the <see cref="Zalbevan7Device.MouseLeave" /> event subscribers arguments.
    /// </summary>
    public class RadialMenuMouseLeaveEventArgs : RadialMenuEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the RadialMenuMouseLeaveEventArgs class.
        /// </summary>
        /// <param name="deviceId">The affected device id.</param>
        public RadialMenuMouseLeaveEventArgs(string deviceId)
            : base(deviceId)
        { }
    }
}
