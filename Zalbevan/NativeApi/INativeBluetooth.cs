/*
 * An interface plus three event-argument classes. A caller subscribes to the three events, calls
 * StartListening, then connects by address and sends bytes to it. Each event's arguments carry the
 * device's Bluetooth address, so one subscriber can tell several devices apart.
 */
namespace Zalbevan
{
    using System;

    /// <summary>
    /// Bluetooth devices found nearby, and a data connection to one of them by its address.
    /// </summary>
    public interface INativeBluetooth
    {
        event EventHandler<NativeBluetoothConnectedEventArgs> DeviceConnected;

        event EventHandler<NativeBluetoothDisconnectedEventArgs> DeviceDisconnected;

        event EventHandler<NativeBluetoothDataReceivedEventArgs> DataReceived;

        void StartListening();

        void StopListening();

        /// <summary>
        /// Connect reports success as a Boolean, while Disconnect and Send report nothing; their
        /// outcome shows only through the events.
        /// </summary>
        Boolean Connect(String bluetoothAddress);

        void Disconnect(String bluetoothAddress);

        void Send(String bluetoothAddress, Byte[] data);
    }

    public class NativeBluetoothConnectedEventArgs : EventArgs
    {
        public NativeBluetoothConnectedEventArgs(String bluetoothAddress, String name, Int32 rawSignalStrengthInDBm)
        {
            this.BluetoothAddress = bluetoothAddress;
            this.Name = name;
            this.RawSignalStrengthInDBm = rawSignalStrengthInDBm;
        }

        public String BluetoothAddress { get; }

        public String Name { get; }

        public Int32 RawSignalStrengthInDBm { get; }
    }

    public class NativeBluetoothDisconnectedEventArgs : EventArgs
    {
        public NativeBluetoothDisconnectedEventArgs(String bluetoothAddress) => this.BluetoothAddress = bluetoothAddress;

        public String BluetoothAddress { get; }
    }

    public class NativeBluetoothDataReceivedEventArgs : EventArgs
    {
        public NativeBluetoothDataReceivedEventArgs(String bluetoothAddress, Byte[] data)
        {
            this.BluetoothAddress = bluetoothAddress;
            this.Data = data;
        }

        public String BluetoothAddress { get; }

        /// <summary>
        /// The constructor keeps the array it was given rather than a copy.
        /// </summary>
        public Byte[] Data { get; }
    }
}
