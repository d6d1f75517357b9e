/*
 * Binds one set of animation frames to the controls that show it, keyed by control index, and
 * reports a frame only when the playing frame changes. The constructor registers the first
 * control, and AddControl, RemoveControl and HasControls then manage that set. Hash identifies the
 * frames by image hash and size.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using EvteFen.CanvasDrawing;

    public class AnimatedImage
    {
        public ulong Hash => _hash;
        public BitmapImageFormat ImageFormat => this.Frames.ImageFormat;
        /// <summary>
        /// Builds a new list from the dictionary values on each read.
        /// </summary>
        public List<AnimatedImageControl> Controls => _controls.Values.ToList();

        private readonly AnimatedImageFrames Frames;

        private readonly ulong _hash;
        private readonly Dictionary<Int32, AnimatedImageControl> _controls = new Dictionary<Int32, AnimatedImageControl>();
        /// <summary>
        /// Index of the frame last reported by TryGetFrame; it starts at -1 so that a first frame
        /// with any other index is reported.
        /// </summary>
        private Int32 _lastIndex = -1;

        public AnimatedImage(AnimatedImageFrames frames, Int32 controlIndex, Int32 x, Int32 y)
        {
            frames.CheckNullArgument(nameof(frames));
            this.Frames = frames;
            this._hash = GetHash(frames.ImageHash, frames.Width, frames.Height);
            this.AddControl(controlIndex, x, y);
        }

        /// <summary>
        /// Adding an index that already exists replaces its control; the area always has the frame
        /// width and height, placed at x, y.
        /// </summary>
        public void AddControl(Int32 controlIndex, Int32 x, Int32 y)
            => this._controls[controlIndex] = new AnimatedImageControl(controlIndex, new CanvasArea(x, y, this.Frames.Width, this.Frames.Height, CanvasShape.Rectangle));

        public void RemoveControl(Int32 controlIndex)
            => this._controls.Remove(controlIndex);

        public Boolean HasControls()
            => this._controls.Count > 0;

        /// <summary>
        /// Returns true only when the frame for now has a different index from the last one
        /// returned, so callers can skip redrawing an unchanged frame.
        /// </summary>
        public Boolean TryGetFrame(Int64 now, out BitmapImageFrame frame)
        {
            if (this.Frames.TryGetFrame(now, out frame))
            {
                if (frame.Index != _lastIndex)
                {
                    _lastIndex = frame.Index;
                    return true;
                }
            }
            return false;
        }

        public static UInt64 GetHash(UInt64 imageHash, Int32 width, Int32 height)
        {
            var hashBytes = BitConverter.GetBytes(imageHash)
                .Append(new[] { BitConverter.GetBytes(width), BitConverter.GetBytes(height) });
            return hashBytes.GetKnuthHash();
        }
    }
}
