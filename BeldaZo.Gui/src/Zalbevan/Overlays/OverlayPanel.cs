/*
 * Sets up an NSPanel as a transparent, click-through window that floats above normal windows, with
 * the given SkiaSharp canvas as its whole content view.
 */
using System;
using Foundation;
using AppKit;
using CoreGraphics;
using SkiaSharp.Views.Mac;

namespace Zalbevan.Overlays;

public class OverlayPanel : NSPanel
{
    public OverlayPanel(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, Boolean deferCreation, SKCanvasView canvasView)
        : base(contentRect, aStyle, bufferingType, deferCreation)
    {
        this.BecomesKeyOnlyIfNeeded = true;
        this.BackgroundColor = NSColor.Clear;
        this.IsOpaque = false;
        this.Level = NSWindowLevel.Floating;
        this.FloatingPanel = true;
        // Mouse events pass through to the windows beneath, so the overlay never intercepts
        // clicks.
        this.IgnoresMouseEvents = true;
        this.ContentView = canvasView;
    }

    public override void AwakeFromNib()
    {
        base.AwakeFromNib();
    }
}
