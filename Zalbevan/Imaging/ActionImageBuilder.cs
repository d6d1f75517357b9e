/*
 * Renders square action images for device controls. Every public builder except the empty one
 * hands a drawing callback to Build, which fills the background, sets aside a strip for the
 * adjustment value and a border margin, rotates the canvas and passes the callback the rectangle
 * that is left. Flags choose inverted colours, a transparent background, whether the value is
 * hidden, a compact font and whether raster images may grow. The Byte[] overloads encode a builder
 * in the given format and then dispose it, while the BitmapBuilder overloads leave disposal to the
 * caller.
 */
namespace Zalbevan
{
    using System;

    using SkiaSharp;

    /// <summary>
    /// Draws the images of actions for devices: an action's image or name on its background,
    /// with the adjustment's value below, a border when asked, turned with the device's display.
    /// </summary>
    public static class ActionImageBuilder
    {
        private const String UnknownText = "?";

        /// <summary>
        /// The foreground colour tints SVG images and colours the value text, and the background
        /// colour fills the canvas.
        /// </summary>
        public static BitmapBuilder GetBitmapImage(BitmapImage image, String actionName, String adjustmentValue, PluginImageSize imageSize, BitmapRotation rotation, BitmapColor foregroundColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags)
            => ActionImageBuilder.Build(imageSize, rotation, foregroundColor, backgroundColor, flags, adjustmentValue, (builder, area) => ActionImageBuilder.DrawImageInArea(builder, image, area, foregroundColor, flags));

        public static BitmapBuilder GetBitmapImage(BitmapImage image, String actionName, String adjustmentValue, PluginImageSize imageSize, BitmapRotation rotation, BitmapColor foregroundColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags, BitmapImageFormat format)
            => ActionImageBuilder.GetBitmapImage(image, actionName, adjustmentValue, imageSize, rotation, foregroundColor, backgroundColor, flags).WithImageFormat(format);

        /// <summary>
        /// With InvertColoring the text takes the background colour and the canvas is filled with
        /// textColor.
        /// </summary>
        public static BitmapBuilder GetTextImage(String text, String actionName, String adjustmentValue, PluginImageSize imageSize, BitmapRotation rotation, BitmapColor textColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags = ActionImageBuilderFlags.None)
            => ActionImageBuilder.Build(imageSize, rotation, textColor, backgroundColor, flags, adjustmentValue, (builder, area) =>
                builder.DrawText(text, area.Left, area.Top, area.Width, area.Height, ActionImageBuilder.Invert(flags) ? backgroundColor : textColor, ActionImageBuilder.GetFontSize(imageSize, flags)));

        public static BitmapBuilder GetTextImage(String text, String actionName, String adjustmentValue, PluginImageSize imageSize, BitmapRotation rotation, BitmapColor textColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags, BitmapImageFormat format)
            => ActionImageBuilder.GetTextImage(text, actionName, adjustmentValue, imageSize, rotation, textColor, backgroundColor, flags).WithImageFormat(format);

        /// <summary>
        /// An image from an image library file, drawn to fill the action image.
        /// </summary>
        public static BitmapBuilder GetLibraryImage(String imageFilePath, String adjustmentValue, String actionName, PluginImageSize imageSize, BitmapRotation rotation, ActionImageBuilderFlags flags)
        {
            // A null result from BitmapImage.FromFile becomes a FileNotFoundException that carries
            // the path. This overload takes adjustmentValue before actionName, unlike the others.
            var image = BitmapImage.FromFile(imageFilePath) ?? throw new System.IO.FileNotFoundException("Library image not found", imageFilePath);
            // BitmapColor.Invalid as the foreground makes Build draw any value text in white.
            return ActionImageBuilder.GetBitmapImage(image, actionName, adjustmentValue, imageSize, rotation, BitmapColor.Invalid, BitmapColor.Black, flags);
        }

        /// <summary>
        /// A black image (for controls without action).
        /// </summary>
        public static BitmapBuilder GetEmptyImage(PluginImageSize imageSize, Boolean rotated)
        {
            // The builder is sized from imageSize directly, not through Build.
            var builder = new BitmapBuilder(imageSize);
            builder.Clear(BitmapColor.Black);
            return builder;
        }

        public static Byte[] GetEmptyImage(PluginImageSize imageSize, Boolean rotated, BitmapImageFormat format)
        {
            // The builder is disposed once its bytes are encoded, so only the array leaves this
            // method.
            using var builder = ActionImageBuilder.GetEmptyImage(imageSize, rotated);
            return builder.ToArray(format);
        }

        /// <summary>
        /// The image of an action that cannot be found: a question mark, turned a quarter for
        /// displays mounted on their side, framed when asked.
        /// </summary>
        public static BitmapBuilder GetUnknownImage(PluginImageSize imageSize, Boolean rotated, Boolean withBorder)
            => ActionImageBuilder.GetTextImage(UnknownText, null, null, imageSize, rotated ? BitmapRotation.Rotation90 : BitmapRotation.None, BitmapColor.White, BitmapColor.Black, withBorder ? ActionImageBuilderFlags.UseBorders : ActionImageBuilderFlags.None);

        public static Byte[] GetUnknownImage(PluginImageSize imageSize, Boolean rotated, Boolean withBorder, BitmapImageFormat format)
        {
            using var builder = ActionImageBuilder.GetUnknownImage(imageSize, rotated, withBorder);
            return builder.ToArray(format);
        }

        /// <summary>
        /// The canvas is square with the image size's width on both sides. For example, size 90
        /// with a value and a border gives valueHeight 22 and margin max(2, 3) = 3, so the content
        /// area is (3,3)–(87,65) and the value strip starts at y 65.
        /// </summary>
        private static BitmapBuilder Build(PluginImageSize imageSize, BitmapRotation rotation, BitmapColor foregroundColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags, String adjustmentValue, Action<BitmapBuilder, SKRectI> drawContent)
        {
            var size = imageSize.GetWidth();
            var builder = new BitmapBuilder(size, size);
            var background = ActionImageBuilder.Invert(flags) ? foregroundColor : backgroundColor;
            // IgnoreBackgroundValue wins over any colour, and an invalid colour falls back to
            // black.
            builder.Clear((flags & ActionImageBuilderFlags.IgnoreBackgroundValue) != 0 ? BitmapColor.Transparent : (background.IsValid() ? background : BitmapColor.Black));

            var showValue = !String.IsNullOrEmpty(adjustmentValue) && (flags & ActionImageBuilderFlags.NoAdjustmentValue) == 0;
            var valueHeight = showValue ? size / 4 : 0;
            var margin = flags.HasBorder() ? Math.Max(2, size / 30) : 0;

            builder.Canvas.Save();
            if (!rotation.IsNone())
            {
                // The enum's numeric value is used as degrees, and the turn is about the centre so
                // the square stays in place.
                builder.Canvas.RotateDegrees((Int32)rotation, size / 2f, size / 2f);
            }

            drawContent(builder, new SKRectI(margin, margin, size - margin, size - margin - valueHeight));
            if (showValue)
            {
                var valueColor = ActionImageBuilder.Invert(flags) ? backgroundColor : (foregroundColor.IsValid() ? foregroundColor : BitmapColor.White);
                // The font is two thirds of the strip, never below 8: 22 * 2 / 3 = 14.
                builder.DrawText(adjustmentValue, margin, size - margin - valueHeight, size - (2 * margin), valueHeight, valueColor, Math.Max(8, valueHeight * 2 / 3));
            }

            if (margin > 0)
            {
                using var paint = new SKPaint { Color = SKColors.Gray, Style = SKPaintStyle.Stroke, StrokeWidth = margin, IsAntialias = true };
                // The stroke is centred margin/2 inside the edge, so a stroke of width margin
                // fills the outer band exactly: 1.5 + 87 + 1.5 covers 0–90.
                builder.Canvas.DrawRect(margin / 2f, margin / 2f, size - margin, size - margin, paint);
            }

            // Restore undoes the rotation, so anything drawn on the builder afterwards is not
            // turned.
            builder.Canvas.Restore();
            return builder;
        }

        /// <summary>
        /// Scales the image to fit the area, centred (an SVG is drawn in the foreground colour).
        /// </summary>
        private static void DrawImageInArea(BitmapBuilder builder, BitmapImage image, SKRectI area, BitmapColor foregroundColor, ActionImageBuilderFlags flags)
        {
            // An empty area, a missing image or one that fails verification leaves only the
            // background.
            if (image == null || !image.VerifyBitmapImage() || area.Width <= 0 || area.Height <= 0)
            {
                return;
            }

            // Max(1, …) keeps a zero-sized image from dividing by zero. For a 40×40 image in an
            // 84×62 area the fit is min(2.1, 1.55) = 1.55.
            var scale = Math.Min((Single)area.Width / Math.Max(1, image.Width), (Single)area.Height / Math.Max(1, image.Height));
            if ((flags & ActionImageBuilderFlags.AllowLargeImages) == 0 && !image.IsVectorImage)
            {
                // A small picture keeps its size; only larger ones are shrunk to fit.
                scale = Math.Min(scale, 1f);
            }

            // Rounding can reach zero for tiny scales, so each side is held to at least one pixel.
            var width = Math.Max(1, (Int32)Math.Round(image.Width * scale));
            var height = Math.Max(1, (Int32)Math.Round(image.Height * scale));
            using var pixels = image.IsVectorImage ? SvgImaging.Render(image.ToArray(), width, height, foregroundColor) : image.DecodePixels(width, height);
            // Integer halving centres the picture. A 40×40 image kept at scale 1 in the area above
            // lands at 3 + 22 = 25 across and 3 + 11 = 14 down.
            builder.Canvas.DrawBitmap(pixels, area.Left + ((area.Width - width) / 2), area.Top + ((area.Height - height) / 2));
        }

        private static Boolean Invert(ActionImageBuilderFlags flags) => (flags & ActionImageBuilderFlags.InvertColoring) != 0;

        /// <summary>
        /// The font is a fifth of the width, or a seventh with Compact, and never below 8: for
        /// width 90 that gives 18, or 12.
        /// </summary>
        private static Int32 GetFontSize(PluginImageSize imageSize, ActionImageBuilderFlags flags) => Math.Max(8, imageSize.GetWidth() / ((flags & ActionImageBuilderFlags.Compact) != 0 ? 7 : 5));
    }
}
