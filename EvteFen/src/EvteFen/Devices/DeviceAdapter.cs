namespace EvteFen.Devices
{
    using System;
    using System.IO;

    /// <summary>
    /// Base class for building device connection adapters to support connecting and exchanging data with a device.
    /// </summary>
    /// <remarks>
    /// Classes that inherit from this class must override the DoConnect method to
    /// perform the operation to connect to the device. This method will be called
    /// by the Connect method only if the device is not already connected.
    /// Classes that inherit from this class must also override the DoSend method for
    /// sending data to the device. This method will be called by the Send method only
    /// if the device connection is established and active.
    /// </remarks>
    public abstract class DeviceAdapter : IDisposable
    {
        private static readonly String _deviceMessageLogDirectoryPath;
        /// <summary>
        /// Static, so one switch covers every adapter. Turning it on at run time affects only
        /// messages written after that point.
        /// </summary>
        public static Boolean IsDeviceMessageLoggingEnabled { get; set; } = false;

        public static String DeviceMessageLogDirectoryPath => _deviceMessageLogDirectoryPath;

        protected readonly INativeApi _nativeApi;

        private readonly String _logFilePath;

        static DeviceAdapter()
        {
            // Failures here are only traced, so type initialization never throws. If the failure
            // comes before the path is set, DeviceMessageLogDirectoryPath stays null.
            try
            {
                // When logging is enabled the data sent to and received from 
                IsDeviceMessageLoggingEnabled = File.Exists(Path.Combine(Helpers.GetZalbevanDataDirectory(), "ZalbevanMessageLoggingEnabled.txt"));
                Tracer.Trace($"DeviceAdapter.IsDeviceMessageLoggingEnabled: {IsDeviceMessageLoggingEnabled}");

                _deviceMessageLogDirectoryPath = Path.Combine(Tracer.GetLogFileDirectory(), "DeviceMessageLogs");
                Tracer.Trace($"DeviceAdapter.DeviceMessageLogDirectoryPath: '{_deviceMessageLogDirectoryPath}'.");
                // Each process start deletes the logs left by the previous run, so message logs
                // only ever cover the current run.
                IoHelpers.DeleteDirectory(_deviceMessageLogDirectoryPath);
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, $"Unexpected exception creating message logs for device messages.");
            }
        }

        /// <summary>
        /// Name of the class implementing the device connection. Set in the constructor.
        /// </summary>
        public String Name { get; }

        /// <summary>
        /// The type of device.
        /// </summary>
        public Zalbevan.DeviceType DeviceType { get; }

        /// <summary>
        /// Contains an identifier of the device. The format is implementation specific.
        /// </summary>
        public String DeviceId { get; }

        /// <summary>
        /// Indicates if the device is current connected.
        /// </summary>
        public Boolean IsConnected { get; protected set; } = false;


        /// <summary>
        /// Event to notify that data has been reported from the device.
        /// </summary>
        public event EventHandler<DeviceRawDataEventArgs> DataReceived;

        /// <summary>
        /// Event to notify that this device has disconnected.
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;


        /// <summary>
        /// Constructor initializes device information from the arguments.
        /// </summary>
        protected DeviceAdapter(Zalbevan.DeviceType deviceType, String deviceId, INativeApi nativeApi)
        {
            // The runtime type, so this is the derived adapter's name, not DeviceAdapter.
            this.Name = this.GetType().Name;
            this.DeviceType = deviceType;
            this.DeviceId = deviceId;

            _nativeApi = nativeApi;

            try
            { 
                // This is a directory, not a file: each adapter instance gets its own folder,
                // named by creation time and the sanitized device id, and every message is a
                // separate file inside it. If this fails, the path stays null and WriteLogFile
                // only traces the resulting exception.
                this._logFilePath = Path.Combine(DeviceMessageLogDirectoryPath, $"{Tracer.GetDateTime()}-{IoHelpers.ReplaceInvalidFileNameChars(deviceId)}");
                Tracer.Trace($"DeviceAdapter for device '{deviceId}' creating new log file '{_logFilePath}'.");
            }
            catch (Exception exception)
            {
                Tracer.Warning("Failed creating new DeviceAdapter", exception);
            }
        }

        /// <summary>
        /// Method to connect with the device. Class inheriting from DeviceAdapter
        /// must override DoConnect.
        /// </summary>
        protected abstract Boolean DoConnect();

        /// <summary>
        /// Connect to the device. Class inheriting from DeviceAdapter must override
        /// DoConnect to establish the connection.
        /// </summary>
        public Boolean Connect()
        {
            try
            {
                Tracer.Trace($"DeviceAdapter.Connect for DeviceId '{DeviceId}' double checking state.");

                // Already connected returns false, the same result as a failed connect, and
                // DoConnect is not called again.
                if (this.IsConnected)
                {
                    Tracer.Warning("DeviceAdapter connection requested when already connected.");
                    return false;
                }
                else
                {
                    // DoConnect's result alone decides IsConnected. An exception from it forces
                    // false below.
                    this.IsConnected = this.DoConnect();
                }

                if (this.IsConnected)
                {
                    Tracer.Trace("DeviceAdapter.DoConnect called.");
                }
                else
                {
                    Tracer.Warning("DeviceAdapter.Connect() failed.");
                }
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, "Unexpected exception opening connection");
                this.IsConnected = false;
            }

            return this.IsConnected;
        }

        /// <summary>
        /// Method to disconnect with the device. Class inheriting from DeviceAdapter
        /// must override DoDisconnect.
        /// </summary>
        protected abstract Boolean DoDisconnect();

        /// <summary>
        /// Disconnect from the device. Class inheriting from DeviceAdapter must override
        /// DoDisconnect to disconnect the connection.
        /// </summary>
        public Boolean Disconnect()
        {
            try
            {
                Tracer.Trace($"DeviceAdapter.Disconnect for DeviceId '{DeviceId}' double checking state.");

                if (!this.IsConnected)
                {
                    Tracer.Warning("DeviceAdapter disconnect requested when not connected.");
                    // Returns early, so no DeviceDisconnected event is raised for a second
                    // disconnect.
                    return true;
                }
                else
                {
                    // Cleared before DoDisconnect so the adapter counts as disconnected even if
                    // DoDisconnect throws. Its return value is ignored.
                    this.IsConnected = false;
                    this.DoDisconnect();
                    Tracer.Trace("DeviceAdapter.DoDisconnect called.");
                }
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, "Unexpected an exception disconnecting");
            }

            // Raised after both a clean disconnect and an exception from DoDisconnect. Disconnect
            // always returns true.
            this.SendDeviceDisconnectedEvent();

            return true;
        }

        /// <summary>
        /// Method to send data to the device. Class inheriting from DeviceAdapter
        /// must override DoSend and actually delivery the data using the OS
        /// and device transport.
        /// </summary>
        protected abstract Boolean DoSend(Byte[] data);

        /// <summary>
        /// Method to send data to the Device.
        /// Calls DoSend after logging.
        /// This method is used by the manager layer to send data to the connected device.
        /// </summary>
        public Boolean Send(Byte[] data)
        {
            try
            {
                // A null array throws here and is caught below, so Send returns false.
                Tracer.Verbose($"DeviceAdapter.Send() to DeviceId: '{DeviceId}' - Sending {data.Length} data bytes, data: {data.GetExtract(50)}");

                if (!this.IsConnected)
                {
                    Tracer.Warning($"DeviceAdapter.Send not connected to DeviceId '{DeviceId}'.");
                    return false;
                }

                // Logged before delivery, so a logged outgoing message may not have reached the
                // device.
                this.WriteLogFile('>', data);

                return this.DoSend(data);
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, $"Unexpect exception sending data to DeviceId: {this.DeviceId}.");
            }

            return false;
        }

        /// <summary>
        /// Send the data received event from the device.
        /// This method is used by this class for all data reports.
        /// </summary>
        protected void SendDataReceivedEvent(Byte[] data)
        {
            Tracer.Verbose($"DeviceAdapter.SendDataReceivedEvent() from DeviceId: '{DeviceId}' - Received {data.Length} data bytes, data: {data.GetExtract(50)}");

            this.WriteLogFile('<', data);

            // Copied to a local so a handler removed between the check and the call cannot leave a
            // null delegate.
            var dataReceived = this.DataReceived;
            if (dataReceived is not null)
            {
                Helpers.BeginInvoke(dataReceived, this, new DeviceRawDataEventArgs(-1, this.DeviceType, this.DeviceId, data));
            }
        }

        protected void SendDeviceDisconnectedEvent()
        {
            Tracer.Trace("DeviceAdapter.SendDeviceDisconnectedEvent() device '" + this.DeviceId + "' has disconnected.");

            var deviceDisconnected = this.DeviceDisconnected;
            if (deviceDisconnected is not null)
            {
                Helpers.BeginInvoke(deviceDisconnected, this, new DeviceDisconnectedEventArgs(-1, this.DeviceType, this.DeviceId));
            }
        }

        private void WriteLogFile(Char direction, Byte[] data)
        {
            if (DeviceAdapter.IsDeviceMessageLoggingEnabled)
            {
                try
                {
                    // The file name carries byte 9 as two hex digits and byte 1 in decimal, with
                    // the direction character between them. For example, 0x1F at index 9 and 5 at
                    // index 1 give "1F" and "5". Messages too short for either index leave that
                    // part empty.
                    var second = data.Length > 9 ? data[9].ToString("X2") : "";
                    var third = data.Length > 1 ? data[1].ToString() : "";

                    var filePath = Path.Combine(this._logFilePath, $"{Tracer.GetDateTime()}_{second + "_" + direction + "_" + third}.txt");
                    {
                        // Created on first write because the static constructor removed the log
                        // root.
                        IoHelpers.EnsureDirectoryExists(this._logFilePath);
                        IoHelpers.WriteBinaryFile(filePath, data);

                    }
                }
                catch (Exception exception)
                {
                    Tracer.Warning(exception, "Unexpected exception writing device message log file.");
                }
            }
        }

        private Boolean _isDisposed = false;

        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._isDisposed)
            {
                // If disposing equals true, free events
                if (disposing)
                {
                    // Dropping subscribers releases their handlers. Dispose does not disconnect
                    // the device; only the first call does anything.
                    this.DataReceived = null;
                    this.DeviceDisconnected = null;
                }

                this._isDisposed = true;
            } // if
        } // Dispose

        public void Dispose()
        {
            this.Dispose(true);
        } // void
    } // class
} // ns
