namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;

    public class BluetoothDiscovery : DeviceDiscovery
    {
        private INativeBluetooth _bt;
        /// <summary>
        /// Case-insensitive keys make addresses that differ only in letter case share one
        /// timestamp.
        /// </summary>
        private readonly Dictionary<String, DateTime> _connectedDevices = new Dictionary<String, DateTime>(StringComparer.OrdinalIgnoreCase);

        public BluetoothDiscovery(INativeApi nativeApi) : base(DeviceDiscoveryMediaType.Bluetooth, typeof(BluetoothAdapter), nativeApi)
        {
        }

        protected override void OnStart()
        {
            // Detaches from any previous native object first so handlers are never attached twice.
            this.OnStop();

            this._bt = this._nativeApi.GetNativeBluetooth();
            // Without native Bluetooth no events are ever raised by this discovery.
            if (this._bt == null)
            {
                Tracer.Warning("No bluetooth available");
                return;
            }

            this._bt.DeviceConnected += this.OnBluetoothDeviceConnected;
            this._bt.DeviceDisconnected += this.OnBluetoothDeviceDisconnected;
            this._bt.StartListening();
        }

        protected override void OnStop()
        {
            if (this._bt != null)
            {
                this._bt.StopListening();
                this._bt.DeviceDisconnected -= this.OnBluetoothDeviceDisconnected;
                this._bt.DeviceConnected -= this.OnBluetoothDeviceConnected;
                this._bt = null;
            }
        }

        private void OnBluetoothDeviceConnected(Object a, NativeBluetoothConnectedEventArgs b)
        {
            // Only devices whose name starts with "Zalbevan CT", ignoring case, are reported;
            // unnamed devices are ignored.
            if ((String.IsNullOrEmpty(b.Name)) || (!b.Name.StartsWithNoCase("Zalbevan CT")))
            {
                return;
            }

            // Filter connection events to avoid reconnecting too frequently, under 1,5 seconds is rejected
            String address;
            lock (this._connectedDevices)
            {
                address = b.BluetoothAddress;
                if (this._connectedDevices.TryGetValue(address, out var time))
                {
                    var elapsedSinceConnect = DateTime.Now - time;
                    // A connect 1.2 s after the last accepted one is dropped; one at 1.6 s is
                    // reported.
                    if (elapsedSinceConnect.TotalMilliseconds < 1500)
                    {
                        return;
                    }
                }
                // Stored only when accepted, so the 1.5 s window counts from the last reported
                // connect, not from dropped ones.
                this._connectedDevices[address] = DateTime.Now;
            }
            
            Tracer.Trace($"Device access granted: BT address [{address}], name [{b.Name}], signal strength [{b.RawSignalStrengthInDBm} dB]");
            Tracer.Trace($"Adding device: BT address [{address}]");
            this.SendDiscoveryEvent(true, address, address);
            Tracer.Trace($"Added device: BT address [{address}]");
        }

        private void OnBluetoothDeviceDisconnected(Object a, NativeBluetoothDisconnectedEventArgs b)
        {
            Tracer.Trace($"Device access removed: BT address [{b.BluetoothAddress}]");
            // Disconnects pass no name or time filter, and the address stays in _connectedDevices.
            this.SendDiscoveryEvent(false, b.BluetoothAddress, b.BluetoothAddress);
            Tracer.Trace($"Removed device: BT address [{b.BluetoothAddress}]");
        }
    }
}
