/*
 * Defines the base for platform serial-port wrappers and the event data they raise. Subclasses
 * implement opening, closing, break state and writing, and set PortName. They call the protected
 * Invoke helpers so that received bytes and port errors reach subscribers through DataReceived and
 * ErrorReceived.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.IO.Ports;

    public abstract class SerialPortBase
    {
        private String _portName;

        public abstract void Open(String portName, Int32 baudRate, Parity parity, Int32 dataBits, StopBits stopBits);

        public abstract void Close();

        public abstract Boolean IsOpen();

        public abstract void SetBreakState(Boolean breakState);

        public abstract void Write(Byte[] buffer, Int32 offset, Int32 count);

        public String PortName
        {
            get => this._portName;
            protected set => this._portName = value;
        }

        public event EventHandler<SerialPortDataReceivedEventArgs> DataReceived;

        public event EventHandler<SerialErrorReceivedEventArgs> ErrorReceived;

        /// <summary>
        /// Wraps the segment of data starting at offset and running for count bytes in event args;
        /// with no subscribers, nothing is raised.
        /// </summary>
        protected void InvokeDataReceived(Byte[] data, Int32 offset, Int32 count)
        {
            this.DataReceived?.Invoke(this, new SerialPortDataReceivedEventArgs(data, offset, count));
        }

        /// <summary>
        /// Errors are always traced with the port name, even when no handler is attached.
        /// </summary>
        protected void InvokeErrorReceived(SerialErrorReceivedEventArgs e)
        {
            Tracer.Error($"SerialPort error: Port {this.PortName}, Error = {e.EventType}");
            this.ErrorReceived?.Invoke(this, e);
        }
    }

    public class SerialPortDataReceivedEventArgs : EventArgs
    {
        private readonly Byte[] _data;
        private readonly Int32 _offset;
        private readonly Int32 _count;

        public Byte[] Data => this._data;

        public Int32 Offset => this._offset;

        public Int32 Count => this._count;

        /// <summary>
        /// Keeps the array reference as given, so a handler reads Data from Offset for Count bytes
        /// rather than the whole array.
        /// </summary>
        public SerialPortDataReceivedEventArgs(Byte[] data, Int32 offset, Int32 count)
        {
            this._data = data;
            this._offset = offset;
            this._count = count;
        }
    }
}
