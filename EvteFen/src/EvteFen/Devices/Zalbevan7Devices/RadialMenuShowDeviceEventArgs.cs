namespace EvteFen.Devices.Zalbevan7Devices
{
    /// <summary>
    /// Class representing the <see cref="Zalbevan7Device.ShowDeviceEvent" /> event subscribers arguments.
    /// </summary>
    public class RadialMenuShowDeviceEventArgs : RadialMenuEventArgs
    {
        /// <summary>
        /// Gets or sets a Boolean value that determines whether the device is visible or not.
        /// true  - the device is visible.
        /// false - the device is not visible.
        /// </summary>
        /// <value>
        /// true - the device is visible.
        /// false - the device is not visible.
        /// </value>
         public bool Show { get; set; }

        /// <summary>
        /// Initializes a new instance of the RadialMenuShowDeviceEventArgs class.
        /// </summary>
        public RadialMenuShowDeviceEventArgs()
        { }

        /// <summary>
        /// Initializes a new instance of the RadialMenuShowDeviceEventArgs class.
        /// </summary>
        /// <param name="deviceId">The affected device id.</param>
        /// <param name="show">Whether the device is visible.</param>
        public RadialMenuShowDeviceEventArgs(string deviceId, bool show)
            : base(deviceId)
        {
            // Only the device id and this flag are carried. The parameterless constructor leaves
            // Show false and DeviceId null.
            this.Show = show;
        }
    }
}
