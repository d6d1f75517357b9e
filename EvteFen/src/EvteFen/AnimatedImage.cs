/*
 * Shares one set of decoded animation frames among several controls, each placed at its own
 * position and keyed by control index, so adding an index that is already present replaces that
 * control's position. The hash combines the source image hash with the frame size, so the same
 * image at another size gets a different hash. TryGetFrame asks the frames for the one due at a
 * given time and returns true only when that frame differs from the last one returned, so callers
 * redraw only on a change.
 */
namespace EvteFen
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using EvteFen.CanvasDrawing;

	public class AnimatedImage
	{
		private readonly AnimatedImageFrames _imageFrames;

		private readonly Dictionary<int, AnimatedImageControl> _controls = new Dictionary<int, AnimatedImageControl>();

		private readonly ulong _hash;

		/// <summary>
		/// Starts at -1 so that the first frame found, if its index is not -1, counts as new.
		/// </summary>
		private int _frameIndexLastDrawn = -1;

		public ulong Hash => this._hash;

		public BitmapImageFormat ImageFormat => this._imageFrames.ImageFormat;

		/// <summary>
		/// ToList builds a new list, so changing the returned list does not change the registered
		/// controls.
		/// </summary>
		public List<AnimatedImageControl> Controls => this._controls.Values.ToList();

		public AnimatedImage(AnimatedImageFrames frames, int controlIndex, int x, int y)
		{
			frames.CheckNullArgument("frames");
			this._hash = AnimatedImage.GetHash(frames.ImageHash, frames.Width, frames.Height);
			this._imageFrames = frames;
			this.AddControl(controlIndex, x, y);
		}

		public void AddControl(int controlIndex, int x, int y)
		{
			this._controls[controlIndex] = new AnimatedImageControl(controlIndex, new CanvasArea(x, y, this._imageFrames.Width, this._imageFrames.Height, CanvasShape.Rectangle));
		}

		public void RemoveControl(int controlIndex)
		{
			this._controls.Remove(controlIndex);
		}

		public bool HasControls()
		{
			return this._controls.Count > 0;
		}

		public bool TryGetFrame(long now, out BitmapImageFrame frame)
		{
			if (this._imageFrames.TryGetFrame(now, out frame))
			{
				if (frame.Index == this._frameIndexLastDrawn)
				{
					return false;
				}
				this._frameIndexLastDrawn = frame.Index;
				return true;
			}
			return false;
		}

		public static ulong GetHash(ulong imageHash, int width, int height)
		{
			// Hashes the 8 bytes of the image hash followed by the 4 bytes of the width and the 4
			// bytes of the height.
			return BitConverter.GetBytes(imageHash).Append(BitConverter.GetBytes(width), BitConverter.GetBytes(height)).GetKnuthHash();
		}
	}
}
