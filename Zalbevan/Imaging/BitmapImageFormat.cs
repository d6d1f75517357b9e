namespace Zalbevan
{
    /// <summary>
    /// How image bytes are written: encoded files (PNG, JPEG) or raw pixels for device displays.
    /// </summary>
    public enum BitmapImageFormat
    {
        Png = 0,
        Jpeg = 1,
        HighQualityJpeg = 2,

        /// <summary>Raw 16-bit pixels, 5-6-5 bits of red, green and blue, little-endian.</summary>
        Rgb565 = 3,

        /// <summary>Raw 16-bit pixels, 5-6-5 bits of blue, green and red, little-endian.</summary>
        Bgr565 = 4,

        /// <summary>Raw 24-bit pixels, one byte each of blue, green and red.</summary>
        Dense = 5,
    }
}
