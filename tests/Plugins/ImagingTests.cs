namespace Zalbevan.Tests.Plugins
{
    using System;
    using System.Text;

    using SkiaSharp;

    using Xunit;

    /// <summary>
    /// Action images are drawn and encoded for real: the pixels of what comes out are read back.
    /// </summary>
    public class ImagingTests
    {
        private static SKColor PixelOf(BitmapImage image, Int32 x, Int32 y)
        {
            using var bitmap = SKBitmap.Decode(image.ToArray());
            return bitmap.GetPixel(x, y);
        }

        [Fact]
        public void BuilderDrawsShapesAndImagesIntoAPng()
        {
            BitmapImage square;
            using (var small = new BitmapBuilder(10, 10))
            {
                small.Clear(new BitmapColor(0, 255, 0));
                square = small.ToImage();
            }

            using var builder = new BitmapBuilder(PluginImageSize.Width90);
            builder.Clear(BitmapColor.Black);
            builder.FillRectangle(0, 0, 30, 20, new BitmapColor(0xFFFF0000));
            builder.DrawImage(square, 60, 60);
            builder.TranslateToCenter();
            builder.FillCircle(0, 0, 5, BitmapColor.White);

            var image = builder.ToImage();

            Assert.Equal(90, image.Width);
            Assert.Equal(90, image.Height);
            Assert.Equal(0, image.FrameCount);
            Assert.Equal(new SKColor(255, 0, 0), PixelOf(image, 10, 10));
            Assert.Equal(new SKColor(0, 255, 0), PixelOf(image, 65, 65));
            Assert.Equal(SKColors.White, PixelOf(image, 45, 45));
            Assert.Equal(SKColors.Black, PixelOf(image, 45, 10));
        }

        [Fact]
        public void RawDeviceFormatsPackThePixels()
        {
            using var builder = new BitmapBuilder(2, 1);
            builder.FillRectangle(0, 0, 1, 1, new BitmapColor(255, 0, 0));
            builder.FillRectangle(1, 0, 1, 1, new BitmapColor(0, 0, 255));

            // Red is 0xF800 in RGB 5-6-5 (little-endian), blue 0x001F; BGR swaps them.
            Assert.Equal(new Byte[] { 0x00, 0xF8, 0x1F, 0x00 }, builder.ToArray(BitmapImageFormat.Rgb565));
            Assert.Equal(new Byte[] { 0x1F, 0x00, 0x00, 0xF8 }, builder.ToArray(BitmapImageFormat.Bgr565));
            Assert.Equal(new Byte[] { 0, 0, 255, 255, 0, 0 }, builder.ToArray(BitmapImageFormat.Dense));
            Assert.Equal(new Byte[] { 0x1F, 0x00 }, builder.ToArray(BitmapImageFormat.Bgr565, 0, 0, 1, 1));
        }

        [Fact]
        public void ImagesResizeAndSvgIsDrawnInTheGivenColour()
        {
            using var builder = new BitmapBuilder(40, 20);
            builder.Clear(new BitmapColor(0, 0, 255));
            var image = builder.ToImage();
            image.Resize(PluginImageSize.Width60);
            Assert.Equal(60, image.Width);
            Assert.Equal(new SKColor(0, 0, 255), PixelOf(image, 30, 30));

            var svg = BitmapImage.FromArray(Encoding.UTF8.GetBytes("<svg xmlns='http://www.w3.org/2000/svg' width='10' height='10'><rect width='10' height='5' fill='black'/></svg>"));
            Assert.True(svg.IsVectorImage);
            Assert.Equal(10, svg.Width);

            var drawn = svg.VectorToBitmap(PluginImageSize.Width50, BitmapColor.White);
            Assert.False(drawn.IsVectorImage);
            Assert.Equal(SKColors.White, PixelOf(drawn, 25, 10));
            Assert.Equal(0, PixelOf(drawn, 25, 40).Alpha);
        }

        [Fact]
        public void ActionImagesPutTheValueBelowAndFrameWhenAsked()
        {
            BitmapImage red;
            using (var small = new BitmapBuilder(20, 20))
            {
                small.Clear(new BitmapColor(255, 0, 0));
                red = small.ToImage();
            }

            // A small picture keeps its size, centred in the area above the value.
            var withValue = ActionImageBuilder.GetBitmapImage(red, "volume", "50 %", PluginImageSize.Width90, BitmapRotation.None, BitmapColor.White, BitmapColor.Black, ActionImageBuilderFlags.None).ToImage();
            Assert.Equal(new SKColor(255, 0, 0), PixelOf(withValue, 45, 34));
            var withoutValue = ActionImageBuilder.GetBitmapImage(red, "volume", "50 %", PluginImageSize.Width90, BitmapRotation.None, BitmapColor.White, BitmapColor.Black, ActionImageBuilderFlags.NoAdjustmentValue).ToImage();
            Assert.Equal(new SKColor(255, 0, 0), PixelOf(withoutValue, 45, 45));
            Assert.Equal(SKColors.Black, PixelOf(withoutValue, 45, 34 - 12));

            var framed = ActionImageBuilder.GetUnknownImage(PluginImageSize.Width60, false, true).ToImage();
            Assert.Equal(SKColors.Gray, PixelOf(framed, 0, 30));
            Assert.Equal(SKColors.Black, PixelOf(ActionImageBuilder.GetUnknownImage(PluginImageSize.Width60, false, false).ToImage(), 0, 30));
        }

        [Fact]
        public void RotationTurnsClockwise()
        {
            using var builder = new BitmapBuilder(2, 1);
            builder.FillRectangle(0, 0, 1, 1, new BitmapColor(255, 0, 0));
            builder.FillRectangle(1, 0, 1, 1, new BitmapColor(0, 0, 255));
            var image = builder.ToImage();

            Assert.False(image.Rotate(BitmapRotation.None));
            Assert.True(image.Rotate(BitmapRotation.Rotation90));
            Assert.Equal(1, image.Width);
            Assert.Equal(2, image.Height);
            Assert.Equal(new SKColor(255, 0, 0), PixelOf(image, 0, 0));
            Assert.Equal(new SKColor(0, 0, 255), PixelOf(image, 0, 1));
        }

        [Fact]
        public void UnreadableDataIsNoImage()
        {
            Assert.False(BitmapImage.TryCreateFromArray(new Byte[] { 1, 2, 3 }, out _));
            Assert.False(BitmapImage.TryCreateFromBase64String("not base64!", out _));
            Assert.Null(BitmapImage.FromFile("/nonexistent/image.png"));
            Assert.False(((BitmapImage)null).IsValid());
        }

        [Fact]
        public void PackedColoursWithoutAlphaAreOpaqueAndZeroIsNoColour()
        {
            var rgb = new BitmapColor(0x4E807A);
            Assert.Equal(0xFF4E807Au, rgb.ARGB);
            Assert.False(BitmapColor.IsValid(0));
            Assert.Equal(0xFFFFFFFFu, BitmapColor.GetValidColor(0, UInt32.MaxValue));
            Assert.Equal(0x80112233u, new BitmapColor(0x80112233).ARGB);
        }
    }
}
