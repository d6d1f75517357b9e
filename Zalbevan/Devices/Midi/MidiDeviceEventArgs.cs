namespace Zalbevan.Midi
{
    using System;

    /// <summary>
    /// A MIDI message received from a device: a 3-byte short message or a whole SysEx message.
    /// </summary>
    public class MidiDeviceEventArgs : EventArgs
    {
        public MidiDeviceEventArgs(Byte[] data)
        {
            this.Data = data;
        }

        public Byte[] Data { get; }
    }
}
