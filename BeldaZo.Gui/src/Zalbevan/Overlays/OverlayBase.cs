/*
 * Draws a notification panel into a Skia surface, with layout sizes kept in points and multiplied
 * by ScaleFactor to get pixels. A platform subclass builds the object, calls Show to store text
 * and icons and then causes a repaint. Before calling OnPaint it sets Surface, and OnPaint reads
 * the stored state. ScaleFactor must be set before UpdateContainerDimensions, because Size is
 * derived from it and OnPaint lays everything out against Size.
 */
namespace Zalbevan.Overlays
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using SkiaSharp;

    /// <summary>
    /// The notification overlay's content, whatever shows it: a rounded dark panel with the primary
    /// icon and text, and below them the secondary icon (one of those given at creation) and text.
    /// Sizes are in pixels: points times the screen's scale factor.
    /// </summary>
    public abstract class OverlayBase : IDisposable
    {
        private const Single WidthInPoints = 320;
        private const Single HeightInPoints = 72;
        private const Single PaddingInPoints = 12;
        private const Single PrimaryIconInPoints = 40;
        private const Single SecondaryIconInPoints = 16;
        private const Single PrimaryFontInPoints = 17;
        private const Single SecondaryFontInPoints = 13;
        private const Single CornerRadiusInPoints = 12;

        /// <summary>
        /// Decoded once and kept in the order given; null entries stay in the list so that later
        /// icons keep their indices for secondaryIconIndex.
        /// </summary>
        private readonly List<SKBitmap> _secondaryIcons = new List<SKBitmap>();

        private readonly SKTypeface _typeface;

        private String _primaryText = "";

        private SKBitmap _primaryIcon;

        private String _secondaryText;

        /// <summary>
        /// A value of -1, or any index outside the list, means no secondary icon.
        /// </summary>
        private Int32 _secondaryIconIndex = -1;

        protected OverlayBase(List<Byte[]> secondaryIcons, Stream fontStream, Single scaleFactor)
        {
            foreach (var icon in secondaryIcons ?? new List<Byte[]>())
            {
                this._secondaryIcons.Add(icon == null ? null : SKBitmap.Decode(icon));
            }

            // Falls back to the default typeface when no stream is given or when FromStream yields
            // null.
            this._typeface = (fontStream == null ? null : SKTypeface.FromStream(fontStream)) ?? SKTypeface.Default;
            this.ScaleFactor = scaleFactor;
            // Needs ScaleFactor to be assigned first, or Size would be computed from 0.
            this.UpdateContainerDimensions();
        }

        /// <summary>The panel's size in pixels.</summary>
        public SKSizeI Size { get; private set; }

        public Single Opacity { get; protected set; } = 0.9f;

        public Single ScaleFactor { get; set; }

        /// <summary>Where OnPaint draws: set by the view before each painting.</summary>
        public SKSurface Surface { get; set; }

        public String PrimaryText => this._primaryText;

        public String SecondaryText => this._secondaryText;

        /// <summary>
        /// Rounds each side up to whole pixels. For example, scale 1.3 gives 416 x 93.6, so Size is
        /// 416 x 94.
        /// </summary>
        public void UpdateContainerDimensions()
            => this.Size = new SKSizeI((Int32)Math.Ceiling(WidthInPoints * this.ScaleFactor), (Int32)Math.Ceiling(HeightInPoints * this.ScaleFactor));

        /// <summary>
        /// Show stores content only and does not paint. The previous primary bitmap is disposed
        /// before it is replaced, and the index is not checked here.
        /// </summary>
        public virtual void Show(String primaryText, Byte[] primaryIcon = null, String secondaryText = null, Int32 secondaryIconIndex = -1)
        {
            this._primaryText = primaryText ?? "";
            this._primaryIcon?.Dispose();
            this._primaryIcon = primaryIcon == null ? null : SKBitmap.Decode(primaryIcon);
            this._secondaryText = secondaryText;
            this._secondaryIconIndex = secondaryIconIndex;
        }

        public abstract void Hide();

        /// <summary>Draws the content on the surface.</summary>
        protected void OnPaint()
        {
            var canvas = this.Surface?.Canvas;
            if (canvas == null)
            {
                return;
            }

            var scale = this.ScaleFactor;
            // Clearing to transparent lets the area outside the rounded corners show through.
            canvas.Clear(SKColors.Transparent);

            using (var background = new SKPaint { Color = new SKColor(0x20, 0x20, 0x20, 0xF0), IsAntialias = true })
            {
                canvas.DrawRoundRect(new SKRect(0, 0, this.Size.Width, this.Size.Height), CornerRadiusInPoints * scale, CornerRadiusInPoints * scale, background);
            }

            var left = PaddingInPoints * scale;
            if (this._primaryIcon != null)
            {
                // Centres the icon vertically. At scale 2, the height is 144 and the icon is 80,
                // so top is 32. After the icon, left moves from 24 to 128.
                var top = (this.Size.Height - PrimaryIconInPoints * scale) / 2;
                canvas.DrawBitmap(this._primaryIcon, new SKRect(left, top, left + PrimaryIconInPoints * scale, top + PrimaryIconInPoints * scale));
                left += (PrimaryIconInPoints + PaddingInPoints) * scale;
            }

            // At scale 2 with a primary icon, this is 640 - 128 - 24 = 488 pixels.
            var maxWidth = this.Size.Width - left - PaddingInPoints * scale;
            // A second line is drawn when there is secondary text or a valid secondary icon.
            var hasSecondLine = !String.IsNullOrEmpty(this._secondaryText) || this.GetSecondaryIcon() != null;

            using (var primaryFont = new SKFont(this._typeface, PrimaryFontInPoints * scale))
            using (var secondaryFont = new SKFont(this._typeface, SecondaryFontInPoints * scale))
            using (var textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true })
            {
                // With two lines, the baseline sits at 45% of the height. Otherwise it centres 0.7
                // of the font size. At scale 2 that is (144 + 23.8) / 2 = 83.9.
                var primaryBaseline = hasSecondLine ? this.Size.Height * 0.45f : (this.Size.Height + PrimaryFontInPoints * scale * 0.7f) / 2;
                canvas.DrawText(Fit(this._primaryText, primaryFont, maxWidth), left, primaryBaseline, primaryFont, textPaint);

                if (hasSecondLine)
                {
                    var secondLeft = left;
                    // Secondary text and icon are drawn at 78% of the height.
                    var secondaryBaseline = this.Size.Height * 0.78f;
                    var icon = this.GetSecondaryIcon();
                    if (icon != null)
                    {
                        // Puts 85% of the icon above the baseline, so it lines up with the smaller
                        // text.
                        var top = secondaryBaseline - SecondaryIconInPoints * scale * 0.85f;
                        canvas.DrawBitmap(icon, new SKRect(secondLeft, top, secondLeft + SecondaryIconInPoints * scale, top + SecondaryIconInPoints * scale));
                        secondLeft += (SecondaryIconInPoints + PaddingInPoints / 2) * scale;
                    }

                    // The colour changes only after the primary line has been drawn, so the shared
                    // paint leaves the first line white.
                    textPaint.Color = new SKColor(0xC8, 0xC8, 0xC8);
                    canvas.DrawText(Fit(this._secondaryText ?? "", secondaryFont, this.Size.Width - secondLeft - PaddingInPoints * scale), secondLeft, secondaryBaseline, secondaryFont, textPaint);
                }
            }

            canvas.Flush();
        }

        /// <summary>
        /// Bounds-checks the index, so a stale or out-of-range index draws no icon instead of
        /// throwing.
        /// </summary>
        private SKBitmap GetSecondaryIcon()
            => this._secondaryIconIndex >= 0 && this._secondaryIconIndex < this._secondaryIcons.Count ? this._secondaryIcons[this._secondaryIconIndex] : null;

        /// <summary>The text, shortened with an ellipsis to fit the width.</summary>
        private static String Fit(String text, SKFont font, Single maxWidth)
        {
            // Text that already fits is returned unchanged.
            if (font.MeasureText(text) <= maxWidth)
            {
                return text;
            }

            // Tries each shorter prefix plus an ellipsis, longest first, so one MeasureText call
            // is made per character removed.
            for (var length = text.Length - 1; length > 0; length--)
            {
                var shortened = text.Substring(0, length) + "\u2026";
                if (font.MeasureText(shortened) <= maxWidth)
                {
                    return shortened;
                }
            }

            // Reached when not even one character plus the ellipsis fits, and also for empty text
            // when maxWidth is negative.
            return "";
        }

        /// <summary>
        /// Frees the decoded bitmaps; entries that are null are skipped.
        /// </summary>
        public void Dispose()
        {
            this._primaryIcon?.Dispose();
            foreach (var icon in this._secondaryIcons)
            {
                icon?.Dispose();
            }
        }
    }
}
