/*
 * Connects to one CoreMIDI input device and one output device, both chosen by index, using a
 * MidiClient supplied by the caller. Open clears any previous connection through Close, then
 * Connect creates the input port, subscribes to it, resolves the input source and connects it, and
 * then creates the output port and resolves its destination. Incoming packets are split into
 * 3-byte short messages or passed whole as SysEx through the two events. The send methods write
 * one packet to the output destination and throw on any non-Ok status. Dispose runs Close and then
 * disposes the ports and endpoints it held.
 */
namespace BeldaZo.Midi
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using CoreMidi;
    using BeldaZo.Bluetooth;

    public class MidiDeviceMac : Zalbevan.Midi.IMidiDevice, IDisposable
    {
        /// <summary>
        /// Owned by the caller: it is only used to create ports and is never disposed here.
        /// </summary>
        private MidiClient _midiClient;

        /// <summary>
        /// Ports and endpoints are assigned by Connect and set back to null by Close; the send
        /// methods need _portOut and _endpointOut to be set.
        /// </summary>
        private MidiPort _portIn;
        private MidiPort _portOut;
        private MidiEndpoint _endpointIn;
        private MidiEndpoint _endpointOut;

        private Int32 _inDeviceIndex;
        private Int32 _outDeviceIndex;

        /// <summary>
        /// ShortMessageReceived carries one 3-byte slice per message; LongMessageReceived carries
        /// the whole packet buffer when a SysEx start byte is found.
        /// </summary>
        public event EventHandler<Zalbevan.Midi.MidiDeviceEventArgs> ShortMessageReceived;
        public event EventHandler<Zalbevan.Midi.MidiDeviceEventArgs> LongMessageReceived;

        private Boolean _disposed;

        public MidiDeviceMac(MidiClient client)
        {
            this._midiClient = client;
        }

        /// <summary>
        /// The indices are stored before Close runs, and Connect reads them back from the fields.
        /// If Connect throws partway, the fields it already assigned stay set until the next Close
        /// or Open.
        /// </summary>
        public void Open(int inDeviceIndex, int outDeviceIndex)
        {
            this._inDeviceIndex = inDeviceIndex;
            this._outDeviceIndex = outDeviceIndex;

            this.Close();

            this.Connect(this._inDeviceIndex, this._outDeviceIndex);
        }

        /// <summary>
        /// Calling this on a fresh instance does nothing, because every field is still null.
        /// </summary>
        public void Close()
        {
            if (this._endpointIn != null)
            {
                this._portIn?.Disconnect(this._endpointIn);
            }

            if (this._portIn != null)
            {
                // Unsubscribing stops the handler from being called by a port this object no
                // longer refers to.
                this._portIn.MessageReceived -= this.PortIn_MessageReceived;
            }
            this._portIn = null;

            this._endpointIn = null;

            if (this._endpointOut != null)
            {
                this._portOut?.Disconnect(this._endpointOut);
            }
            this._portOut = null;

            this._endpointOut = null;
        }

        private void Connect(Int32 inDeviceIndex, Int32 outDeviceIndex)
        {
            if (!this.CreateMidiPort(this._midiClient, ZalbevanMidiDevicesMac.MidiPortType.kMidiPortTypeIn, out this._portIn))
            {
                throw new Exception("Create MidiPortIn failed!");
            }

            // The handler is attached before ConnectSource, so it is already in place when the
            // source starts delivering packets.
            this._portIn.MessageReceived += this.PortIn_MessageReceived;

            // If GetDevice finds no device at the index, GetEndPoint fails with "Device is null!".
            if (!this.GetEndPoint(ZalbevanMidiDevicesMac.MidiPortType.kMidiPortTypeIn, CoreMidi.Midi.GetDevice(inDeviceIndex), out this._endpointIn, out var error))
            {
                throw new Exception("Get endpointIn failed! " + error);
            }
            if (!this.ConnectPortToEndPoint(this._portIn, this._endpointIn, out error))
            {
                throw new Exception("Connecting Midi input port failed! " + error);
            }

            if (!this.CreateMidiPort(this._midiClient, ZalbevanMidiDevicesMac.MidiPortType.kMidiPortTypeOut, out this._portOut))
            {
                throw new Exception("Create MidiPortOut failed! " + error);
            }
            // The output endpoint is a destination and needs no connection; SendShortMessage and
            // SendLongMessage pass it straight to Send.
            if (!this.GetEndPoint(ZalbevanMidiDevicesMac.MidiPortType.kMidiPortTypeOut, CoreMidi.Midi.GetDevice(outDeviceIndex), out this._endpointOut, out error))
            {
                throw new Exception("Get endpointOut failed! " + error);
            }
        }

        private void PortIn_MessageReceived(Object sender, MidiPacketsEventArgs e)
        {
            // Each packet's bytes are copied from unmanaged memory into a managed array and then
            // read in 3-byte steps. A 7-byte packet gives slices 0–2 and 3–5, and at i=6 only one
            // byte is left, so the warning is logged and the loop stops.
            foreach (var packet in e.Packets)
            {
                var length = packet.Length;
                var bytes = new Byte[length];
                Marshal.Copy(packet.Bytes, bytes, 0, length);

                // message is multiple midi events
                for (var i = 0; i < length; i += 3)
                {
                    // message too short to be valid
                    if (length - i < 3)
                    {
                        Zalbevan.Tracer.Warning("Short message?");
                        break;
                    }

                    // a SysEx message
                    if (bytes[i] == 0xF0)
                    {
                        if (bytes[length - 1] != 0xF7)
                        {
                            Zalbevan.Tracer.Warning($"Hmm, a sysex message, but not ending well? last byte={bytes[length - 1]}, expected 0xF7");
                            break;
                        }
                        this.LongMessageReceived?.Invoke(this, new(bytes));
                        break;
                    }

                    var newBytes = Zalbevan.ByteArrayExtensions.SubArray(bytes, i, 3);
                    this.ShortMessageReceived?.Invoke(this, new(newBytes));

                    // seems to make the next access to the midi implementation work reliably
                    // without this, message acknowledgements are still sent, but the midi data is invalid for the actual action to use
                    Thread.Sleep(17);
                }
            }
        }

        public void SendShortMessage(Byte[] data)
        {
            // The timestamp is 0 and exactly the first three bytes of data are sent, so data needs
            // at least three elements.
            var midiPack = new MidiPacket(0, data, 0, 3);
            var packets = new[] { midiPack };

            var status = this._portOut.Send(this._endpointOut, packets);
            if (status != MidiError.Ok)
            {
                throw new Exception("Send Failed! status code: " + status.ToString());
            }
        }

        public void SendLongMessage(Byte[] data)
        {
            // The whole array goes out as a single packet with timestamp 0.
            var midiPack = new MidiPacket(0, data);
            var packets = new[] { midiPack };

            var status = this._portOut.Send(this._endpointOut, packets);
            if (status != MidiError.Ok)
            {
                throw new Exception("Send Failed! status code: " + status.ToString());
            }
        }


        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // The references are copied first because Close sets these fields to null, and
                    // without the copies nothing would be left to dispose.
                    var portIn = this._portIn;
                    var portOut = this._portOut;
                    var endpointIn = this._endpointIn;
                    var endpointOut = this._endpointOut;
                    this.Close();
                    portIn?.Dispose();
                    portOut?.Dispose();
                    endpointIn?.Dispose();
                    endpointOut?.Dispose();
                }

                // There is no finalizer, so only the disposing path does real work; the flag makes
                // any later call do nothing.
                this._disposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }




        /// <summary>
        /// Each port type maps to a port with a fixed name. Any other enum value leaves port null
        /// and returns false.
        /// </summary>
        private Boolean CreateMidiPort(MidiClient client, ZalbevanMidiDevicesMac.MidiPortType porttype, out MidiPort port)
        {
            port = null;

            switch (porttype)
            {
                case ZalbevanMidiDevicesMac.MidiPortType.kMidiPortTypeIn:
                    port = client.CreateInputPort("InputPort");
                    break;
                case ZalbevanMidiDevicesMac.MidiPortType.kMidiPortTypeOut:
                    port = client.CreateOutputPort("OutPort");
                    break;
            }
            return port != null;
        }

        private Boolean GetEndPoint(ZalbevanMidiDevicesMac.MidiPortType porttype, MidiDevice device, out MidiEndpoint endpoint, out String error)
        {
            endpoint = null;

            if (device == null)
            {
                error = "Device is null!";
                return false;
            }
            error = "";
            // Only entity 0 is read, and from it source 0 and destination 0. If the entity is
            // null, both lookups give null, and the method fails with "Endpoint is null!".
            var entity = device.GetEntity(0);
            var source = entity?.GetSource(0);
            var destination = entity?.GetDestination(0);

            switch (porttype)
            {
                case ZalbevanMidiDevicesMac.MidiPortType.kMidiPortTypeIn:
                    endpoint = source;
                    break;
                case ZalbevanMidiDevicesMac.MidiPortType.kMidiPortTypeOut:
                    endpoint = destination;
                    break;
            }

            if (endpoint == null)
            {
                error = "Endpoint is null!";
                return false;
            }
            return true;
        }

        /// <summary>
        /// error carries the CoreMIDI error name for the caller's exception message, and is empty on
        /// success.
        /// </summary>
        private Boolean ConnectPortToEndPoint(MidiPort port, MidiEndpoint endpoint, out String error)
        {
            // If this fails, the handler subscription made in Connect stays in place until Close
            // removes it.
            var midiError = port.ConnectSource(endpoint);
            if (midiError != MidiError.Ok)
            {
                error = midiError.ToString();
                return false;
            }
            error = "";
            return true;
        }
    }
}
