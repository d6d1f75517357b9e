namespace EvteFen.Devices.Zalbevan7Devices
{
    /// <summary>
    /// Class representing the <see cref="Zalbevan7Device.AdjustmentSliderMinValueReached" /> event subscribers arguments.
    /// </summary>
    public class RadialMenuAdjustmentSliderMinValueReachedEventArgs : RadialMenuEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the RadialMenuAdjustmentSliderMinValueReachedEventArgs class.
        /// </summary>
        /// <param name="deviceId">The affected device id.</param>
        public RadialMenuAdjustmentSliderMinValueReachedEventArgs(string deviceId)
            : base(deviceId)
        { }
    }
}
