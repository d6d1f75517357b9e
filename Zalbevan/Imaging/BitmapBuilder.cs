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

        public void Translate(Single x, Single y) => this._canvas.Translate(x, y);

        public void Scale(Single x, Single y) => this._canvas.Scale(x, y);

        /// <summary>
        /// Moves the origin to the centre of the image.
        /// </summary>
        public void TranslateToCenter() => this._canvas.Translate(this.Width / 2f, this.Height / 2f);

        public void ResetMatrix() => this._canvas.ResetMatrix();

        public BitmapImage ToImage() => BitmapImage.FromArray(this.ToArray());

        /// <summary>
        /// The image as PNG.
        /// </summary>
        public Byte[] ToArray() => this.ToArray(BitmapImageFormat.Png);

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

        internal static SKColor ToSkColor(BitmapColor color) => color.IsValid() ? new SKColor(color.R, color.G, color.B, color.A) : SKColors.Transparent;

        private static SKPaint CreateFillPaint(BitmapColor color) => new SKPaint { Color = BitmapBuilder.ToSkColor(color), IsAntialias = true, Style = SKPaintStyle.Fill };
    }
}
