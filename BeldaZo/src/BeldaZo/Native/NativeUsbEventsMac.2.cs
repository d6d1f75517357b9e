/*
 * Reports USB serial communication devices being attached or removed on macOS. Any file creation
 * or deletion in /var/run is used only as a trigger to re-query IOKit and compare the result with
 * a cached snapshot. Devices found only in the new list raise DeviceConnected, and devices found
 * only in the old list raise DeviceDisconnected. StartListening must be called before events
 * arrive, and StopListening or Dispose unhooks and releases the watcher.
 */
namespace BeldaZo.Native
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using global::Zalbevan;
    using global::NativeInteropMac.IOKit;

    public class NativeUsbEventsMac : INativeUsbEvents
    {
        private FileSystemWatcher _fw;

        private List<USBCommunicationDevice> _currentDevices;

        private NativeUsbEventsProcessEventHandler _deviceConnected;

        private NativeUsbEventsProcessEventHandler _deviceDisconnected;


        public NativeUsbEventsMac()
        {
            // The snapshot taken here is the baseline for the first comparison, so devices
            // attached before StartListening are reported on the first trigger.
            this._currentDevices = SerialPortIOKit.GetUSBCommunicationDevices();
        }

        public NativeUsbEventsProcessEventHandler DeviceConnected
        {
            get
            {
                return this._deviceConnected;
            }
            set
            {
                this._deviceConnected = value;
            }
        }

        public NativeUsbEventsProcessEventHandler DeviceDisconnected
        {
            get
            {
                return this._deviceDisconnected;
            }
            set
            {
                this._deviceDisconnected = value;
            }
        }

        public void Dispose() => this.StopListening();

        public void StartListening()
        {
            // The names of the changed files are never inspected; any change in this folder starts
            // a full re-query.
            this._fw = new FileSystemWatcher("/var/run/");
            this._fw.Created += new FileSystemEventHandler(this.Fw_Created);
            this._fw.Deleted += new FileSystemEventHandler(this.Fw_Deleted);
            this._fw.EnableRaisingEvents = true;
        }

        private void Fw_Created(object sender, FileSystemEventArgs e)
        {
            this.CompareUSBDevices(true);
        }

        private void Fw_Deleted(object sender, FileSystemEventArgs e)
        {
            this.CompareUSBDevices(false);
        }

        /// <summary>
        /// The flag picks the direction of the comparison, and the snapshot is replaced either way.
        /// </summary>
        private void CompareUSBDevices(Boolean connected)
        {
            IEnumerable<USBCommunicationDevice> disconnectedDevices;
            lock (this._currentDevices)
            {
                List<USBCommunicationDevice> newCurrentDevices = SerialPortIOKit.GetUSBCommunicationDevices();
                // Only one direction is compared per trigger, so a change of the other kind is
                // absorbed into the new snapshot without an event. For example, old {A,B} and new
                // {B,C} on a creation reports C, while A's removal is never reported.
                disconnectedDevices = connected ? newCurrentDevices.Except(this._currentDevices) : this._currentDevices.Except(newCurrentDevices);
                this._currentDevices = newCurrentDevices;
            }
            // Except is evaluated lazily here, after the lock, against the two lists captured
            // above; it holds added devices when connected is true.
            foreach (USBCommunicationDevice device in disconnectedDevices)
            {
                if (connected)
                {
                    // Handlers run on the watcher's callback thread, outside the lock.
                    this.DeviceConnected?.Invoke(device.USBDeviceID, device.VendorID, device.ProductID);
                }
                else
                {
                    this.DeviceDisconnected?.Invoke(device.USBDeviceID, device.VendorID, device.ProductID);
                }
            }
        }

        public void StopListening()
        {
            if (this._fw != null)
            {
                // A new delegate for the same method and target is equal to the one added, so this
                // removes the original subscription.
                this._fw.Created -= new FileSystemEventHandler(this.Fw_Created);
                this._fw.Deleted -= new FileSystemEventHandler(this.Fw_Deleted);
                this._fw.EnableRaisingEvents = false;
                this._fw.Dispose();
                // Clearing the field makes repeated StopListening calls no-ops and allows
                // StartListening to create a new watcher.
                this._fw = null;
            }
        }

        /// <summary>
        /// Queries IOKit anew and leaves the event snapshot alone, mapping each device's id, port
        /// name, vendor and product id.
        /// </summary>
        public NativeUsbDevice[] GetSerialUsbDevices()
        {
            List<USBCommunicationDevice> comDevices = SerialPortIOKit.GetUSBCommunicationDevices();
            List<NativeUsbDevice> nativeUsbDevices = new List<NativeUsbDevice>();
            foreach (USBCommunicationDevice dev in comDevices)
            {
                NativeUsbDevice nativedev = new NativeUsbDevice();
                nativedev.DeviceId = dev.USBDeviceID;
                nativedev.SerialPortName = dev.ComName;
                nativedev.Vid = dev.VendorID;
                nativedev.Pid = dev.ProductID;
                
                nativeUsbDevices.Add(nativedev);
            }
            return nativeUsbDevices.ToArray();
        }
    }
}
