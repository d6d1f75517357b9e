namespace Zalbevan
{
    using System;

    /// <summary>
    /// One frame of an (animated) image, encoded in the format it was asked for.
    /// </summary>
    public class BitmapImageFrame
    {
        private readonly Byte[] _data;

        public BitmapImageFrame(Int32 index, Int32 duration, Byte[] data)
        {
            this.Index = index;
            this.Duration = duration;
            this._data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public Int32 Index { get; }

        /// <summary>
        /// How long the frame shows, in milliseconds.
        /// </summary>
        public Int32 Duration { get; }

        public Byte[] ToArray() => this._data;
    }
}
