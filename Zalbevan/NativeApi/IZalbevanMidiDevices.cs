namespace Zalbevan.Midi
{
    using System;

    /// <summary>
    /// The MIDI ports of the product's MIDI devices, by index.
    /// </summary>
    public interface IZalbevanMidiDevices
    {
        Int32 GetFirstInputDeviceIndex();

        Int32 GetFirstOutputDeviceIndex();

        Int32[] GetInputDeviceIndexes();

        Int32[] GetOutputDeviceIndexes();

        String[] GetInputDeviceNames();

        String[] GetOutputDeviceNames();
    }

    /// <summary>
    /// One opened pair of MIDI input and output ports.
    /// </summary>
    public interface IMidiDevice : IDisposable
    {
        event EventHandler<MidiDeviceEventArgs> ShortMessageReceived;

        event EventHandler<MidiDeviceEventArgs> LongMessageReceived;

        void Open(Int32 inDeviceIndex, Int32 outDeviceIndex);

        void Close();

        /// <summary>A three-byte channel message.</summary>
        void SendShortMessage(Byte[] data);

        /// <summary>A system-exclusive message, F0 ... F7.</summary>
        void SendLongMessage(Byte[] data);
    }
}
