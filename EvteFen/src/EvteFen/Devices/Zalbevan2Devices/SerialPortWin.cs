/*
 * Wraps a System.IO.Ports serial port and reads from it through the port's DataReceived event.
 * Each read is forwarded as a byte range through InvokeDataReceived, and port errors are relayed
 * through InvokeErrorReceived. Open first closes any previous port, logs the device path on
 * Windows, then attaches the handlers and opens the new port. Close detaches the handlers before
 * closing, so no callback reaches a port that is being torn down.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.IO.Ports;
    using System.Runtime.InteropServices;

    public class SerialPortWin : SerialPortBase
    {
        private SerialPort _port;
        /// <summary>
        /// Read buffer reused across events and grown when a read needs more room; the same array
        /// is handed to InvokeDataReceived each time.
        /// </summary>
        private Byte[] _buffer = new Byte[243];
        /// <summary>
        /// Win32 call that fills a character array with the target paths of a DOS device name and
        /// returns the number of characters stored, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Int32 QueryDosDeviceW(String lpDeviceName, Char[] lpTargetPath, Int32 ucchMax);

        public override void Open(String portName, Int32 baudRate, Parity parity, Int32 dataBits, StopBits stopBits)
        {
            // Reopening first releases the earlier port and its handlers, so only one port is ever
            // attached.
            this.Close();

            if (Helpers.IsWindows())
            {
                this.TraceDeviceMapping(portName);
            }

            this._port = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
            {
                ReadTimeout = 70,
                WriteTimeout = 70,
            };

            // Handlers are attached before Open so that no early event is missed.
            this._port.DataReceived += this.OnDataReceived;
            this._port.ErrorReceived += this.OnErrorReceived;

            this._port.Open();
            
            this.PortName = portName;
        }

        public override void Close()
        {
            if (this._port != null)
            {
                this._port.DataReceived -= this.OnDataReceived;
                this._port.ErrorReceived -= this.OnErrorReceived;

                if (this._port.IsOpen)
                {
                    // The stream, the port and its disposal are released only when the port is
                    // still open; in every case the field is cleared below.
                    this._port.BaseStream.Close();
                    this._port.Close();
                    this._port.Dispose();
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

        private void OnDataReceived(Object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                Tracer.Verbose($"SerialPortWin.OnDataReceived. Event type: {e.EventType}   port: {this.PortName}");
    
                // End-of-file notifications carry nothing to read; only character events go on to
                // read bytes.
                if (e.EventType == SerialData.Eof)
                {
                    return;
                }
    
                // Event type char can only be received using a real serial port object instance.
    
                if (!(sender is SerialPort port))
                {
                    Tracer.Warning($"SerialPortWin.OnDataReceived. Event type: char    port: {this.PortName} but unable to read from sender object because it's not a serial port instance");
                    return;
                }
                // The byte count is read once and used as the read size. A count of zero ends the
                // event without reading.
                var bytesToRead = port.BytesToRead;
                if (bytesToRead == 0)
                {
                    Tracer.Warning($"SerialPortWin.OnDataReceived. Event type: char    port: {this.PortName} but there was actually nothing to read");
                    return;
                }
                
                // The buffer grows to the size returned by NextPowerOf2 for the count, and is
                // never shrunk.
                if (this._buffer.Length < bytesToRead)
                {
                    this._buffer = new Byte[NumericExtensions.NextPowerOf2(bytesToRead)];
                }
    
                // Read from serial port and send the bytes received.
    
                var actual = port.Read(this._buffer, 0, bytesToRead);
                if (actual == 0)
                {
                    Tracer.Warning($"SerialPortWin.OnDataReceived. Event type: char    port: {this.PortName} but nothing to read");
                    return;
                }
    
                this.InvokeDataReceived(this._buffer, 0, actual);
            }
            catch (Exception ex)
            {
                // Every failure is logged here, so no exception escapes the serial port's event
                // thread.
                Tracer.Error(ex, $"SerialPortWin.OnDataReceived. Event type: char    port: {this.PortName} but an error occurred");
            }
        }

        private void OnErrorReceived(Object sender, SerialErrorReceivedEventArgs e)
        {
            this.InvokeErrorReceived(e);
        }

        private void TraceDeviceMapping(String portName)
        {
            // Trace device path mapping.

            var buffer = new Char[256];
            // The maximum passed is one less than the array length, leaving a spare slot. A result
            // of 0 skips the loop, so nothing is traced.
            var count = QueryDosDeviceW(portName, buffer, buffer.Length - 1);
            var value = new System.Text.StringBuilder();
            for (var index = 0; index < count; index++)
            {
                // The output holds null-terminated strings, so stopping at the first null traces
                // only the first target path; if no null falls within count, nothing is traced.
                if (buffer[index] == '\0')
                {
                    Tracer.Trace($"{value}   [{portName}]");
                    return;
                }

                value.Append(buffer[index]);
            }
        }
    }
}
