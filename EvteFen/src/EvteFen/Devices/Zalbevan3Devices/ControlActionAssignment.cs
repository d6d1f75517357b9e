/*
 * Holds what a control shows for one action: a display name, a color, and two images kept as the
 * strings that ToBase64String returns.
 */
namespace EvteFen.Devices.Zalbevan3Devices
{
    public class ControlActionAssignment
    {
        private readonly string displayName;
        private readonly string image;
        private readonly string rawImage;
        private readonly uint color;

        public string DisplayName => this.displayName;
        public string Image => this.image;
        public string RawImage => this.rawImage;
        public uint Color => this.color;

        public ControlActionAssignment(string displayName, BitmapImage image, BitmapImage rawImage, uint color)
        {
            this.displayName = displayName;
            // The null-conditional call turns a null image into a null string instead of throwing;
            // the same holds for rawImage.
            this.image = image?.ToBase64String();
            this.rawImage = rawImage?.ToBase64String();
            this.color = color;
        }
    }
}
