/*
 * Turns SVG bytes into a Skia picture with Svg.Skia, then either measures it or rasterises it into
 * a new bitmap. Both public methods go through Load, which yields null for unreadable data.
 * TryReadSize reports that as false and Render throws. Sizes come from the picture's cull
 * rectangle, the area its recorded drawing covers.
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    using SkiaSharp;

    using Svg.Skia;

    /// <summary>
    /// Reading and drawing of SVG images (Svg.Skia).
    /// </summary>
    internal static class SvgImaging
    {
        /// <summary>
        /// The cull rectangle is rounded up to whole pixels, so 23.2 by 10 gives 24 by 10. Both
        /// outputs stay 0 when the data cannot be read, and a side of 0 returns false.
        /// </summary>
        public static Boolean TryReadSize(Byte[] data, out Int32 width, out Int32 height)
        {
            width = 0;
            height = 0;
            using var picture = SvgImaging.Load(data);
            if (picture == null)
            {
                return false;
            }

            width = (Int32)Math.Ceiling(picture.CullRect.Width);
            height = (Int32)Math.Ceiling(picture.CullRect.Height);
            return width > 0 && height > 0;
        }

        /// <summary>
        /// Draws the SVG scaled to fit the size, centred. A valid colour paints every drawn pixel
        /// in that colour, keeping its coverage (icons are drawn in the foreground colour).
        /// </summary>
        public static SKBitmap Render(Byte[] data, Int32 width, Int32 height, BitmapColor color)
        {
            using var picture = SvgImaging.Load(data) ?? throw new InvalidOperationException("SVG data cannot be read");
            // The caller owns the returned bitmap. It is cleared to transparent, so the area left
            // around the fitted picture stays empty.
            var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);
            var bounds = picture.CullRect;
            if (bounds.Width > 0 && bounds.Height > 0)
            {
                // This fits the picture while keeping its aspect ratio. A 100 by 50 picture in 64
                // by 64 gets scale min(0.64, 1.28) = 0.64 and is drawn 64 by 32, centred at offset
                // (0, 16). The transforms act in reverse order: the cull corner moves to the
                // origin, then the picture is scaled, then centred.
                var scale = Math.Min(width / bounds.Width, height / bounds.Height);
                canvas.Translate((width - (bounds.Width * scale)) / 2, (height - (bounds.Height * scale)) / 2);
                canvas.Scale(scale);
                canvas.Translate(-bounds.Left, -bounds.Top);
            }

            if (color.IsValid())
            {
                using var paint = new SKPaint
                {
                    ColorFilter = SKColorFilter.CreateBlendMode(new SKColor(color.R, color.G, color.B, color.A), SKBlendMode.SrcIn),
                };
                canvas.DrawPicture(picture, paint);
            }
            else
            {
                canvas.DrawPicture(picture);
            }

            canvas.Flush();
            return bitmap;
        }

        private static SKPicture Load(Byte[] data)
        {
            try
            {
                using var stream = new MemoryStream(data, false);
                var svg = new SKSvg();
                return svg.Load(stream);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
