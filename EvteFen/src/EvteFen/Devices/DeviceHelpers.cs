namespace EvteFen.Devices
{
    using System;

    /// <summary>
    /// Tells the product's devices from others by their USB ids or device id.
    /// </summary>
    public static class DeviceHelpers
    {
        /// <summary>The product's USB vendor id (VID_2EC2 in device ids).</summary>
        public const Int32 ZalbevanVendorId = 0x2EC2;

        /// <summary>A console of the first family: the product's USB MIDI devices (product ids 1 and 2).</summary>
        public static Boolean IsZalbevan1Device(Int32 vid, Int32 pid) => vid == ZalbevanVendorId && (pid == 0x0001 || pid == 0x0002);

        /// <summary>A device of the product: a supported serial device id, or one that names the product.</summary>
        public static Boolean IsZalbevanDevice(String deviceId)
            => !String.IsNullOrEmpty(deviceId) && (SerialDeviceFilter.IsSupportedSerialDevice(deviceId) || deviceId.ContainsNoCase("Zalbevan"));
    }
}
