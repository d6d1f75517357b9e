/*
 * Keeps one in-memory bitmap of the whole canvas and, on a background worker, paints submitted
 * image patches onto it, then encodes the changed region as one or more output pieces. Every Draw
 * overload wraps its input in an ImageBatch and hands it to the background queue. ProcessQueue
 * paints the batch, widens a dirty rectangle, encodes that rectangle, splits it into horizontal
 * strips when it is large, enqueues the pieces and calls the completion callback. Consumers pull
 * pieces with TryGetImage. The dirty rectangle and the bitmap are shared between these calls, and
 * Start and Stop are passed straight to the background queue.
 */
using Zalbevan;
using EvteFen.CanvasDrawing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

internal sealed class CanvasRenderQueue : IDisposable
{
    private readonly BitmapBuilder _bitmapBuilder;
    private readonly BackgroundQueue<ImageBatch> _backgroundQueue;
    /// <summary>
    /// Called after each non-empty batch has all its pieces enqueued, so the callback can already
    /// dequeue them through TryGetImage.
    /// </summary>
    private readonly Action _completionCallback;
    private readonly Int32 _width;
    private readonly Int32 _height;
    private readonly BitmapColor _backgroundColor;
    private readonly BitmapImageFormat _imageFormat;
    private readonly Int32 _maxChunkLength;
    /// <summary>
    /// Encoded pieces waiting for TryGetImage; its emptiness also decides whether ProcessQueue
    /// starts a fresh dirty rectangle or grows the current one.
    /// </summary>
    private readonly ConcurrentQueue<DrawnImage> _queue = new ConcurrentQueue<DrawnImage>();

    /// <summary>
    /// Inclusive bounds of the dirty rectangle; Reset sets them to an empty state where min is
    /// greater than max.
    /// </summary>
    private Int32 _minX;
    private Int32 _minY;
    private Int32 _maxX;
    private Int32 _maxY;

    public CanvasRenderQueue(Int32 width, Int32 height, BitmapColor backgroundColor, BitmapImageFormat imageFormat, Int32 maxChunkLength, Action completionCallback)
    {
        this._backgroundQueue = new BackgroundQueue<ImageBatch>(this.ProcessQueue, $"{nameof(CanvasRenderQueue)} queue");
        this._completionCallback = completionCallback;
        this._width = width;
        this._height = height;
        this._backgroundColor = backgroundColor;
        this._imageFormat = imageFormat;
        this._maxChunkLength = maxChunkLength;

        this._bitmapBuilder = new BitmapBuilder(width, height);
        // Clear fills the bitmap with the background color; Reset then empties the dirty
        // rectangle, so the first batch reports only its own area.
        this.Clear();
        this.Reset();
    }

    public void Dispose()
    {
        this._bitmapBuilder.Dispose();
        this._backgroundQueue.Dispose();
    }

    public void Start() => this._backgroundQueue.Start();

    public void Stop() => this._backgroundQueue.Stop();

    public void Clear()
    {
        this._bitmapBuilder.Clear(this._backgroundColor);
        this._minX = 0;
        this._minY = 0;
        this._maxX = this._width - 1;
        this._maxY = this._height - 1;
    }

    public void Draw(List<DrawnImage> items) => this._backgroundQueue.Enqueue(new ImageBatch(items));

    public void Draw(Int32 left, Int32 top, Int32 width, Int32 height, BitmapImageBase bitmapImage) => this.Enqueue(new CanvasArea(left, top, width, height), bitmapImage?.ToArray());

    public void Draw(Int32 left, Int32 top, Int32 width, Int32 height, Byte[] bytes) => this.Enqueue(new CanvasArea(left, top, width, height), bytes);

    public void Draw(CanvasArea canvasArea, BitmapImageBase bitmapImage) => this.Enqueue(canvasArea, bitmapImage?.ToArray());

    public void Draw(CanvasArea canvasArea, Byte[] bytes) => this.Enqueue(canvasArea, bytes);

    private void Enqueue(CanvasArea canvasArea, Byte[] bytes) => this._backgroundQueue.Enqueue(new ImageBatch(canvasArea, bytes));

    private void ProcessQueue(ImageBatch batch)
    {
        // When every earlier piece has been taken, tracking restarts; otherwise the new area is
        // merged with the undrained one, so the next encoding also covers what was not yet
        // collected.
        if (this._queue.IsEmpty)
        {
            this.Reset();
        }

        if (batch.Images.Count == 0)
        {
            // An empty batch encodes nothing and skips the callback, which keeps the empty Reset
            // bounds from ever being encoded.
            return;
        }

        foreach (var drawnImage in batch.Images)
        {
            var drawnImageLeft = drawnImage.Area.Location.X;
            var drawnImageTop = drawnImage.Area.Location.Y;

            if (drawnImageLeft < this._minX)
            {
                this._minX = drawnImageLeft;
            }

            if (drawnImageTop < this._minY)
            {
                this._minY = drawnImageTop;
            }

            // Edges are inclusive: left 10 with width 5 gives right 14.
            var right = drawnImageLeft + drawnImage.Area.Location.Width - 1;
            if (right > this._maxX)
            {
                this._maxX = right;
            }

            var bottom = drawnImageTop + drawnImage.Area.Location.Height - 1;
            if (bottom > this._maxY)
            {
                this._maxY = bottom;
            }

            this._bitmapBuilder.DrawImage(drawnImage.ImageBytes, drawnImageLeft, drawnImageTop);
        }

        // Width and height come back from inclusive bounds, e.g. minX 10 and maxX 14 give width 5.
        var bounds = new CanvasLocation(this._minX, this._minY, this._maxX - this._minX + 1, this._maxY - this._minY + 1);
        var imageBytes = this._bitmapBuilder.ToArray(this._imageFormat, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        // Example: 1000 encoded bytes with a maximum chunk length of 3000 give ceil(7000 / 3000) =
        // 3 pieces.
        var chunkCount = Convert.ToInt32(Math.Ceiling(imageBytes.Length * 7.0 / this._maxChunkLength));
        if (chunkCount == 1)
        {
            this._queue.Enqueue(new DrawnImage(new CanvasArea(bounds), imageBytes));
        }
        else
        {
            var width = this._maxX - this._minX + 1;
            // Example: 100 rows over 3 pieces give ceil(33.3) = 34, so strips start at minY,
            // minY+34 and minY+68.
            var chunkHeight = Convert.ToInt32(Math.Ceiling((Double)(this._maxY - this._minY + 1) / chunkCount));
            for (var y = this._minY; y <= this._maxY; y += chunkHeight)
            {
                // Only the last strip is shortened; in the example it becomes 100 - 68 = 32 rows,
                // and the loop then ends because y passes maxY.
                chunkHeight = Math.Min(chunkHeight, this._maxY - y + 1);
                var area = new CanvasLocation(this._minX, y, width, chunkHeight);
                // Each strip is encoded again from the bitmap, with the full dirty width and its
                // own height.
                var bytes = this._bitmapBuilder.ToArray(this._imageFormat, area.X, area.Y, area.Width, area.Height);
                this._queue.Enqueue(new DrawnImage(new CanvasArea(area), bytes));
            }
        }

        this._completionCallback();
    }

    /// <summary>
    /// Safe to call from any thread while the worker enqueues, because ConcurrentQueue supports
    /// concurrent enqueue and dequeue.
    /// </summary>
    public Boolean TryGetImage(out DrawnImage item) => this._queue.TryDequeue(out item);

    private void Reset()
    {
        // With min at the canvas size and max at -1, the first image's edges replace all four
        // bounds.
        this._minX = this._width;
        this._minY = this._height;
        this._maxX = -1;
        this._maxY = -1;
    }

    /// <summary>
    /// Lets a single area and bytes pair and a caller's list travel through the background queue as
    /// one unit of work.
    /// </summary>
    private class ImageBatch
    {
        public List<DrawnImage> Images => this._images;
        private readonly List<DrawnImage> _images = new List<DrawnImage>();

        public ImageBatch(CanvasArea area, Byte[] bytes)
        {
            this.Images.Add(new DrawnImage(area, bytes));
        }

        public ImageBatch(List<DrawnImage> items)
        {
            // The items are copied into this batch's own list, so later changes to the caller's
            // list do not change the batch.
            this.Images.AddRange(items);
        }
    }
}
