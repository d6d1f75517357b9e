/*
 * Connects to a device over a serial port, runs a handshake, and then passes traffic through a
 * WebSocketFramer in both directions. DoConnect closes any earlier port and resets the handshake
 * flag and event. It then opens a new port with its handlers attached, sends a break sequence and
 * an ASCII request, and blocks on handshakeEvent until OnDataReceived finds the expected byte
 * pattern or the wait times out. After the handshake, received chunks go straight to the framer.
 * DoSend hands outgoing data to the framer, which writes through SendSerial.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Threading;
    using System.IO.Ports;
    using System.Text;

    public class SerialAdapter : DeviceAdapter
    {
        private readonly string portName;
        private readonly WebSocketFramer framer;
        private SerialPortBase serialPort;
        private Boolean handshakeCompleted;
        private readonly ManualResetEvent handshakeEvent;

        public SerialAdapter(Zalbevan.DeviceType deviceType, string deviceId, Object connectionData, Zalbevan.INativeApi nativeApi)
            : base(deviceType, deviceId, nativeApi)
        {
            this.handshakeEvent = new ManualResetEvent(EmbeddedData.GetInt(1) != 0);
            this.portName = connectionData as string;
            // The framer writes its output through SendSerial and passes decoded messages to
            // SendDataReceivedEvent.
            this.framer = new WebSocketFramer(this.SendSerial, this.SendDataReceivedEvent);
        }

        protected override Boolean DoConnect()
        {
            Zalbevan.Tracer.Trace(StringResources.GetString2(83436) + this.portName + StringResources.GetString2(83431));

            // Close does nothing when no port exists, so a first connect passes straight through;
            // on a reconnect it detaches the old handlers and sends the closing break first.
            this.Close();
            this.handshakeCompleted = EmbeddedData.GetInt(0) != 0;
            this.handshakeEvent.Reset();

            this.serialPort = new SerialPortWin();
            // Handlers are attached before Open, so data or errors the port raises as soon as it
            // opens are already handled.
            this.serialPort.ErrorReceived += this.OnErrorReceived;
            this.serialPort.DataReceived += this.OnDataReceived;
            this.serialPort.Open(this.portName, EmbeddedData.GetInt(236), (Parity)EmbeddedData.GetInt(0), EmbeddedData.GetInt(17), (StopBits)EmbeddedData.GetInt(9));

            this.SendBreak();
            Zalbevan.Tracer.Trace(StringResources.GetString2(83436) + this.portName + StringResources.GetString2(83791));

            // The request is written directly through SendSerial rather than through the framer,
            // because received data only reaches the framer after the handshake pattern has been
            // seen.
            String request = StringResources.GetString2(83138);
            Byte[] requestBytes = Encoding.ASCII.GetBytes(request);
            this.SendSerial(requestBytes, EmbeddedData.GetInt(0), requestBytes.Length);

            // WaitOne blocks until OnDataReceived sets the event or the timeout elapses; on
            // timeout the port is closed so its handlers do not stay attached.
            if (!this.handshakeEvent.WaitOne(EmbeddedData.GetInt(237)))
            {
                Zalbevan.Tracer.Warning(StringResources.GetString2(83436) + this.portName + StringResources.GetString2(83803));
                this.Close();
                return EmbeddedData.GetInt(0) != 0;
            }

            Zalbevan.Tracer.Trace(StringResources.GetString2(83436) + this.portName + StringResources.GetString2(83508));
            return EmbeddedData.GetInt(1) != 0;
        }

        protected override Boolean DoDisconnect()
        {
            Zalbevan.Tracer.Trace(StringResources.GetString2(83629) + this.portName + StringResources.GetString2(83627));

            this.Close();

            Zalbevan.Tracer.Trace(StringResources.GetString2(83629) + this.portName + StringResources.GetString2(88520));
            return EmbeddedData.GetInt(1) != 0;
        }

        private void Close()
        {
            if (this.serialPort != null)
            {
                Zalbevan.Tracer.Trace(StringResources.GetString2(88100) + this.portName + StringResources.GetString2(88268));

                // Incoming data stops being handled before the closing break, while the error
                // handler stays attached until after it, so errors raised during the break are
                // still logged.
                this.serialPort.DataReceived -= this.OnDataReceived;
                this.SendBreak();
                this.serialPort.ErrorReceived -= this.OnErrorReceived;
                this.serialPort.Close();
                this.serialPort = null;

                Zalbevan.Tracer.Trace(StringResources.GetString2(88100) + this.portName + StringResources.GetString2(88300));
            }
        }

        protected override Boolean DoSend(Byte[] data)
        {
            if (!this.serialPort.IsOpen())
            {
                Zalbevan.Tracer.Warning(StringResources.GetString2(88798) + this.portName + StringResources.GetString2(89466));
                return EmbeddedData.GetInt(0) != 0;
            }

            // The framer frames the data and writes it through SendSerial, so a write failure
            // there surfaces through this return value.
            return this.framer.Send(data);
        }

        /// <summary>
        /// Write failures are caught and logged, and reported through the return value rather than
        /// thrown.
        /// </summary>
        private Boolean SendSerial(Byte[] data, Int32 offset, Int32 count)
        {
            try
            {
                this.serialPort.Write(data, offset, count);
                Zalbevan.Tracer.Verbose($"{StringResources.GetString2(89538)}{this.portName}{StringResources.GetString2(89342)}{count}{StringResources.GetString2(89282)}{data.GetExtract(EmbeddedData.GetInt(93))}");

                return EmbeddedData.GetInt(1) != 0;
            }
            catch (Exception ex)
            {
                Zalbevan.Tracer.Error(ex, $"{StringResources.GetString2(89538)}{this.portName}{StringResources.GetString2(89262)}{data?.Length}{StringResources.GetString2(89922)}");
            }

            return EmbeddedData.GetInt(0) != 0;
        }

        private void OnDataReceived(Object sender, SerialPortDataReceivedEventArgs e)
        {
            try
            {
                Zalbevan.Tracer.Verbose($"{StringResources.GetString2(89898)}{this.portName}{StringResources.GetString2(89894)}{e.Count}{StringResources.GetString2(89902)}{e.Data.GetExtract(Math.Min(e.Count, EmbeddedData.GetInt(100)))}");

                // Once the handshake flag is set, every later chunk goes straight to the framer
                // until the next DoConnect resets the flag.
                if (this.handshakeCompleted)
                {
                    this.framer.Receive(e.Data, e.Offset, e.Count);
                    return;
                }

                // Offsets are tried only up to last, so the whole header starting at i lies inside
                // this chunk; a chunk shorter than the header is never matched.
                for (Int32 last = e.Count - EmbeddedData.GetInt(18), i = EmbeddedData.GetInt(0); i <= last; i += EmbeddedData.GetInt(1))
                {
                    // Four bytes at fixed positions relative to i are compared; all four must
                    // match for the handshake to complete.
                    if (EmbeddedData.GetInt(102) == e.Data[i] && EmbeddedData.GetInt(91) == e.Data[i + EmbeddedData.GetInt(1)]
                        && EmbeddedData.GetInt(102) == e.Data[i + EmbeddedData.GetInt(9)] && EmbeddedData.GetInt(91) == e.Data[i + EmbeddedData.GetInt(13)])
                    {
                        Zalbevan.Tracer.Trace(StringResources.GetString2(89898) + this.portName + StringResources.GetString2(89910));

                        this.handshakeCompleted = EmbeddedData.GetInt(1) != 0;
                        this.handshakeEvent.Set();

                        // When i equals last, the header ends exactly at the end of the chunk and
                        // nothing is left; otherwise the bytes after the header go to the framer.
                        if (i < last)
                        {
                            i += EmbeddedData.GetInt(18);
                            this.framer.Receive(e.Data, i, e.Count - i);
                        }

                        return;
                    }
                }

                // A chunk without the pattern is dropped, and the next chunk is scanned from its
                // own start.
                Zalbevan.Tracer.Warning(StringResources.GetString2(89898) + this.portName + StringResources.GetString2(90077));
            }
            catch (Exception exception)
            {
                Zalbevan.Tracer.Error(exception, StringResources.GetString2(89898) + this.portName + StringResources.GetString2(90094));
            }
        }

        private void OnErrorReceived(Object sender, SerialErrorReceivedEventArgs e)
        {
            Zalbevan.Tracer.Warning($"{StringResources.GetString2(89630)}{this.portName}{StringResources.GetString2(86343)}{e.EventType}{StringResources.GetString2(89778)}");
        }

        private void SendBreak()
        {
            try
            {
                Zalbevan.Tracer.Trace(StringResources.GetString2(86365) + this.portName + StringResources.GetString2(86363));

                // Breaks are sent only on an existing open port, so calls made before Open or
                // after the port is gone return without action.
                if (this.serialPort == null || !this.serialPort.IsOpen())
                {
                    return;
                }

                // The break state is switched on, off, on, then off, with a sleep after each of
                // the first three switches, and the calling thread blocks for the sum of those
                // sleeps.
                this.serialPort.SetBreakState(EmbeddedData.GetInt(1) != 0);
                Thread.Sleep(EmbeddedData.GetInt(91));
                this.serialPort.SetBreakState(EmbeddedData.GetInt(0) != 0);
                Thread.Sleep(EmbeddedData.GetInt(55));
                this.serialPort.SetBreakState(EmbeddedData.GetInt(1) != 0);
                Thread.Sleep(EmbeddedData.GetInt(55));
                this.serialPort.SetBreakState(EmbeddedData.GetInt(0) != 0);
            }
            catch (Exception exception)
            {
                // Exceptions are logged as warnings and not rethrown, so Close and DoConnect
                // continue after a failed break.
                Zalbevan.Tracer.Warning(exception, StringResources.GetString2(86365) + this.portName + StringResources.GetString2(86281));
            }
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Disposing disconnects first, which detaches the handlers and closes the port
                // before the base class disposes.
                this.DoDisconnect();
            }

            base.Dispose(disposing);
        }
    }
}
