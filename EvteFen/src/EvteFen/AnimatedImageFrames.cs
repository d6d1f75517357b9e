/*
 * Decodes an image into frames of a given format and size, then keeps a running total of the frame
 * durations so a frame can be picked by time. Any duration shorter than MinimumFrameDuration is
 * raised to it, and each cumulative entry holds the time at which that frame ends. TryGetFrame
 * wraps the given time by the total duration and returns the first frame whose end time is greater
 * than it.
 */
namespace EvteFen
{
	using System;

	[Serializable]
	public class AnimatedImageFrames
	{
		public static int MinimumFrameDuration = 60;

		public static int CurrentVersion = 13;

		private readonly BitmapImageFrame[] _frames;

		private readonly int[] _framesTimesAccumulative;

		private readonly int _totalDurationMs;

		private readonly int _version;

		private readonly int _width;

		private readonly int _height;

		private readonly ulong _imageHash;

		private readonly BitmapImageFormat _format;

		public int Version => this._version;

		public int Width => this._width;

		public int Height => this._height;

		public ulong ImageHash => this._imageHash;

		public BitmapImageFormat ImageFormat => this._format;

		public AnimatedImageFrames(BitmapImage image, BitmapImageFormat imageFormat, int width, int height)
		{
			image.CheckNullArgument("image");
			TimeElapsed timeElapsed = new TimeElapsed();
			this._imageHash = image.GetKnuthHash();
			this._format = imageFormat;
			this._version = AnimatedImageFrames.CurrentVersion;
			this._width = width;
			this._height = height;
			this._frames = image.GetImageFrames(imageFormat, this.Width, this.Height);
			this._framesTimesAccumulative = new int[this._frames.Length];
			for (int i = 0; i < this._frames.Length; i++)
			{
				BitmapImageFrame bitmapImageFrame = this._frames[i];
				int frameDuration = bitmapImageFrame.Duration;
				// For example, durations of 20 and 100 ms become 60 and 100, which gives
				// cumulative ends of 60 and 160 and a total of 160.
				if (frameDuration < AnimatedImageFrames.MinimumFrameDuration)
				{
					frameDuration = AnimatedImageFrames.MinimumFrameDuration;
				}
				this._totalDurationMs += frameDuration;
				this._framesTimesAccumulative[i] = this._totalDurationMs;
			}
			Tracer.Trace($"TimeElapsed[{timeElapsed:n0}] Frames[{this._frames.Length:n0}] Size {width}x{height}");
		}

		public bool TryGetFrame(long now, out BitmapImageFrame frame)
		{
			// With a total of 160, a time of 170 wraps to 10, which is below 60, so frame 0 is
			// chosen.
			int imageTime = Convert.ToInt32(now % this._totalDurationMs);
			for (int i = 0; i < this._framesTimesAccumulative.Length; i++)
			{
				if (imageTime < this._framesTimesAccumulative[i])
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
