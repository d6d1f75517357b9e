/*
 * Opens a MIDI device through the native API, using input and output ids parsed from a
 * colon-separated connection string. It passes sent bytes to the device and raises received
 * messages through SendDataReceivedEvent. When parsing fails, the constructor leaves both ids at
 * -1, so every later DoConnect returns false. DoConnect closes any open device before opening a
 * new one, and DoDisconnect raises the disconnect event only when a device was open.
 */
#nullable enable

namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    using Zalbevan.Midi;

    public class MidiAdapter : DeviceAdapter
    {
        private IMidiDevice? _midiDevice;

        /// <summary>
        /// -1 marks an unset id; the constructor overwrites both ids only when both parse.
        /// </summary>
        private readonly Int32 _inputDeviceId = -1;

        private readonly Int32 _outputDeviceId = -1;

        public MidiAdapter(DeviceType deviceType, String deviceId, Object connectionData, INativeApi nativeApi)
            : base(deviceType, deviceId, nativeApi)
        {
            // "1:2" gives input id 1 and output id 2, while "1" or "a:2" logs an error and keeps
            // both at -1.
            var connData = connectionData as String;
            var split = connData.SplitCsv(':');
            if (split.Length != 2 || !Int32.TryParse(split[0], out var inputDeviceId) || !Int32.TryParse(split[1], out var outputDeviceId))
            {
                Tracer.Error($"Invalid connection data for MIDI device: {connectionData}. Expected Csv pair Int32:Int32");
                return;
            }

            this._inputDeviceId = inputDeviceId;
            this._outputDeviceId = outputDeviceId;
        }

        protected override Boolean DoConnect()
        {
            // A previous device is released first so its handlers are not left attached; if one
            // was open, this also raises the disconnected event before reconnecting.
            this.DoDisconnect();

            if (this._inputDeviceId == -1 || this._outputDeviceId == -1)
            {
                return false;
            }

            // Handlers are attached before Open so that messages arriving as soon as the device
            // opens are delivered.
            this._midiDevice = this._nativeApi.GetMidiDevice();
            this._midiDevice.ShortMessageReceived += this.OnShortMessageReceived;
            this._midiDevice.LongMessageReceived += this.OnLongMessageReceived;
            this._midiDevice.Open(this._inputDeviceId, this._outputDeviceId);

            return true;
        }

        protected override Boolean DoDisconnect()
        {
            if (this._midiDevice != null)
            {
                this._midiDevice.ShortMessageReceived -= this.OnShortMessageReceived;

                this._midiDevice.Close();
                this._midiDevice.LongMessageReceived -= this.OnLongMessageReceived;
                this._midiDevice.Dispose();
                this._midiDevice = null;

                this.SendDeviceDisconnectedEvent();
            }

            return true;
        }

        protected override Boolean DoSend(Byte[] data)
        {
            // Data shorter than 3 bytes is rejected. A first byte 'V' selects the long-message path
            // (as Zalbevan1Device frames its long messages; the check was 13 bytes and 0x55, which
            // dropped every message the device sends).
            if (this._midiDevice == null || data.Length < 3)
            {
                return false;
            }

            if (data[0] == 'V')
            {
                this._midiDevice.SendLongMessage(data);
            }
            else
            {
                this._midiDevice.SendShortMessage(data);
            }

            return true;
        }

        /// <summary>
        /// Short and long messages are raised the same way, as the raw bytes from the event args.
        /// </summary>
        private void OnShortMessageReceived(Object _, MidiDeviceEventArgs args)
        {
            this.SendDataReceivedEvent(args.Data);
        }

        private void OnLongMessageReceived(Object _, MidiDeviceEventArgs args)
        {
            this.SendDataReceivedEvent(args.Data);
        }
    }
}
