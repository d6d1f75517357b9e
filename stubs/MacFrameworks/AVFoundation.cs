// Stand-in for Apple's AVFoundation framework (.NET for macOS binding): the audio player. No sound is
// made: playing, pausing and stopping are kept in MacHost's record, and a sound ends after its length
// (read from a WAV file's header; other formats end at once).
namespace AVFoundation
{
    using System;
    using System.IO;
    using System.Threading;

    using Foundation;

    using MacFrameworks;

    public class AVStatusEventArgs : EventArgs
    {
        public AVStatusEventArgs(Boolean status) => this.Status = status;

        public Boolean Status { get; }
    }

    public class AVAudioPlayer : NSObject
    {
        private readonly String _name;

        private readonly Double _duration;

        private readonly Object _lock = new Object();

        private Timer _timer;

        private DateTime _startedAt;

        private Double _currentTime;

        public AVAudioPlayer(NSUrl url, String fileTypeHint, out NSError outError)
            : this(url.Path, File.Exists(url.Path) ? File.ReadAllBytes(url.Path) : null, out outError)
        {
        }

        public AVAudioPlayer(NSData data, String fileTypeHint, out NSError outError)
            : this("data:" + fileTypeHint, data.ToArray(), out outError)
        {
        }

        private AVAudioPlayer(String name, Byte[] bytes, out NSError outError)
        {
            this._name = name;
            if (bytes == null || bytes.Length == 0)
            {
                outError = new NSError("The sound could not be read.");
                return;
            }

            outError = null;
            this._duration = GetWaveDuration(bytes);
        }

        public event EventHandler<AVStatusEventArgs> FinishedPlaying;

        public Boolean Playing { get; private set; }

        public Single Volume { get; set; } = 1;

        public Double Duration => this._duration;

        public Double CurrentTime
        {
            get
            {
                lock (this._lock)
                {
                    return this.Playing ? this._currentTime + (DateTime.UtcNow - this._startedAt).TotalSeconds : this._currentTime;
                }
            }
            // Setting the position does not reschedule the end timer started by Play, so during
            // playback FinishedPlaying still arrives at the time first scheduled; in AVFoundation,
            // setting currentTime moves the playback position and so also when the sound ends.
            set
            {
                lock (this._lock)
                {
                    this._currentTime = value;
                    this._startedAt = DateTime.UtcNow;
                }
            }
        }

        public Boolean Play()
        {
            lock (this._lock)
            {
                this.Playing = true;
                this._startedAt = DateTime.UtcNow;
                var remaining = Math.Max(0, this._duration - this._currentTime);
                this._timer?.Dispose();
                this._timer = new Timer(_ => this.Finish(), null, TimeSpan.FromSeconds(remaining), Timeout.InfiniteTimeSpan);
            }

            MacHost.Record("AVAudioPlayer.Play", $"{Path.GetFileName(this._name)} volume={this.Volume:0.##}");
            return true;
        }

        public void Pause()
        {
            lock (this._lock)
            {
                this._currentTime = this.CurrentTime;
                this.Playing = false;
                this._timer?.Dispose();
            }

            MacHost.Record("AVAudioPlayer.Pause", Path.GetFileName(this._name));
        }

        /// <summary>
        /// Unlike Pause, Stop does not add the elapsed time to the position, so afterwards
        /// CurrentTime and the next Play start from where the last Play began; AVFoundation's stop
        /// keeps the position reached, and a later play resumes there.
        /// </summary>
        public void Stop()
        {
            lock (this._lock)
            {
                this.Playing = false;
                this._timer?.Dispose();
            }

            MacHost.Record("AVAudioPlayer.Stop", Path.GetFileName(this._name));
        }

        /// <summary>
        /// The fade duration is ignored and the volume changes at once; AVFoundation moves the
        /// volume to the new value over fadeDuration seconds.
        /// </summary>
        public void SetVolume(Single volume, Double fadeDuration) => this.Volume = volume;

        private void Finish()
        {
            lock (this._lock)
            {
                if (!this.Playing)
                {
                    return;
                }

                this.Playing = false;
                this._currentTime = 0;
            }

            MacHost.Record("AVAudioPlayer.Finished", Path.GetFileName(this._name));
            MacHost.BeginInvokeOnMainThread(() => this.FinishedPlaying?.Invoke(this, new AVStatusEventArgs(true)));
        }

        /// <summary>The length of a RIFF/WAVE sound in seconds: data size over byte rate; 0 for other formats.</summary>
        private static Double GetWaveDuration(Byte[] bytes)
        {
            if (bytes.Length < 44 || bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F')
            {
                return 0;
            }

            var byteRate = 0;
            for (var offset = 12; offset + 8 <= bytes.Length;)
            {
                var id = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
                var size = BitConverter.ToInt32(bytes, offset + 4);
                if (id == "fmt ")
                {
                    byteRate = BitConverter.ToInt32(bytes, offset + 16);
                }
                else if (id == "data" && byteRate > 0)
                {
                    return (Double)size / byteRate;
                }

                offset += 8 + size + (size & 1);
            }

            return 0;
        }

        protected override void Dispose(Boolean disposing) => this._timer?.Dispose();
    }
}
