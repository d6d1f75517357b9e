/*
 * Immutable width and height pair that caches its smaller and larger side and a packed 64-bit key,
 * plus a sentinel Any whose fields are all -1.
 */
namespace EvteFen
{
    using System;

    public class BitmapImageSize
    {
        public static readonly BitmapImageSize Any = new BitmapImageSize();

        public Int32 Width => this.width;

        public Int32 Height => this.height;

        public Int32 Min => this.min;

        public Int32 Max => this.max;

        /// <summary>
        /// Height is cast to UInt32 before the OR so a negative height cannot sign-extend over the
        /// width bits; 2 by 3 gives 0x0000000200000003.
        /// </summary>
        public Int64 Hash => this.hash;

        private readonly Int32 width;

        private readonly Int32 height;

        private readonly Int32 min;

        private readonly Int32 max;

        private readonly Int64 hash;

        public BitmapImageSize(Int32 width, Int32 height)
        {
            this.width = width;
            this.height = height;
            this.min = Math.Min(this.Width, this.Height);
            this.max = Math.Max(this.Width, this.Height);

            // Format of this.hash: upper Int32 = width, lower Int32 = height
            this.hash = ((Int64)this.Width << 32) | (UInt32)this.Height;
        }

        public BitmapImageSize FromWidth(Int32 width)
        {
            // Keeps the aspect ratio and truncates the new height toward zero: 200 by 100 at width
            // 50 gives 25, and 3 by 2 at width 4 gives 2.
            var height = (Int32)((Double)width / this.Width * this.Height);
            return new BitmapImageSize(width, height);
        }

        private BitmapImageSize()
        {
            this.width = -1;
            this.height = -1;
            this.min = -1;
            this.max = -1;
            this.hash = -1;
        }

        /// <summary>
        /// Any is recognised by its -1 key.
        /// </summary>
        public Boolean IsAny() => this.Hash == -1;

        /// <summary>
        /// Only Width is used; Height plays no part in the conversion.
        /// </summary>
        public PluginImageSize ToPluginImageSize() => (PluginImageSize)this.Width;
    }
}
