namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using SkiaSharp;

    /// <summary>
    /// An image held as its encoded bytes (PNG, JPEG, GIF ... or SVG). Width, height and frame
    /// count are read from the bytes; Resize and the conversions draw with SkiaSharp.
    /// </summary>
    public class BitmapImage : BitmapImageBase
    {
        private BitmapImageInfo _info;

        protected BitmapImage(Byte[] data)
            : base(data)
        {
            this.UpdateImageInfo();
        }

        public Int32 Width => this._info?.Width ?? 0;

        public Int32 Height => this._info?.Height ?? 0;

        /// <summary>
        /// The number of frames of an animated image; 0 for a still image.
        /// </summary>
        public Int32 FrameCount => this._info?.FrameCount ?? 0;

        public static BitmapImage FromArray(Byte[] data) => new BitmapImage(data ?? throw new ArgumentNullException(nameof(data)));

        /// <summary>
        /// Reads an image file; null when the path is empty, the file is missing or unreadable.
        /// </summary>
        public static BitmapImage FromFile(String filePath) => BitmapImage.TryCreateFromFile(filePath, out var image) ? image : null;

        /// <summary>
        /// Null for an empty string; throws for text that is not Base64.
        /// </summary>
        public static BitmapImage FromBase64String(String base64String) => String.IsNullOrEmpty(base64String) ? null : BitmapImage.FromArray(Convert.FromBase64String(base64String));

        public static Boolean TryCreateFromArray(Byte[] data, out BitmapImage image)
        {
            image = null;
            if (data == null || data.Length == 0)
            {
                return false;
            }

            var candidate = new BitmapImage(data);
            if (!candidate.VerifyBitmapImage())
            {
                return false;
            }

            image = candidate;
            return true;
        }

        public static Boolean TryCreateFromBase64String(String base64String, out BitmapImage image)
        {
            image = null;
            if (String.IsNullOrEmpty(base64String))
            {
                return false;
            }

            Byte[] data;
            try
            {
                data = Convert.FromBase64String(base64String);
            }
            catch (FormatException)
            {
                return false;
            }

            return BitmapImage.TryCreateFromArray(data, out image);
        }

        public static Boolean TryCreateFromFile(String filePath, out BitmapImage image)
        {
            image = null;
            if (String.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            try
            {
                return BitmapImage.TryCreateFromArray(File.ReadAllBytes(filePath), out image);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the bytes are a readable picture or an SVG document.
        /// </summary>
        public Boolean VerifyBitmapImage() => this._info != null;

        /// <summary>
        /// The size and frame count, or null when the bytes are not a readable image.
        /// </summary>
        public BitmapImageInfo GetImageInfo() => this._info;

        /// <summary>
        /// Reads width, height and frame count again from the bytes.
        /// </summary>
        public void UpdateImageInfo()
        {
            if (this.IsVectorImage)
            {
                this._info = SvgImaging.TryReadSize(this._data, out var svgWidth, out var svgHeight) ? new BitmapImageInfo(svgWidth, svgHeight, 0) : null;
            }
            else
            {
                this._info = SkiaImaging.TryReadInfo(this._data, out var width, out var height, out var frameCount) ? new BitmapImageInfo(width, height, frameCount) : null;
            }
        }

        public String ToBase64String() => Convert.ToBase64String(this._data);

        /// <summary>
        /// The first frame's pixels written in the given format.
        /// </summary>
        public Byte[] ToArray(BitmapImageFormat format)
        {
            using var bitmap = this.DecodePixels(this.Width, this.Height);
            return SkiaImaging.Encode(bitmap, format);
        }

        public void SaveToFile(String filePath) => File.WriteAllBytes(filePath, this._data);

        public UInt64 GetKnuthHash() => SkiaImaging.KnuthHash(this._data);

        /// <summary>
        /// Scales the image to the given size in place; the result is a PNG. An SVG is drawn at
        /// that size.
        /// </summary>
        public Boolean Resize(Int32 width, Int32 height)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), $"Invalid image size {width}x{height}");
            }

            using var bitmap = this.DecodePixels(width, height);
            this._data = SkiaImaging.Encode(bitmap, BitmapImageFormat.Png);
            this.UpdateImageInfo();
            return true;
        }

        public void Resize(PluginImageSize imageSize) => this.Resize(imageSize.GetWidth(), imageSize.GetWidth());

        /// <summary>
        /// Turns the image in place (clockwise, the result is a PNG); false when there is nothing
        /// to turn.
        /// </summary>
        public Boolean Rotate(BitmapRotation rotation)
        {
            if (rotation.IsNone() || !this.VerifyBitmapImage())
            {
                return false;
            }

            using var source = this.DecodePixels(this.Width, this.Height);
            var swap = rotation.SwapsSides();
            using var rotated = new SKBitmap(new SKImageInfo(swap ? source.Height : source.Width, swap ? source.Width : source.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(rotated))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.Translate(rotated.Width / 2f, rotated.Height / 2f);
                canvas.RotateDegrees((Int32)rotation);
                canvas.Translate(-source.Width / 2f, -source.Height / 2f);
                canvas.DrawBitmap(source, 0, 0);
            }

            this._data = SkiaImaging.Encode(rotated, BitmapImageFormat.Png);
            this.UpdateImageInfo();
            return true;
        }

        /// <summary>
        /// Draws an SVG image as pixels of the given size, in the given colour; an image that is
        /// not SVG is returned as it is.
        /// </summary>
        public BitmapImage VectorToBitmap(Int32 width, Int32 height, BitmapColor color)
        {
            if (!this.IsVectorImage)
            {
                return this;
            }

            using var bitmap = SvgImaging.Render(this._data, width, height, color);
            return BitmapImage.FromArray(SkiaImaging.Encode(bitmap, BitmapImageFormat.Png));
        }

        public BitmapImage VectorToBitmap(PluginImageSize imageSize, BitmapColor color) => this.VectorToBitmap(imageSize.GetWidth(), imageSize.GetWidth(), color);

        /// <summary>
        /// Every frame of the image scaled to the given size and written in the given format, with
        /// its duration (an image that does not animate gives one frame of duration 0).
        /// </summary>
        public BitmapImageFrame[] GetImageFrames(BitmapImageFormat format, Int32 width, Int32 height)
        {
            if (this.IsVectorImage)
            {
                using var rendered = SvgImaging.Render(this._data, width, height, BitmapColor.Invalid);
                return new[] { new BitmapImageFrame(0, 0, SkiaImaging.Encode(rendered, format)) };
            }

            using var stream = new MemoryStream(this._data, false);
            using var codec = SKCodec.Create(stream) ?? throw new InvalidOperationException("Image data cannot be decoded");
            var frameInfos = codec.FrameInfo;
            var frameCount = Math.Max(1, codec.FrameCount);
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            var frames = new List<BitmapImageFrame>(frameCount);
            using var canvasBitmap = new SKBitmap(info);
            for (var index = 0; index < frameCount; index++)
            {
                var requiredFrame = index < frameInfos.Length ? frameInfos[index].RequiredFrame : -1;
                if (requiredFrame < 0)
                {
                    canvasBitmap.Erase(SKColors.Transparent);
                }

                var options = new SKCodecOptions(index, requiredFrame);
                codec.GetPixels(info, canvasBitmap.GetPixels(), options);
                using var scaled = SkiaImaging.Scale(canvasBitmap, width, height);
                var duration = index < frameInfos.Length ? frameInfos[index].Duration : 0;
                frames.Add(new BitmapImageFrame(index, duration, SkiaImaging.Encode(scaled, format)));
            }

            return frames.ToArray();
        }

        internal SKBitmap DecodePixels(Int32 width, Int32 height)
        {
            if (this.IsVectorImage)
            {
                return SvgImaging.Render(this._data, width, height, BitmapColor.Invalid);
            }

            using var decoded = SkiaImaging.Decode(this._data) ?? throw new InvalidOperationException("Image data cannot be decoded");
            return SkiaImaging.Scale(decoded, width, height);
        }
    }
}
