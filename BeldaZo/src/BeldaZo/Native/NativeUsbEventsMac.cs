/*
 * Reports USB communication devices arriving and leaving by watching /dev for created and deleted
 * entries, then comparing fresh IOKit device lists against a stored snapshot. The constructor
 * takes the first snapshot, and StartListening must run before any callbacks fire. Each watcher
 * event re-queries the devices, diffs them against the snapshot under a lock, replaces the
 * snapshot and then raises one callback per changed device. StopListening and Dispose detach and
 * release the watcher, while GetSerialUsbDevices is a separate one-shot query that leaves the
 * snapshot untouched.
 */
namespace BeldaZo.Native;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Zalbevan;
using NativeInteropMac.IOKit;

public class NativeUsbEventsMac : INativeUsbEvents, IDisposable
{
    // Poll the USB bus changes by watching /dev directory
    private FileSystemWatcher _fileSystemWatcher = null;
    /// <summary>
    /// Baseline for diffing; every watcher event replaces it with the latest query result.
    /// </summary>
    private List<USBCommunicationDevice> _LastCheckedUsbDevices = null;
    private readonly Object _lastCheckedUsbDevicesLock = new Object();

    public NativeUsbEventsProcessEventHandler DeviceConnected { get; set; }
    public NativeUsbEventsProcessEventHandler DeviceDisconnected { get; set; }

    public NativeUsbEventsMac()
    {
        this._LastCheckedUsbDevices = SerialPortIOKit.GetUSBCommunicationDevices();
    }

    public void Dispose()
    {
        this.StopListening();
    }

    public void StartListening()
    {
        this._fileSystemWatcher = new FileSystemWatcher("/dev");

        this._fileSystemWatcher.Created += this.Fw_Created;
        this._fileSystemWatcher.Deleted += this.Fw_Deleted;

        this._fileSystemWatcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// A single /dev entry change may yield no device changes or several, depending on the diff.
    /// </summary>
    private void Fw_Created(Object sender, FileSystemEventArgs e) => this.CompareUSBDevices(true);

    private void Fw_Deleted(Object sender, FileSystemEventArgs e) => this.CompareUSBDevices(false);

    private void CompareUSBDevices(Boolean connected)
    {
        IEnumerable<USBCommunicationDevice> changedDevices;

        lock (this._lastCheckedUsbDevicesLock)
        {
            var currentDevices = SerialPortIOKit.GetUSBCommunicationDevices();
            // Except compares using the device type's equality and also drops duplicates. For
            // example, a snapshot {A, B} and a current list {A, B, C} on a create event yield C.
            changedDevices = connected ? currentDevices.Except(this._LastCheckedUsbDevices) : this._LastCheckedUsbDevices.Except(currentDevices);
            // Except is deferred, but its arguments were already captured, so replacing the field
            // does not change the pending result enumerated below.
            this._LastCheckedUsbDevices = currentDevices;
        }

        // Callbacks run outside the lock, so a slow handler does not hold up another event's diff.
        foreach (var device in changedDevices)
        {
            if (connected)
            {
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
        // The early return makes repeated calls, or Dispose without StartListening, do nothing.
        if (this._fileSystemWatcher == null)
        {
            return;
        }

        this._fileSystemWatcher.Created -= this.Fw_Created;
        this._fileSystemWatcher.Deleted -= this.Fw_Deleted;

        this._fileSystemWatcher.EnableRaisingEvents = false;
        this._fileSystemWatcher.Dispose();

        this._fileSystemWatcher = null;
    }

    /// <summary>
    /// Runs a fresh query and maps each device, including its port name, without touching the event
    /// snapshot.
    /// </summary>
    public NativeUsbDevice[] GetSerialUsbDevices()
    {
        var usbCommunicationDevices = SerialPortIOKit.GetUSBCommunicationDevices();

        var nativeUsbDevices = new List<NativeUsbDevice>();
        foreach (var usbCommunicationDevice in usbCommunicationDevices)
        {
            var nativeUsbDevice = new NativeUsbDevice
            {
                DeviceId = usbCommunicationDevice.USBDeviceID,
                Vid = usbCommunicationDevice.VendorID,
                Pid = usbCommunicationDevice.ProductID,
                SerialPortName = usbCommunicationDevice.ComName
            };

            nativeUsbDevices.Add(nativeUsbDevice);
        }

        return nativeUsbDevices.ToArray();
    }
}
