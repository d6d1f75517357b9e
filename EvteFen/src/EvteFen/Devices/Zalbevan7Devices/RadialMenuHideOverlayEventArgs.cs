namespace EvteFen.Devices.Zalbevan7Devices
{
    /// <summary>
    /// Class representing the <see cref="Zalbevan7Device.HideOverlayEvent" /> event subscribers arguments.
    /// </summary>
    public class RadialMenuHideOverlayEventArgs : RadialMenuEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RadialMenuHideOverlayEventArgs" /> class.
        /// </summary>
        public RadialMenuHideOverlayEventArgs() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="RadialMenuHideOverlayEventArgs" /> class.
        /// </summary>
        public RadialMenuHideOverlayEventArgs(string deviceId) : base(deviceId) { }
    }
}
