namespace Zalbevan
{
    using System;

    /// <summary>
    /// The size and frame count read from an image's bytes.
    /// </summary>
    public class BitmapImageInfo
    {
        public BitmapImageInfo(Int32 width, Int32 height, Int32 frameCount)
        {
            this.Width = width;
            this.Height = height;
            this.FrameCount = frameCount;
        }

        public Int32 Width { get; }

        public Int32 Height { get; }

        public Int32 FrameCount { get; }
    }
}
