/*
 * Renders queued drawing requests into one full-size bitmap and hands out encoded regions of it
 * for sending over an IPC pipe. Each Draw overload wraps its input in a DrawBatch on DrawingQueue,
 * whose handler ProcessQueueItem paints the images, widens an inclusive dirty rectangle and
 * encodes that rectangle. When the encoding is too large for the pipe buffer, the rectangle is cut
 * into horizontal strips. Results go to a concurrent output queue that callers drain with
 * TryGetImage after the NewDrawingAvailable callback fires.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

using Zalbevan;
using EvteFen.CanvasDrawing;

internal sealed class CanvasRenderer : System.IDisposable
{
    private readonly BitmapBuilder DrawingBitmapBuilder;
    private readonly BackgroundQueue<DrawBatch> DrawingQueue;
    private readonly System.Action NewDrawingAvailable;
    private readonly int Width;
    private readonly int Height;
    private readonly BitmapColor BackgroundColor;
    private readonly BitmapImageFormat ImageFormat;
    private readonly int IpcPipeMaximumBufferSizeBytes;
    /// <summary>
    /// Encoded regions waiting to be taken by TryGetImage; whether it is empty at the start of a
    /// batch decides if the dirty rectangle starts over.
    /// </summary>
    private readonly ConcurrentQueue<CanvasImage> CanvasDrawingQue = new ConcurrentQueue<CanvasImage>();
    /// <summary>
    /// Inclusive bounds of the dirty rectangle, accumulated since the output queue was last found
    /// empty.
    /// </summary>
    private int CanvasDrawingQueFirstX;
    private int CanvasDrawingQueFirstY;
    private int CanvasDrawingQueLastX;
    private int CanvasDrawingQueLastY;

    public CanvasRenderer(
        int width,
        int height,
        BitmapColor backgroundColor,
        BitmapImageFormat imageFormat,
        int ipcPipeMaximumBufferSizeBytes,
        System.Action newDrawingAvailable)
    {
        this.Width = width;
        this.Height = height;
        this.BackgroundColor = backgroundColor;
        this.ImageFormat = imageFormat;
        this.IpcPipeMaximumBufferSizeBytes = ipcPipeMaximumBufferSizeBytes;
        this.NewDrawingAvailable = newDrawingAvailable;
        this.DrawingBitmapBuilder = new BitmapBuilder(width, height);
        this.DrawingQueue = new BackgroundQueue<DrawBatch>(ProcessQueueItem, nameof(CanvasRenderer));

        // Clear paints the background and sets full-canvas bounds, then Reset empties the bounds
        // so the first batch covers only what it draws.
        Clear();
        Reset();
    }

    public void Start()
    {
        this.DrawingQueue.Start();
    }

    public void Stop()
    {
        this.DrawingQueue.Stop();
    }

    public void Dispose()
    {
        this.DrawingBitmapBuilder.Dispose();
        this.DrawingQueue.Dispose();
    }

    public void Clear()
    {
        this.DrawingBitmapBuilder.Clear(this.BackgroundColor);
        this.CanvasDrawingQueFirstX = 0;
        this.CanvasDrawingQueFirstY = 0;
        // These full-canvas bounds last only if the output queue is non-empty when the next batch
        // runs; otherwise Reset replaces them.
        this.CanvasDrawingQueLastX = this.Width - 1;
        this.CanvasDrawingQueLastY = this.Height - 1;
    }

    public void Draw(List<CanvasImage> images)
    {
        // The batch copies the list's entries, so later changes to the list don't reach it; a null
        // list throws ArgumentNullException in AddRange.
        this.DrawingQueue.Enqueue(new DrawBatch(images));
    }

    public void Draw(int x, int y, int width, int height, BitmapImageBase image)
        => Enqueue(new CanvasArea(x, y, width, height), image?.ToArray());

    public void Draw(int x, int y, int width, int height, byte[] image)
        => Enqueue(new CanvasArea(x, y, width, height), image);

    public void Draw(CanvasArea area, BitmapImageBase image)
        => Enqueue(area, image?.ToArray());

    public void Draw(CanvasArea area, byte[] image)
        => Enqueue(area, image);

    private void Enqueue(CanvasArea area, byte[] image)
    {
        this.DrawingQueue.Enqueue(new DrawBatch(area, image));
    }

    private void ProcessQueueItem(DrawBatch batch)
    {
        // While the consumer still has images pending, the bounds keep growing, so the next output
        // also covers earlier unsent changes; once everything is drained, tracking starts over.
        if (this.CanvasDrawingQue.IsEmpty)
        {
            Reset();
        }
        // An empty batch gives no output and no callback, though the bounds may already have been
        // reset.
        if (batch.Images.Count == 0)
        {
            return;
        }

        foreach (var canvasImage in batch.Images)
        {
            var imageX = canvasImage.Area.Location.X;
            var imageY = canvasImage.Area.Location.Y;

            // Reset sets the first bounds to the canvas size and the last bounds to -1, so the
            // first image after it replaces all four; an image at (10, 20) sized 30x40 gives
            // bounds 10, 20, 39, 59.
            if (imageX < this.CanvasDrawingQueFirstX)
            {
                this.CanvasDrawingQueFirstX = imageX;
            }

            if (imageY < this.CanvasDrawingQueFirstY)
            {
                this.CanvasDrawingQueFirstY = imageY;
            }

            var lastX = imageX + canvasImage.Area.Location.Width - 1;

            if (lastX > this.CanvasDrawingQueLastX)
            {
                this.CanvasDrawingQueLastX = lastX;
            }

            var lastY = imageY + canvasImage.Area.Location.Height - 1;

            if (lastY > this.CanvasDrawingQueLastY)
            {
                this.CanvasDrawingQueLastY = lastY;
            }

            this.DrawingBitmapBuilder.DrawImage(canvasImage.ImageBytes, imageX, imageY);
        }

        // Width and height come from inclusive bounds, so columns 10..39 give a width of 30.
        var fullDrawingArea = new CanvasLocation(this.CanvasDrawingQueFirstX, this.CanvasDrawingQueFirstY,
            this.CanvasDrawingQueLastX - this.CanvasDrawingQueFirstX + 1, this.CanvasDrawingQueLastY - this.CanvasDrawingQueFirstY + 1);

        //If area is small, send as is
        var imageBytes = this.DrawingBitmapBuilder.ToArray(this.ImageFormat, fullDrawingArea.X, fullDrawingArea.Y, fullDrawingArea.Width, fullDrawingArea.Height);
        // The encoded size times 1.4, divided by the buffer size and rounded up, gives the strip
        // count; for 100,000 bytes and a 65,536-byte buffer, 140,000 / 65,536 = 2.14, so 3 strips.
        var partitionsRequired = System.Convert.ToInt32(System.Math.Ceiling(1.4 * imageBytes.Length / this.IpcPipeMaximumBufferSizeBytes));

        if (partitionsRequired == 1)
        {
            this.CanvasDrawingQue.Enqueue(new CanvasImage(new CanvasArea(fullDrawingArea), imageBytes));
            this.NewDrawingAvailable();
            return;
        }

        // need to split into smaller images for sending
        var firstRow = this.CanvasDrawingQueFirstY;
        var lastRow = this.CanvasDrawingQueLastY;

        // Each strip spans the full dirty width, and rows are shared out rounding up: 300 rows in
        // 3 strips gives 100 each, while 301 rows gives 101, 101 and 99.
        var partitionWidth = this.CanvasDrawingQueLastX - this.CanvasDrawingQueFirstX + 1;
        var partitionHeight = System.Convert.ToInt32(System.Math.Ceiling((double)(1f * (lastRow - firstRow + 1) / partitionsRequired)));
        CanvasLocation partitionLocation = null;
        byte[] imageBytesPartition = null;

        for (; firstRow <= lastRow; firstRow += partitionHeight)
        {
            // Only the last strip is shortened; after it firstRow passes lastRow and the loop
            // ends.
            partitionHeight = System.Math.Min(partitionHeight, lastRow - firstRow + 1);
            partitionLocation = new CanvasLocation(this.CanvasDrawingQueFirstX, firstRow, partitionWidth, partitionHeight);
            // Each strip is encoded again from the bitmap; the whole-area encoding above served
            // only to count strips.
            imageBytesPartition = this.DrawingBitmapBuilder.ToArray(this.ImageFormat, partitionLocation.X, partitionLocation.Y, partitionLocation.Width, partitionLocation.Height);

            this.CanvasDrawingQue.Enqueue(new CanvasImage(new CanvasArea(partitionLocation), imageBytesPartition));
        }

        // The callback fires once per batch, after every strip is queued.
        this.NewDrawingAvailable();
    }

    public bool TryGetImage(out CanvasImage image)
    {
        return this.CanvasDrawingQue.TryDequeue(out image);
    }

    private void Reset()
    {
        this.CanvasDrawingQueFirstX = this.Width;
        this.CanvasDrawingQueFirstY = this.Height;
        this.CanvasDrawingQueLastX = -1;
        this.CanvasDrawingQueLastY = -1;
    }

    /// <summary>
    /// Carries one or more images from a Draw call to ProcessQueueItem.
    /// </summary>
    private class DrawBatch
    {
        public List<CanvasImage> Images
        {
            get { return this.imageAreas; }
        }

        private readonly List<CanvasImage> imageAreas = new List<CanvasImage>();

        public DrawBatch(CanvasArea area, byte[] image)
        {
            this.Images.Add(new CanvasImage(area, image));
        }

        public DrawBatch(List<CanvasImage> images)
        {
            this.Images.AddRange(images);
        }
    }
}
