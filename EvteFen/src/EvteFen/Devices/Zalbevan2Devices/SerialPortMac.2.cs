/*
 * Reads a serial port by polling on a long-running task instead of through the port's DataReceived
 * event. Open closes any earlier port, then opens a new SerialPort with a fresh cancellation
 * source and starts PollDataReceived with that source and port. Close cancels the source and
 * closes the port, which ends the loop at its next check. Received bytes go to InvokeDataReceived
 * and port errors go to InvokeErrorReceived.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.IO.Ports;
    using System.Threading;
    using System.Threading.Tasks;

    public class SerialPortMac : SerialPortBase
    {
        /// <summary>
        /// Read buffer reused on every poll; it grows when more bytes are waiting than it holds and
        /// never shrinks.
        /// </summary>
        private byte[] _readData = new Byte[EmbeddedData.GetIntValue(107)];

        private SerialPort _serialPort;

        private Task _readTask;

        private CancellationTokenSource _cancellationTokenSource;

        public override void Open(String portName, Int32 baudRate, Parity parity, Int32 dataBits, StopBits stopBits)
        {
            // Closing first cancels the previous loop's token and releases the previous port
            // before a new one is created.
            this.Close();

            this._cancellationTokenSource = new CancellationTokenSource();

            this._serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);

            this._serialPort.WriteTimeout = EmbeddedData.GetIntValue(71);
            this._serialPort.ReadTimeout = EmbeddedData.GetIntValue(55);
            this._serialPort.ErrorReceived += this.OnErrorReceived;
            this._serialPort.Open();

            this.PortName = portName;
            // Long-running because the loop polls until cancelled instead of using the
            // DataReceived event. The loop is handed this Open's token source and port, so a loop
            // that starts late never takes those of a later Open.
            var cancellationTokenSource = this._cancellationTokenSource;
            var serialPort = this._serialPort;
            this._readTask = Helpers.StartNewTask(() => this.PollDataReceived(cancellationTokenSource, serialPort), cancellationTokenSource.Token, TaskCreationOptions.LongRunning);
        }

        public override void Close()
        {
            // Cancels without waiting for the task; the loop sees this at its next check or fails
            // on the closed port.
            this._cancellationTokenSource?.Cancel();

            if (this._serialPort != null)
            {
                this._serialPort.ErrorReceived -= this.OnErrorReceived;
                if (this._serialPort.IsOpen)
                {
                    this._serialPort.Close();
                }
                this._serialPort = null;
            }

            this.PortName = null;
        }

        public override Boolean IsOpen() => this._serialPort?.IsOpen ?? false;

        public override void SetBreakState(Boolean breakState)
        {
            if (this._serialPort != null)
            {
                this._serialPort.BreakState = breakState;
            }
        }

        public override void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            this._serialPort?.Write(buffer, offset, count);
        }

        private void OnErrorReceived(Object sender, SerialErrorReceivedEventArgs eventArgs)
        {
            this.InvokeErrorReceived(eventArgs);
        }

        private void PollDataReceived(CancellationTokenSource cancellationTokenSource, SerialPort serialPort)
        {
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                // Stops once the port this loop was given is closed, including by a Close from
                // another thread.
                if (serialPort == null || !serialPort.IsOpen)
                {
                    return;
                }

                // A TimeoutException from a read that gets no data within ReadTimeout is ignored
                // so polling goes on; other non-IO exceptions are traced and the loop continues.
                try
                {
                    // Close running on another thread between the check above and this read
                    // surfaces as an exception handled below.
                    var bytesToRead = serialPort.BytesToRead;
                    if (bytesToRead < 0)
                    {
                        break;
                    }

                    // When more bytes are waiting than the buffer holds, it is replaced with one
                    // sized by NextPowerOf2.
                    if (this._readData.Length < bytesToRead)
                    {
                        this._readData = new Byte[bytesToRead.NextPowerOf2()];
                    }

                    var bytesRead = serialPort.Read(this._readData, 0, bytesToRead);
                    if (bytesRead > 0)
                    {
                        this.InvokeDataReceived(this._readData, 0, bytesRead);
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (System.IO.IOException e)
                {
                    Tracer.Warning($"IO Exception: {e.GetType()}; {e.Message}");
                    // Closes only when this loop's port is still the current one, so a failing old
                    // loop never closes a port opened by a later Open.
                    if (ReferenceEquals(serialPort, this._serialPort))
                    {
                        this.Close();
                    }
                    return;
                }
                catch (Exception e)
                {
                    Tracer.Warning($"IO Exception: {e.GetType()}; {e.Message}");
                }
            }
        }
    }
}
