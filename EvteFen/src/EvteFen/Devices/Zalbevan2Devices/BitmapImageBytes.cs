namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    using SkiaSharp;

    /// <summary>
    /// The pixel formats a touch console's displays take: 16-bit 5-6-5 (little-endian) or 24-bit
    /// (B, G, R), row by row. The raw input form is 4 bytes a pixel, A, R, G, B.
    /// </summary>
    public static class BitmapImageBytes
    {
        public static Byte[] ConvertToRgb888(BitmapImage image) => image.ToArray(BitmapImageFormat.Dense);

        /// <summary>Both displays (the touch screen and the wheel's round one) take the same 5-6-5 order.</summary>
        public static Byte[] ConvertToRgb565(BitmapImage image, Boolean isWheel) => image.ToArray(BitmapImageFormat.Rgb565);

        public static Byte[] ConvertToRgb888(Byte[] argb, Int32 width, Int32 height)
        {
            var pixelCount = CheckSize(argb, width, height);
            var result = new Byte[pixelCount * 3];
            for (var i = 0; i < pixelCount; i++)
            {
                GetOpaque(argb, i, out var r, out var g, out var b);
                result[i * 3] = b;
                result[i * 3 + 1] = g;
                result[i * 3 + 2] = r;
            }

            return result;
        }

        public static Byte[] ConvertToRgb565(Byte[] argb, Int32 width, Int32 height, Boolean isWheel)
        {
            var pixelCount = CheckSize(argb, width, height);
            var result = new Byte[pixelCount * 2];
            for (var i = 0; i < pixelCount; i++)
            {
                GetOpaque(argb, i, out var r, out var g, out var b);
                var value = (UInt16)(((r >> 3) << 11) | ((g >> 2) << 5) | (b >> 3));
                result[i * 2] = (Byte)(value & 0xFF);
                result[i * 2 + 1] = (Byte)(value >> 8);
            }

            return result;
        }

        /// <summary>Decodes an encoded image (PNG, JPEG ...) to A, R, G, B bytes; null if it is no image.</summary>
        public static Byte[] GetArgbBytes(this Byte[] imageBytes)
        {
            if (imageBytes == null || imageBytes.Length == 0)
            {
                return null;
            }

            using var bitmap = SKBitmap.Decode(imageBytes);
            if (bitmap == null)
            {
                return null;
            }

            var result = new Byte[bitmap.Width * bitmap.Height * 4];
            var i = 0;
            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var color = bitmap.GetPixel(x, y);
                    result[i++] = color.Alpha;
                    result[i++] = color.Red;
                    result[i++] = color.Green;
                    result[i++] = color.Blue;
                }
            }

            return result;
        }

        private static Int32 CheckSize(Byte[] argb, Int32 width, Int32 height)
        {
            var pixelCount = width * height;
            if (argb == null || argb.Length < pixelCount * 4)
            {
                throw new ArgumentException($"{width}x{height} ARGB image expected", nameof(argb));
            }

            return pixelCount;
        }

        /// <summary>The pixel drawn over black, as the displays show transparency.</summary>
        private static void GetOpaque(Byte[] argb, Int32 pixel, out Byte r, out Byte g, out Byte b)
        {
            var alpha = argb[pixel * 4];
            r = (Byte)(argb[pixel * 4 + 1] * alpha / 255);
            g = (Byte)(argb[pixel * 4 + 2] * alpha / 255);
            b = (Byte)(argb[pixel * 4 + 3] * alpha / 255);
        }
    }
}
