/*
 * Immutable pixel size with a precomputed shorter and longer side and a 64-bit key that packs both
 * dimensions; Any, with every field -1, marks no specific size.
 */
namespace EvteFen
{
    using System;

    public class BitmapImageSize
    {
        public BitmapImageSize(Int32 width, Int32 height)
        {
            this.Width = width;
            this.Height = height;
            this.Min = Math.Min(this.Width, this.Height);
            this.Max = Math.Max(this.Width, this.Height);
            // Width fills the high 32 bits and height the low 32; the UInt32 cast stops a negative
            // height from sign-extending, so 2x3 gives 0x0000000200000003.
            this.Hash = ((Int64)this.Width << 32) | (UInt32)this.Height;
        }

        public Int32 Width { get; }
        public Int32 Height { get; }
        public Int32 Min { get; }
        public Int32 Max { get; }
        public Int64 Hash { get; }

        /// <summary>
        /// The scaled height is truncated, so 200x100 with width 50 gives 50x25.
        /// </summary>
        public BitmapImageSize FromWidth(Int32 width)
        {
            // Keep aspect ratio
            Int32 height = (Int32)(((Double)width / this.Width) * this.Height);
            return new BitmapImageSize(width, height);
        }

        public Boolean IsAny() => -1 == this.Hash;

        public static readonly BitmapImageSize Any = new BitmapImageSize();

        public PluginImageSize ToPluginImageSize() => (PluginImageSize)this.Width;

        // Empty Constructor
        private BitmapImageSize()
        {
            this.Width = -1;
            this.Height = -1;
            this.Min = -1;
            this.Max = -1;
            this.Hash = -1;
        }
    }
}
