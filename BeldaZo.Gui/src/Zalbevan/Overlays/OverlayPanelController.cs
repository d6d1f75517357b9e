/*
 * Owns the overlay panel, creating it borderless and non-activating so that showing it does not
 * activate the application, and applies the given opacity to the whole window through AlphaValue.
 */
using AppKit;
using SkiaSharp.Views.Mac;
using CoreGraphics;

namespace Zalbevan.Overlays;

public class OverlayPanelController : NSWindowController
{
    public new OverlayPanel Window => (OverlayPanel)base.Window;

    public OverlayPanelController(CGRect contentRect, SKCanvasView canvasView, float opacity)
    {
        base.Window = new OverlayPanel(contentRect, NSWindowStyle.Borderless | NSWindowStyle.NonactivatingPanel, NSBackingStore.Buffered, false, canvasView);
        base.Window.AwakeFromNib();
        base.Window.AlphaValue = opacity;
    }
}
