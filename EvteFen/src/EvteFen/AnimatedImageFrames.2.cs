/*
 * Decodes an image into frames of a given format and size and plays them back on a looping
 * timeline. The constructor raises each frame's duration to at least MinimumFrameDuration and
 * stores running totals as frame markers, and TryGetFrame maps a time onto that loop. The class is
 * serializable and records the CurrentVersion in force when it was built.
 */
namespace EvteFen
{
    using System;

    [Serializable]
    public class AnimatedImageFrames
    {
        // The extension of the files the frames are cached in.
        public const String FileExtension = ".frames";

        public static Int32 MinimumFrameDuration = 60;
        public static Int32 CurrentVersion = 13;

        public Int32 Version => this._version;
        public Int32 Width => this._width;
        public Int32 Height => this._height;
        public UInt64 ImageHash => this._imageHash;
        public BitmapImageFormat ImageFormat => this._imageFormat;

        private readonly BitmapImageFrame[] _frames;
        private readonly Int32[] _frameMarkers;
        private readonly Int32 _totalFrameDuration;
        private readonly Int32 _version;
        private readonly Int32 _width;
        private readonly Int32 _height;
        private readonly UInt64 _imageHash;
        private readonly BitmapImageFormat _imageFormat;

        public AnimatedImageFrames(BitmapImage image, BitmapImageFormat imageFormat, Int32 width, Int32 height)
        {
            image.CheckNullArgument(nameof(image));

            // Measures construction time for the trace written at the end.
            var creationTime = new TimeElapsed();
            this._imageHash = image.GetKnuthHash();
            this._version = CurrentVersion;
            this._width = width;
            this._height = height;
            this._imageFormat = imageFormat;
            this._frames = image.GetImageFrames(imageFormat, this.Width, this.Height);
            this._frameMarkers = new Int32[this._frames.Length];
            // Example: durations 40, 100 and 60 become 60, 100 and 60, giving markers 60, 160 and
            // 220 and a total of 220.
            for (var i = 0; i < this._frames.Length; i++)
            {
                var frameDuration = this._frames[i].Duration;
                if (frameDuration < MinimumFrameDuration)
                {
                    frameDuration = MinimumFrameDuration;
                }
                this._totalFrameDuration += frameDuration;
                this._frameMarkers[i] = this._totalFrameDuration;
            }
            Tracer.Trace($"AnimatedImageFrames created: creationTime={creationTime} frames={this._frames.Length} ({width}x{height})");
        }

        /// <summary>
        /// The time wraps modulo the total, and the first marker above it picks the frame: now =
        /// 1000 gives 1000 % 220 = 120, which is below 160, so frame 1 is returned.
        /// </summary>
        public Boolean TryGetFrame(Int64 now, out BitmapImageFrame frame)
        {
            var imageTime = Convert.ToInt32(now % this._totalFrameDuration);
            for (var i = 0; i < this._frameMarkers.Length; i++)
            {
                if (imageTime < this._frameMarkers[i])
                {
                    frame = this._frames[i];
                    return true;
                }
            }
            frame = null;
            return false;
        }
    }
}
