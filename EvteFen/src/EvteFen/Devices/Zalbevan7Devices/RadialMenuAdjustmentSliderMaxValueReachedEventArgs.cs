namespace EvteFen.Devices.Zalbevan7Devices
{
    /// <summary>
    /// Class representing the <see cref="Zalbevan7Device.AdjustmentSliderMaxValueReached" /> event subscribers arguments.
    /// </summary>
    public class RadialMenuAdjustmentSliderMaxValueReachedEventArgs : RadialMenuEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the RadialMenuAdjustmentSliderMaxValueReachedEventArgs class.
        /// </summary>
        /// <param name="deviceId">The affected device id.</param>
        public RadialMenuAdjustmentSliderMaxValueReachedEventArgs(string deviceId)
            : base(deviceId)
        { }
    }
}
