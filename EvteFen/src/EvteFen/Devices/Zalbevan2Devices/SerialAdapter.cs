/*
 * Connects to a device over a serial port: it opens the port at 115200 baud, pulses the break
 * line, and writes an HTTP WebSocket upgrade request as raw ASCII bytes. Incoming bytes are
 * scanned for a four-byte signature. Finding it sets the ready event that DoConnect waits on, and
 * switches later input to the WebSocket framer. The framer also wraps outgoing data and writes it
 * through SendSerial, and it reports decoded data through SendDataReceivedEvent.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.IO.Ports;
    using System.Threading;

    public class SerialAdapter : DeviceAdapter
    {
        private readonly String _port;
        private readonly WebSocketFramer _frames;
        private SerialPortBase _serialPort;
        /// <summary>
        /// Stays false until the signature is seen, and picks which receive path OnDataReceived
        /// takes.
        /// </summary>
        private Boolean _useFrames;
        /// <summary>
        /// Reset at the start of each connect and set only by OnDataReceived once the signature
        /// arrives; DoConnect blocks on it for up to five seconds.
        /// </summary>
        private readonly ManualResetEvent _serialReady = new ManualResetEvent(false);

        public SerialAdapter(DeviceType deviceType, String deviceId, Object connectionData, INativeApi nativeApi)
            : base(deviceType, deviceId, nativeApi)
        {
            // The `as` cast leaves the port name null when connectionData is not a string.
            this._port = connectionData as String;
            this._frames = new WebSocketFramer(this.SendSerial, this.SendDataReceivedEvent);
        }

        protected override Boolean DoConnect()
        {
            Tracer.Trace("[" + this._port + "] Setting serial port settings");

            // A reconnect first closes the previous port, which detaches its handlers so only the
            // new instance feeds this adapter.
            if (this._serialPort != null)
            {
                this.Close();
            }
            // Both flags go back to their initial state before the request is sent, so a signal
            // left over from an earlier session cannot satisfy the wait below.
            this._useFrames = false;
            this._serialReady.Reset();
            this._serialPort = new SerialPortWin();

            // Add events handlers
            this._serialPort.ErrorReceived += this.OnErrorReceived;
            this._serialPort.DataReceived += this.OnDataReceived;

            // Set port parameters
            this._serialPort.Open(this._port, 115200, Parity.None, 8, StopBits.One);
            this.SendBreak();

            Tracer.Trace("[" + this._port + "] Sending WebSocket upgrade request");

#pragma warning disable PossiblyMistargetedLifetimeExtension
            var webSocketUpgradeHelo = "GET / HTTP/1.1\r\n"
                                    +  "Upgrade: WebSocket\r\n"
                                    +  "Connection: Upgrade\r\n" 
                                    +  "Sec-WebSocket-Key: 0123456789ABCDEF=\r\n"
                                    +  "Sec-WebSocket-Version: 13\r\n"
                                    +  "\r\n";
#pragma warning restore PossiblyMistargetedLifetimeExtension
            var buffer = System.Text.Encoding.ASCII.GetBytes(webSocketUpgradeHelo);

            // Send the bytes for the request
            this.SendSerial(buffer, 0, buffer.Length);

            // Wait up to 5s for the serial port to open
            if (this._serialReady.WaitOne(5 * 1000) == false)
            {
                // On timeout the port is closed and its handlers are removed, so a late signature
                // on this port no longer reaches OnDataReceived.
                Tracer.Warning("[" + this._port + "] Failed to open the serial link with the device");
                this.Close();
                return false;
            }

            Tracer.Trace("[" + this._port + "] Opened the serial link with the device");
            return true;
        }

        protected override Boolean DoDisconnect()
        {
            Tracer.Trace("[" + this._port + "] Closing serial port connection");
            this.Close();
            Tracer.Trace("[" + this._port + "] Closed serial port connection");
            return true;
        }

        private void Close()
        {
            if (this._serialPort != null)
            {
                Tracer.Trace("[" + this._port + "] Closing serial port");
                // DataReceived is detached before the break pulse, so bytes arriving during the
                // break are not processed.
                this._serialPort.DataReceived -= this.OnDataReceived;
                this.SendBreak();
                this._serialPort.ErrorReceived -= this.OnErrorReceived;
                this._serialPort.Close();
                this._serialPort = null;
                Tracer.Trace("[" + this._port + "] Closed serial port");
            }
        }

        protected override Boolean DoSend(Byte[] data)
        {
            // Outgoing data is handed to the framer, which writes the framed bytes back through
            // SendSerial.
            if (!this._serialPort.IsOpen())
            {
                Tracer.Warning("[" + this._port + "] Device is flagged as disconnected, can't send");
                return false;
            }

            return this._frames.Send(data);
        }

        // Toggle the break state of the serial port to simulate a physical disconnection
        private void SendBreak()
        {
            try
            {
                Tracer.Trace("[" + this._port + "] Starting port break");
                // Reading the field once makes the null check and every break call use the same
                // instance.
                var serialPort = this._serialPort;
                if (serialPort != null)
                {
                    if (serialPort.IsOpen() == true)
                    {
                        serialPort.SetBreakState(true);
                        // The sequence is break on for 56 ms, off for 64 ms, on for 64 ms, then
                        // off, which gives two break pulses.
                        Thread.Sleep(30 + 30 - 4);
                        serialPort.SetBreakState(false);
                        Thread.Sleep(30 + 30 + 4);
                        serialPort.SetBreakState(true);
                        Thread.Sleep(30 + 30 + 4);
                        serialPort.SetBreakState(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so DoConnect and Close carry on after a failed break.
                Tracer.Warning(ex, "[" + this._port + "] Error while breaking port");
            }
        }

        /// <summary>
        /// Errors are logged and reported as false instead of thrown, so the framer and the
        /// handshake see a boolean result.
        /// </summary>
        private Boolean SendSerial(Byte[] buffer, Int32 offset, Int32 count)
        {
            try
            {
                this._serialPort.Write(buffer, offset, count);
                Tracer.Verbose($"[{this._port}] Serial.Write: {count}\n       Extract: " + buffer.GetExtract());
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"[{this._port}] Serial.Write: {buffer?.Length} bytes");
            }

            return false;
        }

        private void OnDataReceived(Object o, SerialPortDataReceivedEventArgs e)
        {
            try
            {
                Tracer.Verbose($"[{this._port}] OnDataReceived: {e.Count}\n       Extract: " + e.Data.GetExtract(Math.Min(256, e.Count)));

                if (this._useFrames)
                {
                    this._frames.Receive(e.Data, e.Offset, e.Count);
                    return;
                }

                // ignore first Bytes
                for (Int32 i = 0, pos = e.Count - 21; i <= pos; i++)
                {
                    // The signature must start no later than 21 bytes before the end of the chunk,
                    // because a 21-byte header begins at it. For example, with Count 30, pos is 9.
                    // A match at i = 2 forwards bytes 23 to 29, seven bytes, to the framer. A
                    // chunk shorter than 21 bytes is never scanned.
                    if ((e.Data[i] != 0x67) || (e.Data[i + 1] != 0x5A) || (e.Data[i + 2] != 0x5A) || (e.Data[i + 3] != 0x67))
                    {
                        continue;
                    }

                    Tracer.Trace("[" + this._port + "] Received serial signature");
                    this._useFrames = true;
                    this._serialReady.Set();
                    // When the match is at pos, the header ends exactly at the end of the chunk
                    // and nothing is forwarded.
                    if (i < pos)
                    {
                        var j = i + 21;
                        this._frames.Receive(e.Data, j, e.Count - j);
                    }
                    return;
                }

                // No state changes here, so the next chunk is scanned from the start again, and a
                // signature split across two chunks is not found.
                Tracer.Warning("[" + this._port + "] Invalid device serial signature");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "[" + this._port + "] Error handling data received event");
            }
        }

        private void OnErrorReceived(Object o, SerialErrorReceivedEventArgs e)
        {
            Tracer.Warning($"[{this._port}] OnErrorReceived: Serial error {e.EventType}");
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Disposing runs the same close path as a normal disconnect.
                this.DoDisconnect();
            }
            base.Dispose(disposing);
        }
    }
}
