namespace EvteFen.Devices.Zalbevan7Devices
{
    /// <summary>
    /// Class representing the <see cref="Zalbevan7Device.MouseEnter" /> event subscribers arguments.
    /// </summary>
    public class RadialMenuMouseEnterEventArgs : RadialMenuEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the RadialMenuMouseEnterEventArgs class.
        /// </summary>
        /// <param name="deviceId">The affected device id.</param>
        public RadialMenuMouseEnterEventArgs(string deviceId)
            : base(deviceId)
        { }
    }
}
