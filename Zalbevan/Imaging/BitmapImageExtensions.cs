namespace Zalbevan
{
    using System;

    public static class BitmapImageExtensions
    {
        /// <summary>
        /// False for null and for bytes that are not a readable image.
        /// </summary>
        public static Boolean IsValid(this BitmapImage image) => image != null && image.VerifyBitmapImage();

        public static BitmapImage VectorToBitmap(this BitmapImageBase image, PluginImageSize imageSize, BitmapColor color)
            => image is BitmapImage bitmapImage ? bitmapImage.VectorToBitmap(imageSize, color) : throw new ArgumentException("Not a BitmapImage", nameof(image));

        /// <summary>
        /// The image as pixels of the given size (an SVG is drawn at that size), PNG in Base64.
        /// </summary>
        public static String ToBitmapBase64String(this BitmapImage image, PluginImageSize imageSize)
        {
            var width = imageSize.GetWidth();
            using var bitmap = image.DecodePixels(width, width);
            return Convert.ToBase64String(SkiaImaging.Encode(bitmap, BitmapImageFormat.Png));
        }
    }
}
