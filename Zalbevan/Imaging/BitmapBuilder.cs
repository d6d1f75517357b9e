namespace Zalbevan
{
    using System;

    using SkiaSharp;

    /// <summary>
    /// Draws an image of a fixed size with SkiaSharp: clear, images, rectangles, circles, text,
    /// with a transform (translate, scale) that applies to what is drawn next.
    /// </summary>
    public class BitmapBuilder : IDisposable
    {
        private readonly SKBitmap _bitmap;

        private readonly SKCanvas _canvas;

        private BitmapImageFormat _imageFormat = BitmapImageFormat.Png;

        public BitmapBuilder(Int32 width, Int32 height)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), $"Invalid image size {width}x{height}");
            }

            this._bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            this._canvas = new SKCanvas(this._bitmap);
            this._canvas.Clear(SKColors.Transparent);
        }

        public BitmapBuilder(PluginImageSize imageSize)
            : this(imageSize.GetWidth(), imageSize.GetWidth())
        {
        }

        public Int32 Width => this._bitmap.Width;

        public Int32 Height => this._bitmap.Height;

        /// <summary>
        /// Fills the whole image with the colour, whatever the transform.
        /// </summary>
        public void Clear(BitmapColor color)
        {
            this._canvas.Save();
            this._canvas.ResetMatrix();
            this._canvas.Clear(BitmapBuilder.ToSkColor(color));
            this._canvas.Restore();
        }

        public void DrawImage(BitmapImage image, Int32 x, Int32 y)
        {
            if (image == null)
            {
                throw new ArgumentNullException(nameof(image));
            }

            using var bitmap = image.DecodePixels(image.Width, image.Height);
            this._canvas.DrawBitmap(bitmap, x, y);
        }

        /// <summary>
        /// Draws the image turned by the rotation, its top left corner at (x, y); at 90 and 270
        /// degrees it takes the area of its swapped sides.
        /// </summary>
        public void DrawImage(BitmapImage image, Int32 x, Int32 y, BitmapRotation rotation)
        {
            if (rotation.IsNone())
            {
                this.DrawImage(image, x, y);
                return;
            }

            if (image == null)
            {
                throw new ArgumentNullException(nameof(image));
            }

            using var bitmap = image.DecodePixels(image.Width, image.Height);
            var width = rotation.SwapSides(image.Height, image.Width);
            var height = rotation.SwapSides(image.Width, image.Height);
            this._canvas.Save();
            this._canvas.Translate(x + (width / 2f), y + (height / 2f));
            this._canvas.RotateDegrees((Int32)rotation);
            this._canvas.DrawBitmap(bitmap, -image.Width / 2f, -image.Height / 2f);
            this._canvas.Restore();
        }

        /// <summary>
        /// Draws an encoded image (PNG, JPEG ...) at its own size.
        /// </summary>
        public void DrawImage(Byte[] imageBytes, Int32 x, Int32 y) => this.DrawImage(BitmapImage.FromArray(imageBytes), x, y);

        public void FillRectangle(Int32 x, Int32 y, Int32 width, Int32 height, BitmapColor color)
        {
            using var paint = BitmapBuilder.CreateFillPaint(color);
            this._canvas.DrawRect(x, y, width, height, paint);
        }

        public void FillCircle(Int32 centerX, Int32 centerY, Int32 radius, BitmapColor color)
        {
            using var paint = BitmapBuilder.CreateFillPaint(color);
            this._canvas.DrawCircle(centerX, centerY, radius, paint);
        }

        /// <summary>
        /// Writes text centred in an area, on as many lines as it needs (words are not split);
        /// lines that do not fit are left out.
        /// </summary>
        public void DrawText(String text, Int32 x, Int32 y, Int32 width, Int32 height, BitmapColor color, Int32 fontSize)
        {
            if (String.IsNullOrEmpty(text) || width <= 0 || height <= 0 || fontSize <= 0)
            {
                return;
            }

            using var font = new SKFont(SKTypeface.Default, fontSize);
            using var paint = new SKPaint { Color = BitmapBuilder.ToSkColor(color), IsAntialias = true };
            var lines = BitmapBuilder.WrapText(text, font, width);
            var lineHeight = font.Spacing;
            var visibleLines = Math.Max(1, Math.Min(lines.Count, (Int32)(height / lineHeight)));
            var top = y + ((height - (visibleLines * lineHeight)) / 2) - font.Metrics.Ascent;
            for (var i = 0; i < visibleLines; i++)
            {
                this._canvas.DrawText(lines[i], x + (width / 2f), top + (i * lineHeight), SKTextAlign.Center, font, paint);
            }
        }

        /// <summary>
        /// Writes text centred in an area like DrawText above, with a line height (0 or less: the
        /// font's), at most a number of lines (0 or less: as many as fit) and a font family (null:
        /// the default font).
        /// </summary>
        public void DrawText(String text, Int32 x, Int32 y, Int32 width, Int32 height, BitmapColor color, Int32 fontSize, Int32 lineHeight, Int32 maxLines, String fontName)
        {
            if (String.IsNullOrEmpty(text) || width <= 0 || height <= 0 || fontSize <= 0)
            {
                return;
            }

            using var typeface = String.IsNullOrEmpty(fontName) ? null : SKTypeface.FromFamilyName(fontName);
            using var font = new SKFont(typeface ?? SKTypeface.Default, fontSize);
            using var paint = new SKPaint { Color = BitmapBuilder.ToSkColor(color), IsAntialias = true };
            var lines = BitmapBuilder.WrapText(text, font, width);
            var spacing = lineHeight > 0 ? lineHeight : font.Spacing;
            var visibleLines = Math.Max(1, Math.Min(lines.Count, (Int32)(height / spacing)));
            if (maxLines > 0)
            {
                visibleLines = Math.Min(visibleLines, maxLines);
            }

            var top = y + ((height - (visibleLines * spacing)) / 2) - font.Metrics.Ascent;
            for (var i = 0; i < visibleLines; i++)
            {
                this._canvas.DrawText(lines[i], x + (width / 2f), top + (i * spacing), SKTextAlign.Center, font, paint);
            }
        }

        public void Translate(Single x, Single y) => this._canvas.Translate(x, y);

        public void Scale(Single x, Single y) => this._canvas.Scale(x, y);

        /// <summary>
        /// Moves the origin to the centre of the image.
        /// </summary>
        public void TranslateToCenter() => this._canvas.Translate(this.Width / 2f, this.Height / 2f);

        public void ResetMatrix() => this._canvas.ResetMatrix();

        /// <summary>
        /// The image encoded as PNG, or as JPEG when the builder was made for JPEG.
        /// </summary>
        public BitmapImage ToImage() => BitmapImage.FromArray(this.ToArray());

        public Byte[] ToArray() => this.ToArray(this._imageFormat);

        /// <summary>
        /// Makes ToImage and ToArray encode in a file format (PNG or JPEG); device pixel formats
        /// are written with ToArray(format) only.
        /// </summary>
        internal BitmapBuilder WithImageFormat(BitmapImageFormat format)
        {
            if (format == BitmapImageFormat.Png || format == BitmapImageFormat.Jpeg || format == BitmapImageFormat.HighQualityJpeg)
            {
                this._imageFormat = format;
            }

            return this;
        }

        public Byte[] ToArray(BitmapImageFormat format)
        {
            this._canvas.Flush();
            return SkiaImaging.Encode(this._bitmap, format);
        }

        /// <summary>
        /// One area of the image written in the given format.
        /// </summary>
        public Byte[] ToArray(BitmapImageFormat format, Int32 x, Int32 y, Int32 width, Int32 height)
        {
            this._canvas.Flush();
            using var area = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            if (!this._bitmap.ExtractSubset(area, new SKRectI(x, y, x + width, y + height)))
            {
                throw new ArgumentOutOfRangeException(nameof(x), $"Area {x},{y} {width}x{height} is outside the image");
            }

            return SkiaImaging.Encode(area, format);
        }

        public void Dispose()
        {
            this._canvas.Dispose();
            this._bitmap.Dispose();
        }

        internal SKCanvas Canvas => this._canvas;

        private static System.Collections.Generic.List<String> WrapText(String text, SKFont font, Int32 width)
        {
            var lines = new System.Collections.Generic.List<String>();
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && font.MeasureText(candidate) > width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }

                lines.Add(line);
            }

            return lines;
        }

        internal static SKColor ToSkColor(BitmapColor color) => color.IsValid() ? new SKColor(color.R, color.G, color.B, color.A) : SKColors.Transparent;

        private static SKPaint CreateFillPaint(BitmapColor color) => new SKPaint { Color = BitmapBuilder.ToSkColor(color), IsAntialias = true, Style = SKPaintStyle.Fill };
    }
}
