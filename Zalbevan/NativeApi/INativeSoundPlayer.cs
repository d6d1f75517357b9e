/*
 * Declares a sound player that takes one sound through a Load overload (a file path, optionally
 * with an output device, or a stream with its format) and then plays, pauses, resumes or stops it.
 * GetPlaybackState reports one of four states, and PlaybackStopped carries the player's Tag and,
 * on failure, an exception. The enums, format hint and device info are the values these calls
 * exchange.
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>
    /// Plays one sound, from a file or a stream, once, several times or looping.
    /// </summary>
    public interface INativeSoundPlayer : IDisposable
    {
        event EventHandler<NativeSoundPlayerStoppedEventArgs> PlaybackStopped;

        /// <summary>The caller's own object, passed back in PlaybackStopped.</summary>
        Object Tag { get; set; }

        Boolean Load(String filePath);

        Boolean Load(String filePath, String outputDeviceId);

        /// <summary>
        /// Unlike the path overloads, the stream overload is given the format explicitly;
        /// GetDisplayName below turns that format into the type hint.
        /// </summary>
        Boolean Load(Stream stream, NativeSoundPlayerFileFormat fileFormat);

        NativeSoundPlayerPlaybackState GetPlaybackState();

        Boolean Play();

        Boolean Play(Int32 numberOfLoops);

        Boolean Play(Single volume, String outputDeviceId);

        Boolean Play(Int32 numberOfLoops, Single volume, String outputDevice);

        Boolean PlayLooping();

        Boolean PlayLooping(Single volume, String outputDeviceId);

        Boolean Pause();

        Boolean Resume();

        Boolean Stop();

        Boolean SetVolume(Single volume);
    }

    public enum NativeSoundPlayerPlaybackState
    {
        Stopped,
        Playing,
        Paused,
        Error
    }

    public enum NativeSoundPlayerFileFormat
    {
        Wav,
        Mp3
    }

    /// <summary>
    /// Only Mp3 maps to "public.mp3"; every other value, Wav included, gets the waveform
    /// identifier.
    /// </summary>
    public static class NativeSoundPlayerFileFormatExtensions
    {
        /// <summary>The file type's uniform type identifier, the hint the audio player takes.</summary>
        public static String GetDisplayName(this NativeSoundPlayerFileFormat fileFormat)
            => fileFormat == NativeSoundPlayerFileFormat.Mp3 ? "public.mp3" : "com.microsoft.waveform-audio";
    }

    /// <summary>
    /// Tag is whatever the caller stored in the player's Tag, so one handler can tell several
    /// players apart.
    /// </summary>
    public class NativeSoundPlayerStoppedEventArgs : EventArgs
    {
        public NativeSoundPlayerStoppedEventArgs(Object tag, Exception exception)
        {
            this.Tag = tag;
            this.Exception = exception;
        }

        public Object Tag { get; }

        /// <summary>Null when the sound ended normally.</summary>
        public Exception Exception { get; }
    }

    /// <summary>
    /// Pairs an output device's id with the name shown to the user.
    /// </summary>
    public class SoundDeviceInfo
    {
        public SoundDeviceInfo(String id, String name)
        {
            this.Id = id;
            this.Name = name;
        }

        public String Id { get; }

        public String Name { get; }
    }
}
