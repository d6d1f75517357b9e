/*
 * Plays one sound through an AVAudioPlayer that is loaded from a file or a stream and then driven
 * by Play, Pause, Resume and Stop. Load must come first: until a player exists, GetPlaybackState
 * reports Error, and the playback methods then return false. Each load releases the previous
 * player and attaches OnPlaybackStopped to the new one's FinishedPlaying event. That handler
 * counts down _remainingLoops to restart playback or to raise PlaybackStopped. Most failures are
 * logged through Tracer and turned into a false result rather than thrown.
 */
using System;
using System.IO;
using AVFoundation;
using Foundation;
using Zalbevan;

namespace BeldaZo.Native
{
    public class SoundPlayer : INativeSoundPlayer, IDisposable
    {
        #region Events

        public event EventHandler<NativeSoundPlayerStoppedEventArgs> PlaybackStopped;

        #endregion

        #region Variables

        private object _tag;

        private AVAudioPlayer _player;

        /// <summary>
        /// Passes left before PlaybackStopped is raised. A negative value never reaches zero, so
        /// the sound loops until Stop is called.
        /// </summary>
        private Int32 _remainingLoops;

        private Boolean _disposed;

        #endregion

        #region Properties

        public Object Tag
        {
            get => this._tag;
            set => this._tag = value;
        }

        #endregion

        #region Constructors

        public SoundPlayer()
        {
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The device id is accepted for the interface, and loading goes through the path-only
        /// overload.
        /// </summary>
        public Boolean Load(String filePath, String outputDeviceId)
        {
            return this.Load(filePath);
        }

        public Boolean Load(String filePath)
        {
            Boolean result;
            try
            {
                var fileExtension = Path.GetExtension(filePath);

                // A missing file returns false before ReleasePlayer, so any player already loaded
                // stays in place.
                if (!File.Exists(filePath))
                {
                    Tracer.Error($"The file does not exist: {filePath}");
                    result = false;
                }
                else
                {
                    // Detaches and disposes the old player before replacing it, so its finish
                    // event no longer reaches this instance.
                    this.ReleasePlayer();
                    var url = NSUrl.FromFilename(filePath);
                    this._player = new AVAudioPlayer(url, fileExtension, out var error);
                    // A load error is thrown only to reach the catch below, which logs it and
                    // returns false.
                    if (error != null)
                    {
                        throw new Exception();
                    }

                    this._player.FinishedPlaying += this.OnPlaybackStopped;
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex);
                result = false;
            }

            return result;
        }

        public Boolean Load(Stream stream, NativeSoundPlayerFileFormat fileFormat)
        {
            // Thrown outside the try, so a null stream reaches the caller instead of producing
            // false.
            if (stream == null)
            {
                throw new ArgumentNullException($"{nameof(stream)} is null.");
            }

            try
            {
                this.ReleasePlayer();
                // The format's display name is passed to the player as the file type hint.
                this._player = new AVAudioPlayer(NSData.FromStream(stream), fileFormat.GetDisplayName(), out var error);
                if (error != null)
                {
                    throw new Exception();
                }

                this._player.FinishedPlaying += this.OnPlaybackStopped;
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(SoundPlayer)}.{nameof(this.Load)}().");
                return false;
            }
        }

        public NativeSoundPlayerPlaybackState GetPlaybackState()
        {
            if (this._player == null)
            {
                return NativeSoundPlayerPlaybackState.Error;
            }

            if (this._player.Playing)
            {
                return NativeSoundPlayerPlaybackState.Playing;
            }
            // With the player not running, a position past zero counts as Paused, and zero counts
            // as Stopped. Stop relies on this by resetting the position to 0.
            if (this._player.CurrentTime > 0)
            {
                return NativeSoundPlayerPlaybackState.Paused;
            }
            return NativeSoundPlayerPlaybackState.Stopped;
        }

        public Boolean Play()
        {
            return this.Play(1, 1.0f, null);
        }

        public Boolean Play(Int32 numberOfLoops)
        {
            return this.Play(numberOfLoops, 1.0f, null);
        }

        public Boolean Play(Single volume, String outputDeviceId)
        {
            // The volume is forwarded, and no output device is passed on.
            return this.Play(1, volume, null);
        }

        public Boolean PlayLooping()
        {
            // -1 loops is never decremented by OnPlaybackStopped, so playback repeats
            // indefinitely.
            return this.Play(-1, 1.0f, null);
        }

        public Boolean PlayLooping(Single volume, String outputDeviceId)
        {
            return this.Play(-1, volume, null);
        }

        public Boolean Play(Int32 numberOfLoops, Single volume, String outputDevice)
        {
            Boolean result;
            try
            {
                // Only starts from Stopped. Calling it while playing or paused returns false, and
                // so does calling it before any load, when the state is Error.
                if (this.GetPlaybackState() == NativeSoundPlayerPlaybackState.Stopped)
                {
                    // Playing once is 1. For example, 3 gives three passes: the finish handler
                    // lowers it 3→2→1→0 and raises the event on the last.
                    this._remainingLoops = numberOfLoops;
                    this._player.Play();
                    this._player.CurrentTime = 0;
                    this._player.SetVolume(volume, 0);
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex);
                result = false;
            }

            return result;
        }

        public Boolean Pause()
        {
            Boolean result;
            try
            {
                if (this.GetPlaybackState() == NativeSoundPlayerPlaybackState.Playing)
                {
                    this._player.Pause();
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex);
                result = false;
            }

            return result;
        }

        public Boolean Resume()
        {
            Boolean result;
            try
            {
                if (this.GetPlaybackState() == NativeSoundPlayerPlaybackState.Paused)
                {
                    this._player.Play();
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex);
                result = false;
            }

            return result;
        }

        public Boolean Stop()
        {
            Boolean result;
            try
            {
                // Rewinding after stopping makes GetPlaybackState report Stopped, so a later Play
                // is accepted.
                if (this.GetPlaybackState() == NativeSoundPlayerPlaybackState.Playing
                    || this.GetPlaybackState() == NativeSoundPlayerPlaybackState.Paused)
                {
                    this._player.Stop();
                    this._player.CurrentTime = 0;
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex);
                result = false;
            }

            return result;
        }

        public Boolean SetVolume(Single volume)
        {
            // Thrown outside the try, so an out-of-range value reaches the caller. A failure
            // inside, such as calling before any load when _player is null, returns false.
            if (volume is < 0.0f or > 1.0f)
            {
                throw new ArgumentOutOfRangeException(nameof(volume), @"Volume must be between 0.0 and 1.0.");
            }

            try
            {
                this._player.SetVolume(volume, 0);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex);
                return false;
            }
        }

        private void ReleasePlayer()
        {
            if (this._player != null)
            {
                this._player.FinishedPlaying -= this.OnPlaybackStopped;
                this._player.Stop();
                this._player.Dispose();
                this._player = null;
            }
        }

        #endregion

        #region Value event handlers

        /// <summary>
        /// Runs each time the player reaches the end of the sound. A count of 0 at entry is not
        /// decremented and raises the event at once. A negative count skips both branches' counting
        /// and restarts playback.
        /// </summary>
        private void OnPlaybackStopped(Object sender, AVStatusEventArgs e)
        {
            try
            {
                if (this._remainingLoops > 0)
                {
                    this._remainingLoops--;
                }

                if (this._remainingLoops == 0)
                {
                    var handler = this.PlaybackStopped;
                    if (handler != null)
                    {
                        // The event carries Tag so listeners can tell which sound stopped, and it
                        // is raised through Helpers.BeginInvoke.
                        Helpers.BeginInvoke(handler, this, new NativeSoundPlayerStoppedEventArgs(this.Tag, null));
                    }
                }
                else
                {
                    this._player.CurrentTime = 0;
                    this._player.Play();
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex);
            }
        }

        #endregion

        #region IDisposable interface

        /// <summary>
        /// The _disposed flag makes repeated calls do nothing. The player is only released when
        /// called with disposing true.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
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

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
