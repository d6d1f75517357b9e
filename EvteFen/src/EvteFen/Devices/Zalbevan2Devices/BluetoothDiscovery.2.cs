/*
 * Turns connect and disconnect notifications from the native Bluetooth layer into found and lost
 * discovery events for devices whose name begins with the device prefix. OnStart calls OnStop
 * first, then hooks the handlers and starts listening, so a restart subscribes only once. Connects
 * are deduplicated per address through a lock-guarded timestamp map, while disconnects pass
 * straight through.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;

    public class BluetoothDiscovery : DeviceDiscovery
    {
        private INativeBluetooth _nativeBluetooth;

        /// <summary>
        /// Last announce time per Bluetooth address; the comparer makes addresses that differ only
        /// in letter case count as one device.
        /// </summary>
        private readonly Dictionary<String, DateTime> _discoveredDevices =
            new Dictionary<String, DateTime>(StringComparer.OrdinalIgnoreCase);

        public BluetoothDiscovery(INativeApi nativeApi) :
            base(DeviceDiscoveryMediaType.BluetoothLowEnergy, typeof(BluetoothAdapter), nativeApi)
        {
        }

        protected override void OnStart()
        {
            this.OnStop();

            // BLE perimeter module
            if (this._nativeApi.GetNativeBluetooth() is { } nativeBluetooth)
            {
                this._nativeBluetooth = nativeBluetooth;
                this._nativeBluetooth.DeviceConnected += this.OnBluetoothDeviceConnected;
                this._nativeBluetooth.DeviceDisconnected += this.OnBluetoothDeviceDisconnected;
                this._nativeBluetooth.StartListening();
            }
            else
            {
                Tracer.Warning("BluetoothAdapter not available");
            }
        }

        protected override void OnStop()
        {
            if (this._nativeBluetooth is not null)
            {
                this._nativeBluetooth.StopListening();
                this._nativeBluetooth.DeviceConnected -= this.OnBluetoothDeviceConnected;
                this._nativeBluetooth.DeviceDisconnected -= this.OnBluetoothDeviceDisconnected;
                this._nativeBluetooth = null;
            }
        }

        private void OnBluetoothDeviceConnected(Object sender, NativeBluetoothConnectedEventArgs e)
        {
            // Unnamed devices and names lacking the device prefix raise no event.
            if (String.IsNullOrEmpty(e.Name) || !e.Name.StartsWithNoCase(Constants.ZalbevanDevicePartialBluetoothName))
            {
                return;
            }

            var address = e.BluetoothAddress;

            lock (this._discoveredDevices)
            {
                if (this._discoveredDevices.TryGetValue(address, out var timestamp))
                {
                    var elapsedTime = DateTime.Now - timestamp;
                    // A repeat connect within 500 ms of the last announce is dropped: a second
                    // connect 300 ms after the first returns here, while one at 800 ms is logged
                    // as a renewal and announced again.
                    if (elapsedTime.TotalMilliseconds < 500)
                    {
                        return;
                    }

                    Tracer.Trace(
                        $"Renewing discovery event for device with address {address}, elapsed time {elapsedTime.TotalMilliseconds:F2} ms");
                }

                Tracer.Trace($"Device connected to Bluetooth adapter {e.Name}, {e.BluetoothAddress}, {e.RawSignalStrengthInDBm}");

                // Refreshing the timestamp restarts the 500 ms window from this announce.
                this._discoveredDevices[address] = DateTime.Now;
            }

            // The event is raised outside the lock, with the address as both key and payload.
            this.SendDiscoveryEvent(true, address, address);
            Tracer.Trace($"Discovered {e.Name} at address {address}");
        }

        private void OnBluetoothDeviceDisconnected(Object sender, NativeBluetoothDisconnectedEventArgs e)
        {
            Tracer.Trace($"Device disconnected from Bluetooth adapter having address {e.BluetoothAddress}");
            Tracer.Trace($"BluetoothDiscovery - device lost at address {e.BluetoothAddress}");
            // Disconnects are not filtered by name or time.
            this.SendDiscoveryEvent(false, e.BluetoothAddress, e.BluetoothAddress);
        }
    }
}
