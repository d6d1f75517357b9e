using System;

namespace EvteFen.Devices
{
    [Flags]
    public enum DeviceDiscoveryMediaType
    {
        // Other names the discoveries and device managers use (declared first, so that a value
        // prints with its own name).
        Network = NetworkAdapter,
        HTTP = NetworkAdapter,
        /// <summary>
        /// The console family's connection (MIDI over USB or the network).
        /// </summary>
        EthernetAndUsb = Midi,
        USB = Usb,
        UsbViaRawUsbProtocol = Hid,
        Bt = Bluetooth,
        None = 0,
        Midi = 1,
        NetworkAdapter = 2,
        Bluetooth = 4,
        FileSystem = 8,
        Serial = 16,
        Remote = 32,
        Hid = 64,
        /// <summary>
        /// The device simulator running on this machine, announced by its runtime port file.
        /// </summary>
        Emulator = 128,
        /// <summary>
        /// Devices attached to this machine: USB serial ones and the simulator standing in for one.
        /// </summary>
        Usb = Serial | Emulator,
        BluetoothDirectIo = 256,
        /// <summary>
        /// Every bit except the sign bit is set, so All contains each flag.
        /// </summary>
        All = Int32.MaxValue
    }
}
