/*
 * Connects the DeviceAdapter base to a MIDI device obtained from the native API. The constructor
 * parses input and output device ids from the connection data; DoConnect opens the device and
 * forwards every received short or long message as a data-received event. DoSend picks the long or
 * short send path from the first byte. If parsing fails, both ids stay -1, and connecting then
 * fails without opening anything.
 */
using System;
using Zalbevan.Midi;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public class MidiAdapter : DeviceAdapter
    {
        private IMidiDevice midiDevice;
        private readonly Int32 inputDeviceId = -1;
        private readonly Int32 outputDeviceId = -1;

        /// <summary>
        /// Splits the connection string on a single embedded separator character. Both ids are set
        /// only when the part count matches and the first two parts parse as integers; otherwise an
        /// error is traced and both ids keep their -1 initializers.
        /// </summary>
        public MidiAdapter(DeviceType deviceType, String deviceId, Object connectionData, INativeApi nativeApi) :
        base(deviceType, deviceId, nativeApi)
        {
            String obj = connectionData as String;
            Char[] array = new Char[EmbeddedData.GetIntValue(1)];
            array[EmbeddedData.GetIntValue(0)] = (Char)EmbeddedData.GetIntValue(232);
            var array2 = obj.SplitCsv(array);
            if (array2.Length == EmbeddedData.GetIntValue(9)
                && Int32.TryParse(array2[EmbeddedData.GetIntValue(0)], out Int32 value)
                && Int32.TryParse(array2[EmbeddedData.GetIntValue(1)], out Int32 value2))
            {
                this.inputDeviceId = value;
                this.outputDeviceId = value2;
                return;
            }
            String value3 = global::StringResources.Lookup(97037) + connectionData + global::StringResources.Lookup(97128);
            Tracer.Error(value3);
        }

        protected override Boolean DoConnect()
        {
            // Releases any device that is already open before opening a new one; if a device was
            // open, this also raises the disconnected event.
            this.DoDisconnect();
            if (this.inputDeviceId == -1)
            {
                return EmbeddedData.GetIntValue(0) != 0;
            }
            if (this.outputDeviceId == -1)
            {
                return EmbeddedData.GetIntValue(0) != 0;
            }
            this.midiDevice = this._nativeApi.GetMidiDevice();
            this.midiDevice.Open(this.inputDeviceId, this.outputDeviceId);
            this.midiDevice.ShortMessageReceived += this.OnShortMessageReceived;
            this.midiDevice.LongMessageReceived += this.OnLongMessageReceived;
            return EmbeddedData.GetIntValue(1) != 0;
        }

        /// <summary>
        /// Removes the handlers before closing and disposing the device. Clearing the field
        /// afterwards makes further calls return without raising another disconnected event.
        /// </summary>
        protected override Boolean DoDisconnect()
        {
            if (this.midiDevice != null)
            {
                this.midiDevice.ShortMessageReceived -= this.OnShortMessageReceived;
                this.midiDevice.LongMessageReceived -= this.OnLongMessageReceived;
                this.midiDevice.Close();
                this.midiDevice.Dispose();
                this.midiDevice = null;
                this.SendDeviceDisconnectedEvent();
            }
            return EmbeddedData.GetIntValue(1) != 0;
        }

        /// <summary>
        /// Sends nothing while no device is open or the data is shorter than the embedded minimum
        /// length. The first byte is compared with an embedded value to choose the long-message
        /// path.
        /// </summary>
        protected override Boolean DoSend(Byte[] data)
        {
            if (this.midiDevice != null && data.Length >= EmbeddedData.GetIntValue(13))
            {
                if (EmbeddedData.GetIntValue(86) == data[EmbeddedData.GetIntValue(0)])
                {
                    this.midiDevice.SendLongMessage(data);
                }
                else
                {
                    this.midiDevice.SendShortMessage(data);
                }
                return EmbeddedData.GetIntValue(1) != 0;
            }
            return EmbeddedData.GetIntValue(0) != 0;
        }

        /// <summary>
        /// Short and long messages are both forwarded unchanged through the same data-received
        /// event.
        /// </summary>
        private void OnShortMessageReceived(Object sender, MidiDeviceEventArgs e)
        {
            this.SendDataReceivedEvent(e.Data);
        }

        private void OnLongMessageReceived(Object sender, MidiDeviceEventArgs e)
        {
            this.SendDataReceivedEvent(e.Data);
        }
    }
}
