/*
 * Provides a base class for device connections that keeps track of the connection state and leaves
 * the real connect, disconnect and send work to subclasses through the `Do*` methods. The public
 * `Connect`, `Disconnect` and `Send` methods check `IsConnected`, log, catch exceptions and return
 * a bool. Subclasses report incoming bytes through `SendDataReceivedEvent`, which raises
 * `DataReceived` through `Helpers.BeginInvoke`. When logging is turned on, a static switch saves
 * each sent or received message as a `.raw` file in a folder for each instance.
 */
using System;
using System.IO;

namespace EvteFen.Devices
{
    public abstract class DeviceAdapter : IDisposable
    {
        // ===== Public API =====
        public string Name => this.name;
        public DeviceType DeviceType => this.deviceType;
        public string DeviceId => this.deviceId;
        public bool IsConnected { get => this.isConnected; protected set => this.isConnected = value; }

        public event EventHandler<DeviceRawDataEventArgs> DataReceived;

        public event EventHandler<DeviceEventArgs> DeviceDisconnected;

        protected abstract bool DoConnect();

        protected abstract bool DoDisconnect();

        protected abstract bool DoSend(byte[] data);

        // ===== Ctor =====
        protected DeviceAdapter(DeviceType deviceType, string deviceId, INativeApi nativeApi)
        {
            this.name = this.GetType().Name; this.deviceType = deviceType; this.deviceId = deviceId; this._nativeApi = nativeApi;
            try
            {
                // The folder name joins a timestamp and the device id with invalid file-name
                // characters replaced. If this throws, only a warning is logged and
                // `messageLogFolderPath` stays null.
                this.messageLogFolderPath = Path.Combine(DeviceMessageLogDirectoryPath, $"{Tracer.GetDateTime()}_{IoHelpers.ReplaceInvalidFileNameChars(deviceId)}");
                Tracer.Trace($"Created '{deviceId}' on message log folder '{this.messageLogFolderPath}'");
            }
            catch (Exception ex) { Tracer.Warning("Failed to create device message logging folder", ex); }
        }

        // ===== Connect lifecycle =====
        public bool Connect()
        {
            try
            {
                Tracer.Trace($"Connect to device '{DeviceId}'...");
                // A second `Connect` call while connected returns false, not true, and leaves the
                // connection unchanged.
                if (this.IsConnected) { Tracer.Warning("Connect - already connected"); return false; }
                // The result of `DoConnect` becomes the state. An exception from it is caught
                // below and forces `IsConnected` to false.
                this.IsConnected = this.DoConnect();
                if (this.IsConnected) Tracer.Trace("Connect - succeeded"); else Tracer.Warning("Connect - failed");
            }
            catch (Exception ex) { Tracer.Warning(ex, "Connect - exception"); this.IsConnected = false; }
            return this.IsConnected;
        }

        public bool Disconnect()
        {
            try
            {
                Tracer.Trace($"Disconnect from device '{DeviceId}'...");
                // The flag is cleared before `DoDisconnect` runs, and its return value is ignored.
                // If `DoDisconnect` throws, the adapter still counts as disconnected.
                if (this.IsConnected) { this.IsConnected = false; this.DoDisconnect(); Tracer.Trace("Disconnecting..."); }
                else { Tracer.Warning("Disconnect - already disconnected"); return true; }
            }
            catch (Exception ex) { Tracer.Warning(ex, "Disconnect - exception"); }
            // This is reached after a real disconnect attempt even if it threw. The early return
            // for an already disconnected adapter skips the event.
            this.SendDeviceDisconnectedEvent();
            return true;
        }

        // ===== Data I/O =====
        public bool Send(byte[] data)
        {
            try
            {
                // A null `data` throws here, before the connection check. The catch turns it into
                // a false result.
                Tracer.Verbose($"→: device: '{DeviceId}', length: {data.Length}, bytes: '{data.GetExtract()}'");
                if (!this.IsConnected) { Tracer.Warning($"Send - already disconnected - device '{DeviceId}'"); return false; }
                // The message is logged as outgoing before `DoSend` runs, so a file exists even
                // when sending fails.
                this.WriteLogFile('o', data);
                return this.DoSend(data);
            }
            catch (Exception ex) { Tracer.Warning(ex, $"Send - exception - device '{DeviceId}'"); return false; }
        }

        protected void SendDataReceivedEvent(byte[] data)
        {
            Tracer.Verbose($"←: device: '{DeviceId}', length: {data.Length}, bytes: '{data.GetExtract()}'");
            this.WriteLogFile('r', data);

            // Copying the handler to a local means an unsubscribe between the null check and the
            // call cannot leave a null delegate.
            EventHandler<DeviceRawDataEventArgs> eventHandler = this.DataReceived;
            if (eventHandler == null) return;

            Helpers.BeginInvoke(eventHandler, this, new DeviceRawDataEventArgs(-1L, DeviceType, DeviceId, data));
        }

        protected void SendDeviceDisconnectedEvent()
        {
            Tracer.Trace($"Device '{DeviceId}' disconnected");
            EventHandler<DeviceEventArgs> eventHandler = this.DeviceDisconnected;
            if (eventHandler == null) return;
            Helpers.BeginInvoke(eventHandler, this, new DeviceDisconnectedEventArgs(-1L, DeviceType, DeviceId));
        }

        // ---------- Logging for debugging device messages ----------

        private void WriteLogFile(char direction, byte[] data)
        {
            if (!DeviceAdapter.IsDeviceMessageLoggingEnabled) return;
            try
            {
                // Builds the file name from a timestamp, byte 9 as two hex digits, the direction
                // and byte 1 in decimal. "XX" stands in when the message is too short. For
                // example, a received message with data[9]=0x3A and data[1]=5 gives
                // "<time>_3A_r_5.raw".
                string s = (data.Length > 9) ? data[9].ToString("X2") : "XX";
                string s2 = (data.Length > 1) ? data[1].ToString() : "XX";
                string path = Path.Combine(this.messageLogFolderPath, $"{Tracer.GetDateTime()}_{s}_{direction}_{s2}.raw");
                // The folder is only created when the first message is logged.
                IoHelpers.EnsureDirectoryExists(this.messageLogFolderPath);
                IoHelpers.WriteBinaryFile(path, data);
            }
            catch (Exception ex) { Tracer.Warning(ex, "Exception while writing device message log file"); }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Only the event subscriptions are released. The connection is not closed here.
                if (disposing) { this.DataReceived = null; this.DeviceDisconnected = null; }
                this.disposed = true;
            }
        }
        /// <summary>
        /// Repeated calls do nothing after the first because of the `disposed` flag.
        /// </summary>
        public void Dispose() => this.Dispose(true);

        // ===== Fields =====
        static DeviceAdapter()
        {
            try
            {
                // Logging turns on when a marker file exists in the data directory. The public
                // setter can change this later.
                IsDeviceMessageLoggingEnabled = File.Exists(Path.Combine(Helpers.GetZalbevanDataDirectory(), @"EnableDeviceMessageLogging.txt"));
                Tracer.Trace($"Device message logging enabled: {IsDeviceMessageLoggingEnabled}");
                deviceMessageLogDirectoryPath = Path.Combine(Tracer.GetLogFileDirectory(), "DeviceMessageLog");
                Tracer.Trace(string.Concat("Logging device messages to '", DeviceMessageLogDirectoryPath, "'"));
                // Each run clears the log directory left by the previous one. If an earlier step
                // threw, logging stays off.
                IoHelpers.DeleteDirectory(DeviceMessageLogDirectoryPath);
            }
            catch (Exception ex) { Tracer.Warning(ex, "Failed to evaluate device message logging"); }
        }

        protected readonly INativeApi _nativeApi;

        public static bool IsDeviceMessageLoggingEnabled
        {
            get => DeviceAdapter.isDeviceMessageLoggingEnabled; set => DeviceAdapter.isDeviceMessageLoggingEnabled = value;
        }

        public static string DeviceMessageLogDirectoryPath => DeviceAdapter.deviceMessageLogDirectoryPath;

        private static bool isDeviceMessageLoggingEnabled;

        private static readonly string deviceMessageLogDirectoryPath;

        private readonly string messageLogFolderPath;

        private readonly string name;

        private readonly string deviceId;

        private readonly DeviceType deviceType;

        private bool isConnected;

        private bool disposed;
    }
}
