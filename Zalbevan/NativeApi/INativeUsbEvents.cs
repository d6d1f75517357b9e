namespace Zalbevan
{
    using System;

    public delegate void NativeUsbEventsProcessEventHandler(String deviceId, Int32 vid, Int32 pid);

    /// <summary>
    /// USB serial devices: the ones plugged in now, and plugging and unplugging while listening.
    /// </summary>
    public interface INativeUsbEvents : IDisposable
    {
        NativeUsbEventsProcessEventHandler DeviceConnected { get; set; }

        NativeUsbEventsProcessEventHandler DeviceDisconnected { get; set; }

        void StartListening();

        void StopListening();

        NativeUsbDevice[] GetSerialUsbDevices();
    }

    public class NativeUsbDevice
    {
        public String DeviceId { get; set; }

        /// <summary>USB vendor id.</summary>
        public Int32 Vid { get; set; }

        /// <summary>USB product id.</summary>
        public Int32 Pid { get; set; }

        /// <summary>The serial port the device opens as (e.g. /dev/cu.usbmodem1101).</summary>
        public String SerialPortName { get; set; }

        public override String ToString() => $"{this.DeviceId} {this.Vid:X4}:{this.Pid:X4} {this.SerialPortName}";
    }
}
