/*
 * Keeps animated images shown on controls on one shared clock and asks listeners to redraw each
 * image's current frame. AddImage records which image hash a control wants and requests frames
 * from the AnimatedImageManager, tagging the request with the control and its position. The frames
 * come back through the manager's FramesAdded event, either at once or later from a background
 * task, and are stored once per hash together with every control that shows that image. A timer
 * that fires every MinimumFrameDuration milliseconds picks each stored image's current frame and
 * raises RedrawImages. StartPaused must be called to subscribe to both events before frames are
 * accepted or ticks are handled, and Stop unsubscribes and forgets all images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace EvteFen
{
    /// <summary>
    /// Carries one image's frame to RedrawImages handlers together with that image's format and the
    /// controls it is shown on, so a single event redraws every control that shares the image.
    /// </summary>
    public class AnimatedImageListRedrawImagesEventArgs : EventArgs
    {
        private readonly BitmapImageFrame frame;
        private readonly BitmapImageFormat imageFormat;
        private readonly List<AnimatedImageControl> controls;

        public BitmapImageFrame Frame => this.frame;

        public BitmapImageFormat ImageFormat => this.imageFormat;

        public List<AnimatedImageControl> Controls => this.controls;

        public AnimatedImageListRedrawImagesEventArgs(AnimatedImage image, BitmapImageFrame frame)
        {
            this.frame = frame;
            this.imageFormat = image.ImageFormat;
            this.controls = image.Controls;
        }
    }

    public sealed class AnimatedImageList : IDisposable
    {
        private readonly AnimatedImageManager animatedImageManager;
        private readonly BitmapImageFormat imageFormat;
        /// <summary>
        /// One entry per distinct image hash, so controls showing the same image share one
        /// AnimatedImage.
        /// </summary>
        private readonly Dictionary<ulong, AnimatedImage> hashImages = new Dictionary<ulong, AnimatedImage>();
        /// <summary>
        /// Maps each control to the hash it asked for last. It is written before any frames arrive,
        /// so it also marks which pending frame results are still wanted.
        /// </summary>
        private readonly Dictionary<Int32, ulong> controlImages = new Dictionary<int, ulong>();
        private readonly System.Timers.Timer timer = new System.Timers.Timer(AnimatedImageFrames.MinimumFrameDuration);
        private readonly TimeElapsed timeElapsed = new TimeElapsed();
        private bool isPaused;

        public event EventHandler<AnimatedImageListRedrawImagesEventArgs> RedrawImages;

        public AnimatedImageList(AnimatedImageManager animatedImageManager, BitmapImageFormat imageFormat)
        {
            this.animatedImageManager = animatedImageManager;
            this.imageFormat = imageFormat;
        }

        public void Dispose()
        {
            this.timer.Dispose();
        }

        public void StartPaused()
        {
            this.animatedImageManager.FramesAdded += this.OnAnimatedImageFramesAdded;
            this.timer.Elapsed += this.OnTimerElapsed;
            this.StartTimer();
        }

        public void Stop()
        {
            this.timer.Stop();
            this.timer.Elapsed -= this.OnTimerElapsed;
            this.animatedImageManager.FramesAdded -= this.OnAnimatedImageFramesAdded;
            this.hashImages.Clear();
            this.controlImages.Clear();
        }

        public void Pause()
        {
            this.isPaused = true;
            this.timer.Stop();
        }

        public void Resume()
        {
            this.isPaused = false;
            this.StartTimer();
        }

        private void StartTimer()
        {
            // Starts only when not paused and at least one image has frames, so ticks stop while
            // nothing is animating. OnTimerElapsed calls this again to schedule the next tick.
            if (!this.isPaused && this.hashImages.Values?.Count > 0)
            {
                this.timer.Start();
            }
        }

        public void AddImage(BitmapImage image, Int32 width, Int32 height, Int32 controlIndex, Int32 x, Int32 y)
        {
            image.CheckNullArgument(nameof(image));

            var imageHash = AnimatedImage.GetHash(image.GetKnuthHash(), width, height);

            if ((this.controlImages.TryGetValue(controlIndex, out var oldImageHash)) && (oldImageHash == imageHash))
            {
                // Same image already at that control.
                return;
            }
            // Recorded before frames are requested, because the manager may raise FramesAdded
            // synchronously inside AddFrames, and the handler accepts only tags whose hash matches
            // this entry.
            this.controlImages[controlIndex] = imageHash;
            this.animatedImageManager.AddFrames(image, this.imageFormat, width, height, new FrameTag(controlIndex, x, y, imageHash));
        }

        public void RemoveImage(Int32 controlIndex)
        {
            if (this.controlImages.TryGetValue(controlIndex, out var imageHash))
            {
                if (this.hashImages.TryGetValue(imageHash, out var image))
                {
                    image.RemoveControl(controlIndex);
                    if (!image.HasControls())
                    {
                        this.hashImages.Remove(imageHash);
                    }
                }
                // Once the control entry is gone, any frames still being built for this control
                // are ignored when they arrive.
                this.controlImages.Remove(controlIndex);
            }
        }

        public void RemoveAllImages()
        {
            // Pausing sets isPaused, so images added afterwards stay still until Resume is called.
            this.Pause();
            this.controlImages.Clear();
            this.hashImages.Clear();
        }

        private class FrameTag
        {
            public Int32 ControlIndex { get; }
            public Int32 X { get; }
            public Int32 Y { get; }
            public ulong Hash { get; }

            public FrameTag(Int32 controlIndex, Int32 x, Int32 y, ulong hash)
            {
                this.ControlIndex = controlIndex;
                this.X = x;
                this.Y = y;
                this.Hash = hash;
            }
        }

        private void OnAnimatedImageFramesAdded(object sender, AnimatedImageFramesAddedEventArgs eventArgs)
        {
            // This may run on the manager's background task. Results for a control that has since
            // been removed, or given a different image, fail these checks and are dropped.
            if ((eventArgs.Tag is FrameTag tag) && (this.controlImages.TryGetValue(tag.ControlIndex, out var hashImage)))
            {
                if (tag.Hash == hashImage)
                {
                    if (this.hashImages.ContainsKey(hashImage))
                    {
                        this.hashImages[hashImage].AddControl(tag.ControlIndex, tag.X, tag.Y);
                    }
                    else
                    {
                        this.hashImages[hashImage] = new AnimatedImage(eventArgs.Frames, tag.ControlIndex, tag.X, tag.Y);
                    }
                    this.StartTimer();
                }
            }
        }

        public bool TryGetImage(Int32 controlIndex, out AnimatedImage image)
        {
            image = null;
            if (this.controlImages.TryGetValue(controlIndex, out var imageHash))
            {
                return this.hashImages.TryGetValue(imageHash, out image);
            }
            return false;
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs eventArgs)
        {
            // The timer is stopped while frames are dispatched and restarted at the end, so a slow
            // pass never overlaps the next tick.
            this.timer.Stop();

            if (this.hashImages.Values?.Count > 0)
            {
                // Iterates a copy, so a change to the dictionary during the pass cannot break the
                // loop.
                foreach (var animatedImage in this.hashImages.Values.ToList())
                {
                    if (animatedImage == null)
                    {
                        continue;
                    }

                    // Every image is timed against the single clock created with this list, so all
                    // images loop from a common origin.
                    if (!animatedImage.TryGetFrame((Int64)this.timeElapsed.TotalMilliseconds, out var frame))
                    {
                        continue;
                    }

                    var redrawImages = this.RedrawImages;
                    if (redrawImages == null)
                    {
                        continue;
                    }

                    Helpers.BeginInvoke(redrawImages, this, new AnimatedImageListRedrawImagesEventArgs(animatedImage, frame));
                }
            }
            this.StartTimer();
        }
    }
}
