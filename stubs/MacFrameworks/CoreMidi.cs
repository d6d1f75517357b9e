// Stand-in for Apple's Core MIDI framework (.NET for macOS binding): only the types and members the macOS
// layer calls. The MIDI devices are MacHost's (MacHost.AddMidiDevice); a packet sent to a device is kept
// in MacHost's record ("MIDISend"), and a device's input reaches the connected input ports.
namespace CoreMidi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Collections.Concurrent;
    using System.Threading;

    using Foundation;

    using MacFrameworks;

    /// <summary>
    /// Imitates Core MIDI over MacHost's devices. Each MidiDevice has one entity with one source
    /// and one destination, and Midi lists the added devices. Input ports connect to a source and
    /// receive, in order, what it is given, through one background thread. Output ports write sent
    /// packets to MacHost's record.
    /// </summary>
    public enum MidiError
    {
        Ok = 0,
        InvalidClient = -10830,
        InvalidPort = -10831,
        WrongEndpointType = -10832,
        NoConnection = -10833,
        UnknownEndpoint = -10834
    }

    public class MidiObject : IDisposable
    {
        public IntPtr Handle => MacHandles.GetHandle(this);

        public void Dispose()
        {
        }
    }

    public class MidiPacket
    {
        private readonly Byte[] _bytes;

        public MidiPacket(Int64 timeStamp, Byte[] bytes) : this(timeStamp, bytes, 0, bytes.Length)
        {
        }

        public MidiPacket(Int64 timeStamp, Byte[] bytes, Int32 start, Int32 length)
        {
            this.TimeStamp = timeStamp;
            this._bytes = new Byte[length];
            Array.Copy(bytes, start, this._bytes, 0, length);
            this.Bytes = Marshal.AllocHGlobal(Math.Max(1, length));
            Marshal.Copy(this._bytes, 0, this.Bytes, length);
        }

        public Int64 TimeStamp { get; }

        public UInt16 Length => (UInt16)this._bytes.Length;

        /// <summary>The packet's data in unmanaged memory.</summary>
        public IntPtr Bytes { get; }

        internal Byte[] ToArray() => (Byte[])this._bytes.Clone();
    }

    public class MidiPacketsEventArgs : EventArgs
    {
        public MidiPacketsEventArgs(MidiPacket[] packets) => this.Packets = packets;

        public MidiPacket[] Packets { get; }
    }

    /// <summary>A source (the device sends) or a destination (the device receives).</summary>
    public class MidiEndpoint : MidiObject
    {
        internal readonly List<MidiPort> ConnectedPorts = new List<MidiPort>();

        internal MidiEndpoint(MidiDevice device, String name)
        {
            this.Device = device;
            this.DisplayName = name;
        }

        internal MidiDevice Device { get; }

        public String DisplayName { get; }

        public Boolean Offline => this.Device.Offline;

        /// <summary>The device sends these bytes: the input ports connected to this source receive them.</summary>
        public void Receive(Byte[] bytes)
        {
            MidiPort[] ports;
            lock (this.ConnectedPorts)
            {
                ports = this.ConnectedPorts.ToArray();
            }

            var args = new MidiPacketsEventArgs(new[] { new MidiPacket(0, bytes) });
            foreach (var port in ports)
            {
                ReceiveQueue.Add(() => port.RaiseMessageReceived(args));
            }
        }

        /// <summary>Core MIDI's receive thread: packets reach the input ports one after another, in order.</summary>
        private static readonly BlockingCollection<Action> ReceiveQueue = StartReceiveThread();

        private static BlockingCollection<Action> StartReceiveThread()
        {
            var queue = new BlockingCollection<Action>();
            new Thread(() =>
            {
                foreach (var deliver in queue.GetConsumingEnumerable())
                {
                    deliver();
                }
            })
            { IsBackground = true, Name = "CoreMIDI receive" }.Start();
            return queue;
        }
    }

    public class MidiEntity : MidiObject
    {
        internal MidiEntity(MidiEndpoint source, MidiEndpoint destination)
        {
            this.Source = source;
            this.Destination = destination;
        }

        internal MidiEndpoint Source { get; }

        internal MidiEndpoint Destination { get; }

        public nint Sources => this.Source == null ? 0 : 1;

        public nint Destinations => this.Destination == null ? 0 : 1;

        public MidiEndpoint GetSource(nint sourceIndex) => sourceIndex == 0 ? this.Source : null;

        public MidiEndpoint GetDestination(nint destinationIndex) => destinationIndex == 0 ? this.Destination : null;
    }

    /// <summary>A MIDI device: one entity with one source and one destination, as the product's devices have.</summary>
    public class MidiDevice : MidiObject
    {
        private readonly MidiEntity _entity;

        public MidiDevice(String name)
        {
            this.Name = name;
            this._entity = new MidiEntity(new MidiEndpoint(this, name), new MidiEndpoint(this, name));
        }

        public String Name { get; }

        public Boolean Offline { get; set; }

        public MidiEndpoint Source => this._entity.Source;

        public MidiEndpoint Destination => this._entity.Destination;

        public nint EntityCount => 1;

        public MidiEntity GetEntity(nint entityIndex) => entityIndex == 0 ? this._entity : null;

        /// <summary>
        /// Gives only the name and offline entries, both as strings, whereas Core MIDI gives the
        /// full property list with offline as a number.
        /// </summary>
        public NSDictionary GetDictionaryProperties(Boolean deep)
            => new NSDictionary(new Dictionary<String, NSObject>
            {
                ["name"] = new NSString(this.Name),
                ["offline"] = new NSString(this.Offline ? "1" : "0")
            });
    }

    public static class Midi
    {
        private static readonly List<MidiDevice> _devices = new List<MidiDevice>();

        public static nint DeviceCount
        {
            get
            {
                lock (_devices)
                {
                    return _devices.Count;
                }
            }
        }

        /// <summary>
        /// External devices never exist in this stub, whereas Core MIDI counts those the user has
        /// set up.
        /// </summary>
        public static nint ExternalDeviceCount => 0;

        public static MidiDevice GetDevice(nint deviceIndex)
        {
            lock (_devices)
            {
                return deviceIndex >= 0 && deviceIndex < _devices.Count ? _devices[(Int32)deviceIndex] : null;
            }
        }

        public static MidiDevice GetExternalDevice(nint deviceIndex) => null;

        /// <summary>A device is connected to the machine.</summary>
        public static MidiDevice AddDevice(String name)
        {
            var device = new MidiDevice(name);
            lock (_devices)
            {
                _devices.Add(device);
            }

            return device;
        }

        public static void RemoveDevice(MidiDevice device)
        {
            lock (_devices)
            {
                _devices.Remove(device);
            }
        }
    }

    public class MidiClient : MidiObject
    {
        public MidiClient(String name) => this.Name = name;

        public String Name { get; }

        public MidiPort CreateInputPort(String name) => new MidiPort(this, name, true);

        public MidiPort CreateOutputPort(String name) => new MidiPort(this, name, false);
    }

    public class MidiPort : MidiObject
    {
        private readonly Boolean _isInput;

        internal MidiPort(MidiClient client, String name, Boolean isInput)
        {
            this.Client = client;
            this.PortName = name;
            this._isInput = isInput;
        }

        public MidiClient Client { get; }

        public String PortName { get; }

        public event EventHandler<MidiPacketsEventArgs> MessageReceived;

        internal void RaiseMessageReceived(MidiPacketsEventArgs args) => this.MessageReceived?.Invoke(this, args);

        public MidiError ConnectSource(MidiEndpoint endpoint)
        {
            if (!this._isInput || endpoint == null)
            {
                return MidiError.WrongEndpointType;
            }

            lock (endpoint.ConnectedPorts)
            {
                endpoint.ConnectedPorts.Add(this);
            }

            return MidiError.Ok;
        }

        public MidiError Disconnect(MidiEndpoint endpoint)
        {
            if (endpoint == null)
            {
                return MidiError.UnknownEndpoint;
            }

            lock (endpoint.ConnectedPorts)
            {
                return endpoint.ConnectedPorts.Remove(this) ? MidiError.Ok : MidiError.NoConnection;
            }
        }

        /// <summary>
        /// Packets are only recorded: nothing reaches the destination device, and the timestamps
        /// are ignored.
        /// </summary>
        public MidiError Send(MidiEndpoint endpoint, MidiPacket[] packets)
        {
            if (this._isInput || endpoint == null)
            {
                return MidiError.WrongEndpointType;
            }

            foreach (var packet in packets)
            {
                MacHost.Record("MIDISend", endpoint.DisplayName + ": " + BitConverter.ToString(packet.ToArray()));
            }

            return MidiError.Ok;
        }
    }
}
