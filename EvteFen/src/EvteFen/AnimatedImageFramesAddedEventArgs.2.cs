/*
 * Event data carrying newly added animation frames and an untyped tag object passed along by
 * whoever raised the event.
 */
namespace EvteFen
{
    using System;

    public class AnimatedImageFramesAddedEventArgs : EventArgs
    {
        public AnimatedImageFrames Frames { get; }
        public Object Tag { get; }

        public AnimatedImageFramesAddedEventArgs(AnimatedImageFrames frames, Object tag)
        {
            this.Frames = frames;
            this.Tag = tag;
        }
    }
}
