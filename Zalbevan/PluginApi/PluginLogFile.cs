namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>
    /// A plugin's own log: one text file per plugin in the Plugins folder of the service's log
    /// folder, besides the service's trace.
    /// </summary>
    public class PluginLogFile
    {
        private readonly Object _lock = new Object();

        public PluginLogFile()
            : this(null)
        {
        }

        public PluginLogFile(String pluginName)
        {
            // A directory path names the plugin by its folder.
            this.PluginName = String.IsNullOrEmpty(pluginName) ? "Plugin" : Path.GetFileName(pluginName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        public String PluginName { get; private set; }

        public static String GetLogFilePath(String pluginName) => Path.Combine(PluginLogFile.GetLogDirectoryPath(), $"{pluginName}.log");

        /// <summary>
        /// Deletes every plugin's log file (done when the plugins are loaded anew).
        /// </summary>
        public static void Clear()
        {
            var directoryPath = PluginLogFile.GetLogDirectoryPath();
            if (!Directory.Exists(directoryPath))
            {
                return;
            }

            foreach (var filePath in Directory.GetFiles(directoryPath, "*.log"))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Names the log after the plugin once its name is known, and starts it.
        /// </summary>
        public void Start(String pluginName)
        {
            this.PluginName = pluginName;
            this.Info("Log started");
        }

        public void Verbose(String message) => this.Write("VERBOSE", message, null);

        public void Info(String message) => this.Write("INFO", message, null);

        public void Warning(String message) => this.Write("WARNING", message, null);

        public void Warning(Exception exception, String message) => this.Write("WARNING", message, exception);

        public void Error(String message) => this.Write("ERROR", message, null);

        public void Error(Exception exception, String message) => this.Write("ERROR", message, exception);

        /// <summary>
        /// The plugins' logs are kept in a folder of the service's log folder.
        /// </summary>
        private static String GetLogDirectoryPath() => Path.Combine(Tracer.GetLogFileDirectory(), "Plugins");

        private void Write(String level, String message, Exception exception)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{(exception == null ? "" : Environment.NewLine + exception)}";
            Tracer.Trace($"[{this.PluginName}] {level} {message}");
            try
            {
                lock (this._lock)
                {
                    Directory.CreateDirectory(PluginLogFile.GetLogDirectoryPath());
                    File.AppendAllText(PluginLogFile.GetLogFilePath(this.PluginName), line + Environment.NewLine);
                }
            }
            catch (IOException)
            {
                // The trace above keeps the line when the log file cannot be written.
            }
        }
    }
}
