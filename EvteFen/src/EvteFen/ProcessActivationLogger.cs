namespace EvteFen
{
    using System;
    using System.IO;

    /// <summary>
    /// The log of what the service follows: the active process, the application each device
    /// switches to and the configuration windows opened and closed, one time-stamped line each, in
    /// ProcessActivation.log in the service's log directory.
    /// </summary>
    public sealed class ProcessActivationLogger
    {
        public const String LogFileName = "ProcessActivation.log";

        private readonly Object _lock = new Object();

        public static ProcessActivationLogger Instance { get; } = new ProcessActivationLogger();

        private ProcessActivationLogger()
        {
        }

        /// <summary>Writes a line; with <paramref name="traceToo"/> also to the service log.</summary>
        public void WriteLine(String text, Boolean traceToo)
        {
            if (traceToo)
            {
                Tracer.Trace(text);
            }

            try
            {
                var filePath = Path.Combine(Tracer.GetLogFileDirectory(), LogFileName);
                lock (this._lock)
                {
                    IoHelpers.EnsureFileDirectoryExists(filePath);
                    File.AppendAllText(filePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "ProcessActivationLogger: cannot write the log");
            }
        }

        public void WriteDevice(DeviceType deviceType, String applicationName)
            => this.WriteLine($"Device {deviceType}: {applicationName}", false);

        public void WriteConfigurationWindow(String configurationWindowType, Boolean isOpened)
            => this.WriteLine($"Configuration window {configurationWindowType} {(isOpened ? "opened" : "closed")}", false);
    }
}
