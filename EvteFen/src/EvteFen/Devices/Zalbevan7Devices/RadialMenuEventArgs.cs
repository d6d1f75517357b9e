namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;

    /// <summary>
    /// Base class providing the <see cref="Zalbevan7Device"/> event subscribers arguments.
    /// </summary>
    public abstract class RadialMenuEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the affected device id.
        /// </summary>
        /// <value>The affected device id.</value>
        public string DeviceId { get; set; }

        /// <summary>
        /// Initializes a new instance of the RadialMenuEventArgs class.
        /// </summary>
        public RadialMenuEventArgs()
        { }

        /// <summary>
        /// Initializes a new instance of the RadialMenuEventArgs class.
        /// </summary>
        /// <param name="deviceId">The affected device id.</param>
        public RadialMenuEventArgs(string deviceId)
        {
            // DeviceId is the only state held by the base class, and the parameterless constructor
            // leaves it null.
            DeviceId = deviceId;
        }
    }
}
