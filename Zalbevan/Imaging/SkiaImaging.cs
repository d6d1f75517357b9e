/*
 * Turns encoded bytes into SKBitmaps and back again for the imaging types. Decode and TryReadInfo
 * read the bytes, and Scale redraws a bitmap into a new one of the requested size. Encode hands
 * PNG and JPEG to Skia's encoder and hands the raw device formats to ToRaw. Bitmaps returned here
 * belong to the caller, who must dispose them. KnuthHash works on the encoded bytes alone.
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    using SkiaSharp;

    /// <summary>
    /// Decoding, scaling and encoding of pixels with SkiaSharp, shared by the imaging types.
    /// </summary>
    internal static class SkiaImaging
    {
        /// <summary>
        /// Passed to Skia as the JPEG encoder quality, on its 0 to 100 scale.
        /// </summary>
        public const Int32 JpegQuality = 85;

        public const Int32 HighQualityJpegQuality = 100;

        public static SKBitmap Decode(Byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                // Empty input never reaches Skia. Callers treat null as "cannot be decoded".
                return null;
            }

            return SKBitmap.Decode(data);
        }

        /// <summary>
        /// Reads the size; the frame count is that of an animation, 0 for a still image.
        /// </summary>
        public static Boolean TryReadInfo(Byte[] data, out Int32 width, out Int32 height, out Int32 frameCount)
        {
            width = 0;
            height = 0;
            frameCount = 0;
            if (data == null || data.Length == 0)
            {
                return false;
            }

            using var stream = new MemoryStream(data, false);
            using var codec = SKCodec.Create(stream);
            // SKCodec.Create gives null when it does not recognise the format.
            if (codec == null)
            {
                return false;
            }

            width = codec.Info.Width;
            height = codec.Info.Height;
            // A frame count of 0 or 1 is reported as 0, so only images with several frames count
            // as animated.
            frameCount = codec.FrameCount > 1 ? codec.FrameCount : 0;
            // A codec that opens but reports a zero size still counts as unreadable.
            return width > 0 && height > 0;
        }

        public static SKBitmap Scale(SKBitmap source, Int32 width, Int32 height)
        {
            // The result is always Bgra8888 premultiplied, whatever the source format.
            var target = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(target);
            canvas.Clear(SKColors.Transparent);
            using var image = SKImage.FromBitmap(source);
            // The source is stretched to fill the whole target, so the aspect ratio is not kept:
            // 100x50 drawn into 90x90 is squashed. Linear filtering with linear mipmaps smooths
            // the result when shrinking.
            canvas.DrawImage(image, new SKRect(0, 0, width, height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            canvas.Flush();
            return target;
        }

        public static Byte[] Encode(SKBitmap bitmap, BitmapImageFormat format)
        {
            switch (format)
            {
                case BitmapImageFormat.Png:
                    return SkiaImaging.EncodeFile(bitmap, SKEncodedImageFormat.Png, 100);
                case BitmapImageFormat.Jpeg:
                    return SkiaImaging.EncodeFile(bitmap, SKEncodedImageFormat.Jpeg, SkiaImaging.JpegQuality);
                case BitmapImageFormat.HighQualityJpeg:
                    return SkiaImaging.EncodeFile(bitmap, SKEncodedImageFormat.Jpeg, SkiaImaging.HighQualityJpegQuality);
                case BitmapImageFormat.Rgb565:
                    // All three raw formats go to ToRaw, which branches on the format itself.
                    return SkiaImaging.ToRaw(bitmap, format);
                case BitmapImageFormat.Bgr565:
                    return SkiaImaging.ToRaw(bitmap, format);
                case BitmapImageFormat.Dense:
                    return SkiaImaging.ToRaw(bitmap, format);
                default:
                    throw new ArgumentOutOfRangeException(nameof(format), format, "Unknown image format");
            }
        }

        private static Byte[] EncodeFile(SKBitmap bitmap, SKEncodedImageFormat format, Int32 quality)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(format, quality);
            return data.ToArray();
        }

        /// <summary>
        /// Writes the pixels row by row: 16-bit 5-6-5 values little-endian, or 3 bytes B, G, R.
        /// Transparent pixels are drawn over black.
        /// </summary>
        private static Byte[] ToRaw(SKBitmap bitmap, BitmapImageFormat format)
        {
            var width = bitmap.Width;
            var height = bitmap.Height;
            // Row-major with no padding, so a 90x90 Rgb565 image is 16200 bytes.
            var bytesPerPixel = format == BitmapImageFormat.Dense ? 3 : 2;
            var result = new Byte[width * height * bytesPerPixel];
            var index = 0;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // GetPixel gives unpremultiplied channels, and scaling them by alpha/255
                    // composites the pixel onto black. For example, red 200 at alpha 128 becomes
                    // 200*128/255 = 100.
                    var pixel = bitmap.GetPixel(x, y);
                    var red = pixel.Red * pixel.Alpha / 255;
                    var green = pixel.Green * pixel.Alpha / 255;
                    var blue = pixel.Blue * pixel.Alpha / 255;
                    if (format == BitmapImageFormat.Dense)
                    {
                        result[index++] = (Byte)blue;
                        result[index++] = (Byte)green;
                        result[index++] = (Byte)red;
                        continue;
                    }

                    // Bgr565 differs only in placing blue, not red, in the top five bits.
                    var high = format == BitmapImageFormat.Rgb565 ? red : blue;
                    var low = format == BitmapImageFormat.Rgb565 ? blue : red;
                    // For example, red 255, green 128, blue 0 gives (31<<11)|(32<<5)|0 = 0xFC00,
                    // which is written as 0x00 then 0xFC.
                    var value = (UInt16)(((high >> 3) << 11) | ((green >> 2) << 5) | (low >> 3));
                    result[index++] = (Byte)value;
                    result[index++] = (Byte)(value >> 8);
                }
            }

            return result;
        }

        public static UInt64 KnuthHash(Byte[] data)
        {
            // Starts from a fixed seed, then adds each byte and multiplies. The 64-bit arithmetic
            // wraps in the default unchecked context, and an empty array returns the seed.
            var hash = 3074457345618258791UL;
            foreach (var value in data)
            {
                hash += value;
                hash *= 3074457345618258799UL;
            }

            return hash;
        }
    }
}
