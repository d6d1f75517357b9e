/*
 * Reports Bluetooth devices whose name starts with "Zalbevan CT" as they connect and disconnect,
 * using the native Bluetooth service obtained from the native API at start. Connect events pass a
 * name filter and a 1.5 second per-address throttle before an add event is sent with the address
 * as both key and payload. Disconnect events are forwarded without filtering.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;

    public class BluetoothDiscovery : DeviceDiscovery
    {
        private INativeBluetooth _nativeBluetooth;
        /// <summary>
        /// Last accepted connect time per Bluetooth address. Keys ignore case, and entries are only
        /// added or overwritten, never removed here.
        /// </summary>
        private readonly Dictionary<String, DateTime> _connectedDevices = new Dictionary<String, DateTime>(StringComparer.OrdinalIgnoreCase);

        public BluetoothDiscovery(INativeApi nativeApi) : base(DeviceDiscoveryMediaType.Bluetooth, typeof(BluetoothAdapter), nativeApi)
        {
        }

        protected override void OnStart()
        {
            // Detaches any previous native instance first, so handlers are not registered twice.
            this.OnStop();

            this._nativeBluetooth = this._nativeApi.GetNativeBluetooth();
            // Without native Bluetooth, discovery stays idle: no handlers are attached and nothing
            // listens.
            if (this._nativeBluetooth == null)
            {
                Tracer.Warning("No bluetooth available");
                return;
            }

            this._nativeBluetooth.DeviceConnected += this.OnBluetoothDeviceConnected;
            this._nativeBluetooth.DeviceDisconnected += this.OnBluetoothDeviceDisconnected;
            this._nativeBluetooth.StartListening();
        }

        protected override void OnStop()
        {
            if (this._nativeBluetooth != null)
            {
                this._nativeBluetooth.StopListening();
                this._nativeBluetooth.DeviceDisconnected -= this.OnBluetoothDeviceDisconnected;
                this._nativeBluetooth.DeviceConnected -= this.OnBluetoothDeviceConnected;
                // Clearing the field makes a second OnStop do nothing.
                this._nativeBluetooth = null;
            }
        }

        private void OnBluetoothDeviceConnected(Object sender, NativeBluetoothConnectedEventArgs e)
        {
            // Only devices whose name starts with "Zalbevan CT", ignoring case, are reported;
            // unnamed devices are ignored.
            if ((String.IsNullOrEmpty(e.Name)) || (!e.Name.StartsWithNoCase("Zalbevan CT")))
            {
                return;
            }

            // Filter connection events to avoid reconnecting too frequently, under 1,5 seconds is rejected
            String address;
            // The lock keeps the time check and the update atomic when connect events arrive
            // concurrently for the same address.
            lock (this._connectedDevices)
            {
                address = e.BluetoothAddress;
                if (this._connectedDevices.TryGetValue(address, out var time))
                {
                    var elapsedSinceConnect = DateTime.Now - time;
                    // Example: accepted at 0 ms, a repeat at 1200 ms is dropped without updating
                    // the time, so another at 1600 ms passes because it is measured from the last
                    // accepted connect.
                    if (elapsedSinceConnect.TotalMilliseconds < 1500)
                    {
                        return;
                    }
                }
                this._connectedDevices[address] = DateTime.Now;
            }
            
            Tracer.Trace($"Device access granted: BT address [{address}], name [{e.Name}], signal strength [{e.RawSignalStrengthInDBm} dB]");
            Tracer.Trace($"Adding device: BT address [{address}]");
            this.SendDiscoveryEvent(true, address, address);
            Tracer.Trace($"Added device: BT address [{address}]");
        }

        private void OnBluetoothDeviceDisconnected(Object sender, NativeBluetoothDisconnectedEventArgs e)
        {
            Tracer.Trace($"Device access removed: BT address [{e.BluetoothAddress}]");
            // Unlike connects, disconnects pass no name filter or throttle, and the payload is the
            // address rather than null.
            this.SendDiscoveryEvent(false, e.BluetoothAddress, e.BluetoothAddress);
            Tracer.Trace($"Removed device: BT address [{e.BluetoothAddress}]");
        }
    }
}
