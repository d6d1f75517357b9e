// Stand-in for SkiaSharp.Views.Mac (SkiaSharp's AppKit view, which needs the macOS workload): a canvas
// view that paints through the real SkiaSharp into a raster surface of the view's pixel size. The last
// painting is kept (LastImage) and its drawing is kept in MacHost's record ("SKCanvasView.Paint").
namespace SkiaSharp.Views.Mac
{
    using System;

    using AppKit;

    using CoreGraphics;

    using MacFrameworks;

    using SkiaSharp;

    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            this.Surface = surface;
            this.Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : NSView
    {
        public SKCanvasView(CGRect frame) : base(frame)
        {
        }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>PNG of the last painting.</summary>
        public Byte[] LastImage { get; private set; }

        public override void DrawRect(CGRect dirtyRect)
        {
            var scale = (Double)NSScreen.Screens[0].BackingScaleFactor;
            var info = new SKImageInfo(Math.Max(1, (Int32)((Double)this.Frame.Width * scale)), Math.Max(1, (Int32)((Double)this.Frame.Height * scale)));
            using (var surface = SKSurface.Create(info))
            {
                surface.Canvas.Clear(SKColors.Transparent);
                this.PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                using (var image = surface.Snapshot())
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    this.LastImage = data.ToArray();
                }
            }

            MacHost.Record("SKCanvasView.Paint", $"{info.Width}x{info.Height}");
        }
    }
}
