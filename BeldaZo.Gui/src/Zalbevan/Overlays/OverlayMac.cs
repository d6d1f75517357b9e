/*
 * Shows the overlay on macOS in a floating panel whose content view is a Skia canvas. The
 * constructor sizes that view in points and wraps it in an OverlayPanel owned by an
 * OverlayPanelController. Show reads the screen scale again, recomputes Size and the origin,
 * brings the panel to the front, stores content through the base class and marks the view dirty.
 * The view's PaintSurface event then hands its surface to the base class's OnPaint.
 */
namespace Zalbevan.Overlays
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using AppKit;

    using CoreGraphics;

    using Foundation;

    using SkiaSharp;
    using SkiaSharp.Views.Mac;

    public class OverlayMac : OverlayBase
    {
        private OverlayPanelController MainWindowController { get; set; }

        private SKCanvasView CanvasView { get; set; }

        public OverlayMac(List<Byte[]> secondaryIcons, Stream fontStream) : base(secondaryIcons, fontStream, (Single)NSScreen.Screens[0].BackingScaleFactor)
        {
            // The panel is sized in points: Size is in pixels (CalculatePosition centres Size / scale factor), and a
            // panel of Size points was twice too large on a Retina screen and off centre.
            var rect = new CGRect(0, 0, this.Size.Width / this.ScaleFactor, this.Size.Height / this.ScaleFactor);

            // Create the drawing canvas and background window
            this.CanvasView = new SKCanvasView(rect);
            // This handler is the only place where Surface is set before the base class draws.
            this.CanvasView.PaintSurface += this.OnCanvasDraw;
            // The controller applies Opacity as the window's alpha, which combines with the panel
            // colour's own alpha.
            this.MainWindowController = new OverlayPanelController(rect, this.CanvasView, this.Opacity);
        }

        private SKPoint CalculatePosition()
        {
            // Center the overlay horizontally on the primary display
            var screenFrame = NSScreen.Screens[0].Frame;
            // Size is in pixels and screen frames are in points, so pixel lengths are divided by
            // this factor.
            var scaleFactor = NSScreen.Screens[0].BackingScaleFactor;
            // X centres the overlay. For example, a screen 1440 points wide with Size.Width 640
            // and scale 2 gives 720 - 160 = 560. In AppKit, Y is the panel's bottom edge measured
            // from the bottom of the screen.
            return new SKPoint((Int32)(screenFrame.Width / 2) - (Int32)(this.Size.Width / 2 / scaleFactor), (Int32)(screenFrame.Height * Constants.OverlayMacPositionScalerHeight) - (Int32)(Constants.OverlayMacPositionScalerWidth * this.Size.Height / scaleFactor));
        }

        private void OnCanvasDraw(Object sender, SKPaintSurfaceEventArgs args)
        {
            this.Surface = args.Surface;
            // While the panel is hidden, paint requests update Surface but draw nothing.
            if (this.MainWindowController.Window.IsVisible)
            {
                this.OnPaint();
            }
        }

        public override void Show(String primaryText, Byte[] primaryIcon = null, String secondaryText = null, Int32 secondaryIconIndex = -1)
        {
            // The scale is read before UpdateContainerDimensions, so Size and the position use the
            // current screen.
            this.ScaleFactor = (Single)NSScreen.Screens[0].BackingScaleFactor;
            this.UpdateContainerDimensions();
            var point = this.CalculatePosition();
            // Only the origin is set here; the panel keeps the frame size from construction.
            this.MainWindowController.Window.SetFrameOrigin(new CGPoint(point.X, point.Y));
            if (this.MainWindowController.Window.IsVisible == false)
            {
                this.MainWindowController.Window.OrderFront(this.MainWindowController);
            }
            // Content is stored before NeedsDisplay is set, so the repaint draws the new text and
            // icons.
            base.Show(primaryText, primaryIcon, secondaryText, secondaryIconIndex);
            this.CanvasView.NeedsDisplay = true;
        }

        public override void Hide()
        {
            if (this.MainWindowController.Window.IsVisible)
            {
                this.MainWindowController.Window.OrderOut(this.MainWindowController);
            }
        }

        /// <summary>
        /// This method hides the base Dispose instead of overriding it. A call through an
        /// OverlayBase or IDisposable reference runs only the base Dispose, not this one.
        /// </summary>
        public new void Dispose()
        {
            this.Hide();
            this.MainWindowController.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// Holds the canvas view as its content. The panel is transparent and floating, and mouse
    /// clicks pass through it.
    /// </summary>
    public class OverlayPanel : NSPanel
    {
        public OverlayPanel(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, Boolean deferCreation, SKCanvasView canvasView) : base(contentRect, aStyle, bufferingType, deferCreation)
        {
            // The panel becomes the key window only if a view inside it needs keyboard input.
            this.BecomesKeyOnlyIfNeeded = true;

            // A clear, non-opaque window lets the transparent corners that OnPaint leaves show the
            // desktop.
            this.BackgroundColor = NSColor.Clear;
            this.IsOpaque = false;

            // Max level to be always on top
            this.Level = (NSWindowLevel)Constants.MaximumWindowLevel;

            this.FloatingPanel = true;

            // Clicks pass through the overlay to the windows below it.
            this.IgnoresMouseEvents = true;

            this.ContentView = canvasView;
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }
    }

    public class OverlayPanelController : NSWindowController
    {
        public OverlayPanelController(CGRect contentRect, SKCanvasView canvasView, Single opacity)
        {
            // With deferCreation set to false, the window device is created immediately; the style
            // comes from Constants.
            base.Window = new OverlayPanel(contentRect, (NSWindowStyle)Constants.OverlayMacWindowStyle, NSBackingStore.Buffered, false, canvasView);
            this.Window.AwakeFromNib();
            this.Window.AlphaValue = opacity;
        }

        /// <summary>
        /// Gives typed access to the window; the cast holds because the constructor always assigns
        /// an OverlayPanel.
        /// </summary>
        public new OverlayPanel Window
        {
            get { return (OverlayPanel)base.Window; }
        }
    }
}
