// Stand-in for NativeInteropMac.IOKit (the IOKit serial-port enumeration the macOS layer uses): the USB
// communication devices are MacHost's. Plugging one in (Plug) makes its port node under /dev, as macOS
// does (/dev/cu.usbmodem..., linked to the port that stands for the device); unplugging removes it.
namespace NativeInteropMac.IOKit
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using MacFrameworks;

    public sealed class USBCommunicationDevice : IEquatable<USBCommunicationDevice>
    {
        public String USBDeviceID { get; set; }

        public Int32 VendorID { get; set; }

        public Int32 ProductID { get; set; }

        /// <summary>The serial port's path, e.g. /dev/cu.usbmodem14101.</summary>
        public String ComName { get; set; }

        public Boolean Equals(USBCommunicationDevice other)
            => other != null && this.USBDeviceID == other.USBDeviceID && this.VendorID == other.VendorID && this.ProductID == other.ProductID && this.ComName == other.ComName;

        public override Boolean Equals(Object obj) => this.Equals(obj as USBCommunicationDevice);

        public override Int32 GetHashCode() => HashCode.Combine(this.USBDeviceID, this.VendorID, this.ProductID, this.ComName);
    }

    public static class SerialPortIOKit
    {
        private static readonly List<USBCommunicationDevice> _devices = new List<USBCommunicationDevice>();

        public static List<USBCommunicationDevice> GetUSBCommunicationDevices()
        {
            lock (_devices)
            {
                return _devices.Select(d => new USBCommunicationDevice { USBDeviceID = d.USBDeviceID, VendorID = d.VendorID, ProductID = d.ProductID, ComName = d.ComName }).ToList();
            }
        }

        /// <summary>
        /// A USB serial device is plugged in. portTarget is the port that stands for it (a pty or a file); its node
        /// comName (under /dev) links to it.
        /// </summary>
        public static USBCommunicationDevice Plug(String deviceId, Int32 vendorId, Int32 productId, String comName, String portTarget)
        {
            var device = new USBCommunicationDevice { USBDeviceID = deviceId, VendorID = vendorId, ProductID = productId, ComName = comName };
            lock (_devices)
            {
                _devices.Add(device);
            }

            if (File.Exists(comName) || Directory.Exists(comName))
            {
                File.Delete(comName);
            }

            File.CreateSymbolicLink(comName, portTarget);
            MacHost.Record("USB.Plug", $"{deviceId} {vendorId:X4}:{productId:X4} {comName}");
            return device;
        }

        public static void Unplug(String deviceId)
        {
            USBCommunicationDevice[] removed;
            lock (_devices)
            {
                removed = _devices.Where(d => d.USBDeviceID == deviceId).ToArray();
                _devices.RemoveAll(d => d.USBDeviceID == deviceId);
            }

            foreach (var device in removed)
            {
                File.Delete(device.ComName);
                MacHost.Record("USB.Unplug", $"{deviceId} {device.ComName}");
            }
        }
    }
}
