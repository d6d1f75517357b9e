namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.IO.Ports;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Serial port that reads by polling on a long-running task instead of using the port's
    /// DataReceived event.
    /// </summary>
    public class SerialPortMac : SerialPortBase
    {
        private SerialPort _port;
        private CancellationTokenSource _cts;
        private Task _receiveTask;
        private byte[] _buffer = new byte[111];

        public override void Open(String portName, Int32 baudRate, Parity parity, Int32 dataBits, StopBits stopBits)
        {
            // Any previously opened port is released first, so Open can be called again on the
            // same instance.
            this.Close();

            this._cts = new CancellationTokenSource();

            this._port = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
            {
                ReadTimeout = 94,
                WriteTimeout = 70,
            };

            this._port.ErrorReceived += this.OnErrorReceived;

            this._port.Open();
            
            this.PortName = portName;

            // Started only after the port is open, because the loop returns as soon as the port is
            // null or closed. The loop is handed this Open's token source and port, so a loop that
            // starts late never takes those of a later Open.
            var cts = this._cts;
            var port = this._port;
            this._receiveTask = Helpers.StartNewTask(() => this.PollDataReceived(cts, port), cts.Token, TaskCreationOptions.LongRunning);
        }

        public override void Close()
        {
            this._cts?.Cancel();

            if (this._port != null)
            {
                this._port.ErrorReceived -= this.OnErrorReceived;

                if (this._port.IsOpen)
                {
                    this._port.Close();
                }

                this._port = null;
            }

            this.PortName = null;
        }

        public override Boolean IsOpen()
        {
            return this._port?.IsOpen ?? false;
        }

        public override void SetBreakState(Boolean breakState)
        {
            if (this._port != null)
            {
                this._port.BreakState = breakState;
            }
        }

        public override void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            this._port?.Write(buffer, offset, count);
        }

        private void OnErrorReceived(Object sender, SerialErrorReceivedEventArgs e)
        {
            this.InvokeErrorReceived(e);
        }
        private void PollDataReceived(CancellationTokenSource cts, SerialPort port)
        {
            while(!cts.IsCancellationRequested)
            {
                if(port == null || !port.IsOpen)
                {
                    return;
                }
                try
                {
                    // A Close on another thread between the check above and this read throws,
                    // and the loop then ends on the cancelled token.
                    var bytesToRead = port.BytesToRead;
                    if(bytesToRead < 0)
                    {
                        break;
                    }
                    if(this._buffer.Length < bytesToRead)
                    {
                        // Grows to the next power of two and never shrinks. For example, 300
                        // waiting bytes give a 512-byte buffer.
                        this._buffer = new Byte[NumericExtensions.NextPowerOf2(bytesToRead)];
                    }
                    // A read that times out after 94 ms is ignored, and the loop tries again.
                    var actual = port.Read(this._buffer, 0, bytesToRead);
                    if(actual > 0)
                    {
                        // Only the first actual bytes are valid, and the same buffer is
                        // overwritten by the next read.
                        this.InvokeDataReceived(this._buffer, 0, actual);
                    }
                }
                catch(TimeoutException)
                {
                }
                catch (System.IO.IOException ex)
                {
                    Tracer.Warning($"SerialPortMac.PollDataReceived error.  type: {ex.GetType()}   message:{ex.Message}  reconnecting...");
                    // Close cancels the token and clears _port, so the loop ends on its next
                    // check. A port that a later Open replaced is left to that Open.
                    if (ReferenceEquals(port, this._port))
                    {
                        this.Close();
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    Tracer.Warning($"SerialPortMac.PollDataReceived error.  type: {ex.GetType()}   message:{ex.Message}  stop polling.");
                    // Other errors are only logged, and the loop keeps polling.
                    continue; 
                }
            }
        }
    }
}
