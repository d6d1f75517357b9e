// Stand-in for a touch console (Zalbevan2, the Ct family) that the service reaches on its emulator path
// (EmulatorDiscovery, WebSocketAdapter): a websocket server on 127.0.0.1 announced by the runtime port file
// <data directory>/runtime/Zalbevan2DeviceSimulator.<port>, whose creation the discovery watches and whose
// removal takes the device away. It reads the device messages the service sends (one binary frame each:
// length, command, sequence counter, payload) and answers those it can as the device does, echoing the
// command and counter so the service matches the reply: the loopback (0xC8) with its payload. The
// authentication challenge (0x3D) asks for a digest made with the device's secret salt, which this stand-in
// does not hold (the service's own copy is a hidden value), so it is left unanswered and the service refuses
// the device, as its authentication requires. Every message is reported to Received.

namespace Zalbevan2Simulator
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    using WebSocketSharp;
    using WebSocketSharp.Server;

    public sealed class SimulatedDevice : IDisposable
    {
        /// <summary>The file name the discovery looks for, with the port as its extension.</summary>
        public const String PortFilePrefix = "Zalbevan2DeviceSimulator";

        public const Byte LoopbackCommand = 0xC8;

        public const Byte AuthenticationCommand = 0x3D;

        private const Int32 HeaderLength = 3;

        private readonly WebSocketServer server;

        private Boolean isDisposed;

        public Int32 Port { get; }

        public String PortFile { get; }

        /// <summary>Raised for every device message read from the service, with whether it was answered.</summary>
        public event Action<Byte[], Boolean> Received;

        public SimulatedDevice(String runtimeDirectory)
        {
            // A free port of this machine's loopback.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            this.server = new WebSocketServer(IPAddress.Loopback, this.Port);
            this.server.AddWebSocketService<Connection>("/", connection => connection.Device = this);
            this.server.Start();

            // Written once the server listens: the discovery connects as soon as it sees the file.
            Directory.CreateDirectory(runtimeDirectory);
            this.PortFile = Path.Combine(runtimeDirectory, $"{PortFilePrefix}.{this.Port}");
            File.WriteAllText(this.PortFile, "");
        }

        public void Dispose()
        {
            if (this.isDisposed)
            {
                return;
            }

            this.isDisposed = true;
            File.Delete(this.PortFile);
            this.server.Stop();
        }

        /// <summary>The reply to one device message, or null for none.</summary>
        private Byte[] Answer(Byte[] message)
        {
            if (message.Length < HeaderLength || message[0] != Math.Min(message.Length, 0xFF))
            {
                return null;
            }

            switch (message[1])
            {
                case LoopbackCommand:
                    // The device echoes the payload after its header.
                    return Reply(message, message.AsSpan(HeaderLength));

                default:
                    // The authentication challenge (no salt here) and the commands a refused device never gets.
                    return null;
            }
        }

        /// <summary>A reply: its length, the command and counter of the message it answers, then the payload.</summary>
        private static Byte[] Reply(Byte[] message, ReadOnlySpan<Byte> payload)
        {
            var reply = new Byte[HeaderLength + payload.Length];
            reply[0] = (Byte)Math.Min(reply.Length, 0xFF);
            reply[1] = message[1];
            reply[2] = message[2];
            payload.CopyTo(reply.AsSpan(HeaderLength));
            return reply;
        }

        private sealed class Connection : WebSocketBehavior
        {
            public SimulatedDevice Device;

            protected override void OnMessage(MessageEventArgs e)
            {
                if (!e.IsBinary)
                {
                    return;
                }

                var reply = this.Device.Answer(e.RawData);
                if (reply != null)
                {
                    this.Send(reply);
                }

                this.Device.Received?.Invoke(e.RawData, reply != null);
            }
        }
    }
}
