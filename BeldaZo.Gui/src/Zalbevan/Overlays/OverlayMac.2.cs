/*
 * Shows a macOS floating panel whose content is a SkiaSharp canvas, while OverlayBase does the
 * actual drawing. The constructor sizes the canvas and the panel from Size. Show re-reads the main
 * screen's scale factor, then resizes, repositions and reveals the panel, and finally asks for a
 * repaint. The canvas's paint event hands its surface to the base class.
 */
namespace Zalbevan.Overlays;

using System;
using System.Collections.Generic;
using System.IO;

using AppKit;

using SkiaSharp;
using SkiaSharp.Views.Mac;

public class OverlayMac : OverlayBase
{
    private OverlayPanelController MainWindowController { get; set; }

    private SKCanvasView CanvasView { get; set; }

    public OverlayMac(List<Byte[]> secondaryIcons, Stream fontStream)
        : base(secondaryIcons, fontStream, (Single)NSScreen.Screens[0].BackingScaleFactor)
    {
        var frame = new CoreGraphics.CGRect(0, 0, this.Size.Width, this.Size.Height);

        this.CanvasView = new SKCanvasView(frame);
        this.CanvasView.PaintSurface += this.OnCanvasDraw;
        this.MainWindowController = new OverlayPanelController(frame, this.CanvasView, this.Opacity);
    }

    private SKPoint CalculatePosition()
    {
        var screen = NSScreen.Screens[0];
        var screenWidth = screen.Frame.Width;
        var screenHeight = screen.Frame.Height;
        var screenScaleFactor = screen.BackingScaleFactor;
        var widthScreenPercentFactor = this.Size.Width / 2;
        var overlayFreePosition = (Int32)((Double)screenHeight * OverlayBase.OFFSET_HEIGHT_FACTOR) - (Int32)(OverlayBase.OFFSET_HEIGHT_FACTOR * this.Size.Height / (Double)screenScaleFactor);

        // For a screen 1440 wide, Size.Width 400 and scale factor 2, X is 720 - 100 = 620, which
        // centres the panel. Y applies the same OFFSET_HEIGHT_FACTOR fraction to the screen height
        // and to the scaled overlay height, and AppKit measures Y upward from the bottom.
        return new SKPoint
        {
            X = (Int32)(screenWidth / 2) - (Int32)(widthScreenPercentFactor / screenScaleFactor),
            Y = overlayFreePosition
        };
    }

    private void OnCanvasDraw(Object sender, SKPaintSurfaceEventArgs args)
    {
        this.Surface = args.Surface;
        // The surface is stored on every paint, but content is drawn only while the panel is on
        // screen.
        if (this.MainWindowController.Window.IsVisible)
        {
            base.OnPaint();
        }
    }

    public override void Show(String primaryText, Byte[] primaryIcon = null, String secondaryText = null, Int32 secondaryIconIndex = -1)
    {
        // The scale factor and dimensions are refreshed before CalculatePosition runs, because it
        // reads Size.
        this.ScaleFactor = (Single)NSScreen.Screens[0].BackingScaleFactor;
        this.UpdateContainerDimensions();
        var position = this.CalculatePosition();
        this.MainWindowController.Window.SetFrameOrigin(new CoreGraphics.CGPoint(position.X, position.Y));
        if (!this.MainWindowController.Window.IsVisible)
        {
            this.MainWindowController.Window.OrderFront(this.MainWindowController);
        }
        base.Show(primaryText, primaryIcon, secondaryText, secondaryIconIndex);
        this.CanvasView.NeedsDisplay = true;
    }

    public override void Hide()
    {
        if (this.MainWindowController.Window.IsVisible == true)
        {
            this.MainWindowController.Window.OrderOut(this.MainWindowController);
        }
    }

    public void Dispose()
    {
        this.Hide();
        this.MainWindowController.Dispose();
        base.Dispose();
    }
}
