namespace EvteFen.Devices.Zalbevan7Devices
{
    /// <summary>
    /// Class representing the <see cref="Zalbevan7Device.ShowOverlayEvent" /> event subscribers arguments.
    /// </summary>
    public class RadialMenuShowOverlayEventArgs : RadialMenuEventArgs
    {
        /// <summary>
        /// Gets or sets the primary overlay text.
        /// </summary>
        /// <value>The primary overlay text.</value>
        public string PrimaryText { get; set; }
        /// <summary>
        /// Gets or sets the Base64 encoded primary icon image.
        /// </summary>
        /// <value>The Base64 encoded primary icon image or null if not set.</value>
        public string PrimaryIcon { get; set; }
        /// <summary>
        /// Gets or sets the secondary overlay text.
        /// </summary>
        /// <value>The secondary overlay text.</value>
        public string SecondaryText { get; set; }
        /// <summary>
        /// Gets or sets the <see cref="ZalbevanOverlaySecondaryIcon"/> enumeration value indicating the built-in secondary icon.
        /// </summary>
        /// <value>The <see cref="ZalbevanOverlaySecondaryIcon"/> enumeration value indicating the built-in secondary icon.</value>
        public string SecondaryIcon { get; set; }
        /// <summary>
        /// Gets or sets the uint color value indicating the background color of the radial menu overlay (ARGB layout).
        /// </summary>
        /// <value>The uint color value indicating the background color of the radial menu overlay (ARGB layout).</value>
        public uint BackgroundColor { get; set; }
        /// <summary>
        /// Gets or sets the uint color value indicating the foreground color of the radial menu overlay (ARGB layout).
        /// </summary>
        /// <value>The uint color value indicating the foreground color of the radial menu overlay (ARGB layout).</value>
        public uint ForegroundColor { get; set; }
        /// <summary>
        /// Initializes a new instance of the RadialMenuShowOverlayEventArgs class.
        /// </summary>
        public RadialMenuShowOverlayEventArgs()
        { }
        /// <summary>
        /// Initializes a new instance of the RadialMenuShowOverlayEventArgs class.
        /// </summary>
        /// <param name="deviceId">The affected device id.</param>
        /// <param name="primaryText">The primary overlay text.</param>
        /// <param name="primaryIcon">The primary icon image.</param>
        /// <param name="secondaryText">The secondary overlay text.</param>
        /// <param name="secondaryIcon">The <see cref="ZalbevanOverlaySecondaryIcon"/> enumeration value indicating the built-in secondary icon.</param>
        /// <param name="backgroundColor">The uint color value indicating the background color of the radial menu overlay (ARGB layout).</param>
        /// <param name="foregroundColor">The uint color value indicating the foreground color of the radial menu overlay (ARGB layout).</param>
        public RadialMenuShowOverlayEventArgs(string deviceId, string primaryText, BitmapImage primaryIcon, string secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, uint backgroundColor, uint foregroundColor)
            : base(deviceId)
        {
            PrimaryText = primaryText;
            // The icon is converted to Base64 once, at construction, and a null icon leaves
            // PrimaryIcon null. The secondary icon is stored as its enum name string.
            PrimaryIcon = primaryIcon?.ToBase64String();
            SecondaryText = secondaryText;
            SecondaryIcon = secondaryIcon.ToString();
            // The colors are stored as given, so the caller must pack them in ARGB order.
            BackgroundColor = backgroundColor;
            ForegroundColor = foregroundColor;
        }
    }
}
