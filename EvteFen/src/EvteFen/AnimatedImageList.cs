/*
 * Keeps the animated images shown in numbered controls and drives their playback. AddImage asks
 * AnimatedImageManager for frames keyed by image content and size, and OnAnimatedImageFramesAdded
 * stores them in _images, shared by every control with the same hash. A System.Timers.Timer
 * ticking at AnimatedImageFrames.MinimumFrameDuration asks each image for its current frame and
 * raises RedrawImages. StartPaused must run before frames can be received, and Stop unsubscribes
 * and clears all state.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Timers;

    public sealed class AnimatedImageList : IDisposable
    {
        private readonly AnimatedImageManager _animatedImageManager;

        private readonly BitmapImageFormat _imageFormat;

        /// <summary>
        /// Keyed by the content-and-size hash, so controls showing the same picture at the same
        /// size share one AnimatedImage.
        /// </summary>
        private readonly Dictionary<UInt64, AnimatedImage> _images = new Dictionary<UInt64, AnimatedImage>();

        /// <summary>
        /// Hash last requested for each control; it is written before frames exist, so a control
        /// can have an entry here but none in _images yet.
        /// </summary>
        private readonly Dictionary<Int32, UInt64> _controlIndexToHashMap = new Dictionary<Int32, UInt64>();

        private readonly System.Timers.Timer _paintTimer = new System.Timers.Timer(AnimatedImageFrames.MinimumFrameDuration);
        private readonly TimeElapsed _timeElapsed = new TimeElapsed();
        private Boolean _paused;

        public AnimatedImageList(AnimatedImageManager animatedImageManager, BitmapImageFormat imageFormat)
        {
            this._animatedImageManager = animatedImageManager;
            this._imageFormat = imageFormat;
        }

        public void Dispose() => this._paintTimer.Dispose();

        public void StartPaused()
        {
            this._animatedImageManager.FramesAdded += this.OnAnimatedImageFramesAdded;
            this._paintTimer.Elapsed += this.OnTimerElapsed;
            this.StartTimer();
        }

        public void Stop()
        {
            this._paintTimer.Stop();
            this._paintTimer.Elapsed -= this.OnTimerElapsed;
            this._animatedImageManager.FramesAdded -= this.OnAnimatedImageFramesAdded;
            this._controlIndexToHashMap.Clear();
            this._images.Clear();
        }

        public void Pause()
        {
            this._paused = true;
            this._paintTimer.Stop();
        }

        public void Resume()
        {
            this._paused = false;
            this.StartTimer();
        }

        /// <summary>
        /// The timer runs only when not paused and at least one image exists, so an empty list
        /// costs no ticks.
        /// </summary>
        private void StartTimer()
        {
            if (!this._paused && this._images?.Values?.Count > 0)
            {
                this._paintTimer.Start();
            }
        }

        public void AddImage(BitmapImage image, Int32 width, Int32 height, Int32 controlIndex, Int32 x, Int32 y)
        {
            image.CheckNullArgument(nameof(image));
            var hash = AnimatedImage.GetHash(image.GetKnuthHash(), width, height);
            // Same control with the same image and size: frames are already requested, so the
            // request is skipped.
            if (this._controlIndexToHashMap.TryGetValue(controlIndex, out var previousHash) && previousHash == hash)
            {
                return;
            }
            // The map is set before AddFrames because a cache hit raises FramesAdded
            // synchronously, and the handler accepts frames only when their tag hash matches this
            // entry.
            this._controlIndexToHashMap[controlIndex] = hash;
            this._animatedImageManager.AddFrames(image, this._imageFormat, width, height, new FrameTag(controlIndex, x, y, hash));
        }

        /// <summary>
        /// Detaches the control from its shared image and drops the image once no control uses it;
        /// the map entry goes even if frames never arrived.
        /// </summary>
        public void RemoveImage(Int32 controlIndex)
        {
            if (this._controlIndexToHashMap.TryGetValue(controlIndex, out var hash))
            {
                if (this._images.TryGetValue(hash, out var image))
                {
                    image.RemoveControl(controlIndex);
                    if (!image.HasControls())
                    {
                        this._images.Remove(hash);
                    }
                }
                this._controlIndexToHashMap.Remove(controlIndex);
            }
        }

        public void RemoveAllImages()
        {
            // Pause sets _paused, so frames arriving later are stored but do not restart the timer
            // until Resume.
            this.Pause();
            this._images.Clear();
            this._controlIndexToHashMap.Clear();
        }

        private void OnAnimatedImageFramesAdded(Object sender, AnimatedImageFramesAddedEventArgs e)
        {
            // Frames requested for a control that has since been given another image or removed
            // carry an outdated hash or none in the map, and are dropped here.
            if (e.Tag is FrameTag tag
                && this._controlIndexToHashMap.TryGetValue(tag.ControlIndex, out var hash)
                && tag.Hash == hash
                )
            {
                if (this._images.ContainsKey(hash))
                {
                    this._images[hash].AddControl(tag.ControlIndex, tag.X, tag.Y);
                }
                else
                {
                    this._images[hash] = new AnimatedImage(e.Frames, tag.ControlIndex, tag.X, tag.Y);
                }
                this.StartTimer();
            }
        }

        public Boolean TryGetImage(Int32 controlIndex, out AnimatedImage image)
        {
            image = null;

            return this._controlIndexToHashMap.TryGetValue(controlIndex, out var hash) && this._images.TryGetValue(hash, out image);
        }

        private void OnTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            // Stopping during the tick and restarting at the end keeps a new tick from starting
            // while this one runs.
            this._paintTimer.Stop();

            if (this._images?.Values?.Count > 0)
            {
                foreach (var image in this._images.Values.ToList())
                {
                    // An image is repainted only when TryGetFrame yields a frame for the current
                    // time and RedrawImages has a subscriber.
                    if (image?.TryGetFrame(this._timeElapsed.TotalMilliseconds, out var result) != true
                        || this.RedrawImages is not { } handler)
                    {
                        continue;
                    }

                    Helpers.BeginInvoke(handler, this, new AnimatedImageListRedrawImagesEventArgs(image, result));
                }
            }

            this.StartTimer();
        }

        public event EventHandler<AnimatedImageListRedrawImagesEventArgs> RedrawImages;

        /// <summary>
        /// Passed through AnimatedImageManager as an opaque tag, so the frames handler knows which
        /// control, position and hash the frames were requested for.
        /// </summary>
        private class FrameTag
        {
            public Int32 ControlIndex { get; }

            public Int32 X { get; }

            public Int32 Y { get; }

            public UInt64 Hash { get; }

            public FrameTag(Int32 controlIndex, Int32 x, Int32 y, UInt64 hash)
                => (this.ControlIndex, this.X, this.Y, this.Hash) = (controlIndex, x, y, hash);
        }
    }

    public class AnimatedImageListRedrawImagesEventArgs : EventArgs
    {
        public BitmapImageFrame Frame { get; }

        public BitmapImageFormat ImageFormat { get; }

        public List<AnimatedImageControl> Controls { get; }

        public AnimatedImageListRedrawImagesEventArgs(AnimatedImage image, BitmapImageFrame frame)
        {
            this.Frame = frame;
            this.ImageFormat = image.ImageFormat;
            this.Controls = image.Controls;
        }
    }
}
