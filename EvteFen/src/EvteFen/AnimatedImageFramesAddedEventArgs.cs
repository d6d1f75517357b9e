/*
 * Carries a newly built set of animation frames to event handlers, along with a tag object that
 * this class stores but never reads.
 */
namespace EvteFen
{
	using System;

	public class AnimatedImageFramesAddedEventArgs : EventArgs
	{
		private readonly AnimatedImageFrames _imageFrames;

		private readonly object _tag;

		public AnimatedImageFrames Frames => this._imageFrames;

		public object Tag => this._tag;

		public AnimatedImageFramesAddedEventArgs(AnimatedImageFrames frames, object tag)
		{
			this._imageFrames = frames;
			this._tag = tag;
		}
	}
}
