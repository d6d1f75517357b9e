/*
 * Reads a serial port through the port's DataReceived event. Open closes any earlier port and, on
 * Windows, traces which device the port name maps to. It then opens a SerialPort with both the
 * DataReceived and ErrorReceived handlers attached. OnDataReceived reads the count of bytes the
 * port reports as waiting into a reusable buffer and passes them to InvokeDataReceived. Close
 * detaches both handlers before closing and disposing the port.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.IO.Ports;
    using System.Runtime.InteropServices;
    using System.Text;

    public class SerialPortWin : SerialPortBase
    {
        /// <summary>
        /// Reused read buffer, grown in OnDataReceived when needed and never shrunk.
        /// </summary>
        private byte[] _readData = new Byte[EmbeddedData.GetIntValue(233)];

        private SerialPort _serialPort;

        /// <summary>
        /// Win32 lookup of the target behind an MS-DOS device name such as a COM port name; it
        /// fills targetPath and returns the number of characters stored, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "QueryDosDeviceW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern Int32 QueryDosDeviceW(String deviceName, Char[] targetPath, Int32 maxLength);

        public override void Open(String portName, Int32 baudRate, Parity parity, Int32 dataBits, StopBits stopBits)
        {
            this.Close();

            // QueryDosDeviceW exists only on Windows, so the mapping trace is skipped on other
            // platforms.
            if (Helpers.IsWindows())
            {
                this.TraceDeviceMapping(portName);
            }

            this._serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);

            this._serialPort.WriteTimeout = EmbeddedData.GetIntValue(71);
            this._serialPort.ReadTimeout = EmbeddedData.GetIntValue(71);
            this._serialPort.ErrorReceived += this.OnErrorReceived;
            this._serialPort.DataReceived += this.OnDataReceived;
            this._serialPort.Open();

            this.PortName = portName;
        }

        public override void Close()
        {
            if (this._serialPort != null)
            {
                // Handlers are detached first so no later event reaches this instance while the
                // port is torn down.
                this._serialPort.DataReceived -= this.OnDataReceived;
                this._serialPort.ErrorReceived -= this.OnErrorReceived;

                if (this._serialPort.IsOpen)
                {
                    // The base stream is closed before the port itself, and Close and Dispose run
                    // only when the port is still open.
                    this._serialPort.BaseStream.Close();
                    this._serialPort.Close();
                    this._serialPort.Dispose();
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

        private void OnDataReceived(Object sender, SerialDataReceivedEventArgs eventArgs)
        {
            Int32 bytesRead;
            try
            {
                Tracer.Verbose($"[PORT]:{this.PortName}:[EVENT]:{eventArgs.EventType}");

                if (eventArgs.EventType == SerialData.Eof)
                {
                    return;
                }

                // The sender is used so the read targets the port that raised the event.
                var serialPort = sender as SerialPort;
                if (serialPort != null)
                {
                    var bytesToRead = serialPort.BytesToRead;
                    // An event may find nothing waiting, in which case it returns without reading.
                    if (bytesToRead == 0)
                    {
                        Tracer.Warning($"[PORT]:{this.PortName}:[EVENT]: Chars. but 0 BytesToRead");
                        return;
                    }

                    if (this._readData.Length < bytesToRead)
                    {
                        this._readData = new Byte[bytesToRead.NextPowerOf2()];
                    }

                    // Reads only the count reported as waiting, so the read does not wait for more
                    // bytes.
                    bytesRead = serialPort.Read(_readData, 0, bytesToRead);
                    if (bytesRead == 0)
                    {
                        Tracer.Warning($"[PORT]:{this.PortName}:[EVENT]: Chars. but 0 Bytes Read");
                        return;
                    }

                    // Consumers get the shared buffer with an offset and count; the next event's
                    // read overwrites it.
                    this.InvokeDataReceived(_readData, 0, bytesRead);
                }
                else
                {
                    Tracer.Warning($"[PORT]:{this.PortName}:[EVENT]: Chars. but sender is not SerialPort");
                    return;
                }
            }
            catch (Exception e)
            {
                // Any failure during the read is traced and that event's data is dropped.
                Tracer.Error(e, $"[PORT]:{this.PortName}:[EVENT]: DataReceived Exception");
            }
        }

        private void OnErrorReceived(Object sender, SerialErrorReceivedEventArgs eventArgs)
        {
            this.InvokeErrorReceived(eventArgs);
        }

        /// <summary>
        /// Copies characters up to the first NUL, traces "portName &gt;&gt; target" once and
        /// returns. When QueryDosDeviceW fails and returns 0, or no NUL falls within the returned
        /// length, nothing is traced.
        /// </summary>
        private void TraceDeviceMapping(string portName)
        {
            var array = new Char[EmbeddedData.GetIntValue(111)];
            // Passing one less than the array length leaves the last element unused by the call.
            var length = QueryDosDeviceW(portName, array, array.Length - 1);
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                if (array[i] == '\0')
                {
                    Tracer.Trace($"{portName} >> {stringBuilder}");
                    return;
                }

                stringBuilder.Append(array[i]);
            }
        }
    }
}
