/*
 * Wraps an AVAudioPlayer to play sound from a file or a stream, with pause, resume, stop, volume
 * and loop counting. Each Load releases any earlier native player, builds a new one and subscribes
 * to FinishedPlaying. Play, Pause, Resume and Stop first consult GetPlaybackState, which works the
 * state out from the native player's Playing flag and CurrentTime. Play stores the loop count in
 * _loopCounter, and OnPlaybackStopped reads it when a pass ends to decide whether to restart or
 * raise PlaybackStopped. Load must succeed before the playback calls can return true: with no
 * player, Play hits a null reference, logs it and returns false.
 */
using System;
using System.IO;
using System.Threading;
using AVFoundation;
using Foundation;
using Zalbevan;

namespace BeldaZo.Native
{
    public class SoundPlayer : INativeSoundPlayer, IDisposable
    {
        /// <summary>
        /// Backing delegate for PlaybackStopped. The accessors below change it with
        /// compare-exchange loops, and OnPlaybackStopped reads it once into a local before raising
        /// it.
        /// </summary>
        private EventHandler<NativeSoundPlayerStoppedEventArgs> _playbackStopped;

        private object _tag;

        // native instance of sound player
        private AVAudioPlayer _player;

        // indicates number of loops setting
        private int _loopCounter;

        // C# implementation of IDisposable
        private Boolean _disposed;

        /// <inheritdoc/>
        public event EventHandler<NativeSoundPlayerStoppedEventArgs> PlaybackStopped
        {
            // thread-safe event handling
            add
            {
                // Combines the handler with a snapshot of the field. CompareExchange stores the
                // result only if the field still equals that snapshot; otherwise it returns the
                // newer value and the loop retries, so a handler added at the same moment on
                // another thread is not overwritten.
                EventHandler<NativeSoundPlayerStoppedEventArgs> expected, value2;
                var newValue = this._playbackStopped;

                do
                {
                    expected = newValue;
                    value2 = (EventHandler<NativeSoundPlayerStoppedEventArgs>)Delegate.Combine(expected, value);
                    newValue = Interlocked.CompareExchange(ref this._playbackStopped, value2, expected);
                }
                while ((object)newValue != (object)expected);
            }
            // Works like add, but uses Delegate.Remove against the latest snapshot.
            remove
            {
                EventHandler<NativeSoundPlayerStoppedEventArgs> expected, value2;
                var newValue = this._playbackStopped;

                do
                {
                    expected = newValue;
                    value2 = (EventHandler<NativeSoundPlayerStoppedEventArgs>)Delegate.Remove(expected, value);
                    newValue = Interlocked.CompareExchange(ref this._playbackStopped, value2, expected);
                }
                while ((object)newValue != (object)expected);
            }
        }

        // metadata object getter and setter
        public object Tag { get => this._tag; set => this._tag = value; }

        public SoundPlayer() { }

        /// <summary>
        /// The output device id is not passed on, so this behaves exactly like Load(filePath).
        /// </summary>
        public bool Load(string filePath, string outputDeviceId)
        {
            return this.Load(filePath);
        }

        public bool Load(string filePath)
        {
            try
            {
                // Includes the leading dot, for example ".wav", and is passed to AVAudioPlayer as
                // the file type hint.
                var fileType = Path.GetExtension(filePath);

                if (File.Exists(filePath) == false)
                {
                    Tracer.Error($"Audio file not found: {filePath}");
                    return false;
                }

                // The path is turned into a file URL, so spaces and other
                // reserved characters survive.
                var url = NSUrl.FromFilename(filePath);

                // release the previous native player so it stops and no longer reports back
                this.ReleasePlayer();

                // configures audio system for playback of local file
                this._player = new AVAudioPlayer(url, fileType, out var error);

                // A native init error becomes an exception, so the catch below logs it and the
                // method returns false.
                if (error != null)
                {
                    throw new Exception();
                }

                // event that is fired when the file has finished playing
                this._player.FinishedPlaying += this.OnPlaybackStopped;

                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Failed to load");

                return false;
            }
        }

        /// <summary>
        /// Unlike the path overload, which returns false for a missing file, a null stream throws
        /// to the caller. The whole stream is read into NSData, and the format's display name
        /// serves as the type hint.
        /// </summary>
        public bool Load(Stream stream, NativeSoundPlayerFileFormat fileFormat)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            try
            {
                this.ReleasePlayer();

                // configures audio system for playback of stream
                this._player = new AVAudioPlayer(
                    NSData.FromStream(stream),
                    fileFormat.GetDisplayName(),
                    out var error
                );

                if (error != null)
                {
                    throw new Exception();
                }

                // event that is fired when the file has finished playing
                this._player.FinishedPlaying += this.OnPlaybackStopped;

                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Failed to load");

                return false;
            }
        }

        /// <summary>
        /// A player that is not playing but has CurrentTime &gt; 0 counts as paused. For example,
        /// pausing at 2.5 s gives Paused, while Stop resets the time to 0, which gives Stopped.
        /// </summary>
        public NativeSoundPlayerPlaybackState GetPlaybackState()
        {
            if (this._player == null)
            {
                return NativeSoundPlayerPlaybackState.Stopped;
            }

            if (this._player.Playing)
            {
                return NativeSoundPlayerPlaybackState.Playing;
            }

            if (this._player.CurrentTime > 0)
            {
                return NativeSoundPlayerPlaybackState.Paused;
            }

            return NativeSoundPlayerPlaybackState.Stopped;
        }

        /// <summary>
        /// One loop means a single pass: OnPlaybackStopped decrements 1 to 0 and then raises
        /// PlaybackStopped.
        /// </summary>
        public bool Play()
        {
            return this.Play(1, 1.0f, null);
        }

        public bool Play(int numberOfLoops)
        {
            return this.Play(numberOfLoops, 1.0f, null);
        }

        /// <summary>
        /// The volume is forwarded, but the device id is dropped.
        /// </summary>
        public bool Play(float volume, string outputDeviceId)
        {
            return this.Play(1, volume, null);
        }

        /// <summary>
        /// -1 never reaches zero, because the counter is only decremented while positive, so
        /// playback repeats until Stop or a new Load.
        /// </summary>
        public bool PlayLooping()
        {
            return this.Play(-1, 1.0f, null);
        }

        public bool PlayLooping(float volume, string outputDeviceId)
        {
            return this.Play(-1, volume, null);
        }

        /// <summary>
        /// Refuses when the player is playing or paused; use Resume for paused playback. A count of
        /// 0 behaves like 1: after the pass the counter is neither &gt; 0 nor != 0, so the event
        /// fires.
        /// </summary>
        public bool Play(int numberOfLoops, float volume, string outputDevice)
        {
            try
            {
                if (this.GetPlaybackState() != NativeSoundPlayerPlaybackState.Stopped)
                {
                    return false;
                }

                this._loopCounter = numberOfLoops;
                this._player.CurrentTime = 0;
                // A fade duration of 0 applies the volume at once. Unlike SetVolume, Play does not
                // range-check the volume.
                this._player.SetVolume(volume, 0);

                this._player.Play();

                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Failed to play");

                return false;
            }
        }

        /// <summary>
        /// Only succeeds from the Playing state. The position is kept, so GetPlaybackState then
        /// reports Paused.
        /// </summary>
        public bool Pause()
        {
            try
            {
                if (this.GetPlaybackState() != NativeSoundPlayerPlaybackState.Playing)
                {
                    return false;
                }

                this._player.Pause();

                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Failed to pause");

                return false;
            }
        }

        /// <summary>
        /// Continues from the paused CurrentTime without resetting _loopCounter.
        /// </summary>
        public bool Resume()
        {
            try
            {
                if (this.GetPlaybackState() != NativeSoundPlayerPlaybackState.Paused)
                {
                    return false;
                }

                this._player.Play();

                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Failed to resume");

                return false;
            }
        }

        public bool Stop()
        {
            try
            {
                if (this.GetPlaybackState() == NativeSoundPlayerPlaybackState.Stopped)
                {
                    return false;
                }

                this._player.Stop();

                // Rewinding to 0 makes GetPlaybackState report Stopped rather than Paused, which
                // lets Play start again.
                this._player.CurrentTime = 0;

                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Failed to stop");

                return false;
            }
        }

        public bool SetVolume(float volume)
        {
            // Validated outside the try, so an out-of-range value reaches the caller as an
            // exception. A missing player is instead caught and yields false.
            if ((volume < 0.0f) || (volume > 1.0f))
            {
                throw new ArgumentOutOfRangeException(nameof(volume));
            }

            try
            {
                this._player.SetVolume(volume, 0);

                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e);

                return false;
            }
        }

        private void ReleasePlayer()
        {
            if (this._player != null)
            {
                // Unsubscribing before Stop and Dispose keeps the old player from calling
                // OnPlaybackStopped once it has been replaced.
                this._player.FinishedPlaying -= this.OnPlaybackStopped;
                this._player.Stop();
                this._player.Dispose();
                this._player = null;
            }
        }

        // stop and play the file from beginning
        private void OnPlaybackStopped(object sender, AVStatusEventArgs statusEventArgs)
        {
            try
            {
                // track number of loops if playback setting is positive number
                if (this._loopCounter > 0)
                {
                    this._loopCounter--;
                }

                // check if more loops remain
                if (this._loopCounter != 0)
                {
                    // continue playback from the beginning
                    this._player.CurrentTime = 0;

                    this._player.Play();
                }
                else
                {
                    // Copying the delegate first means a handler removed between the null check
                    // and the call cannot leave it null. The event carries Tag so handlers can
                    // tell players apart.
                    var playbackStopped = this._playbackStopped;
                    if (playbackStopped != null)
                    {
                        Helpers.BeginInvoke(playbackStopped, this, new NativeSoundPlayerStoppedEventArgs(this.Tag, null));
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e);
            }
        }

        // C# IDisposable implementation
        protected virtual void Dispose(Boolean disposing)
        {
            // The _disposed flag makes repeated Dispose calls no-ops, and the native player is
            // only touched on the disposing path.
            if (!this._disposed)
            {
                if (disposing)
                {
                    if (this._player != null)
                    {
                        this._player.Dispose();
                        this._player = null;
                    }
                }

                this._disposed = true;
            }
        }

        // C# IDisposable implementation
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
