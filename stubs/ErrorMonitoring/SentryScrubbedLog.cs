// Part of the error-monitoring stand-in (see SentryErrorMonitoring.cs): the copy of a plugin log that an
// error report would attach, with the user's home directory replaced by "~".
namespace EvteFen
{
    using System;
    using System.IO;

    public sealed class SentryScrubbedLog : IDisposable
    {
        private SentryScrubbedLog(String filePath)
        {
            this.FilePath = filePath;
        }

        public String FilePath { get; }

        /// <summary>Null when the log file does not exist or cannot be read.</summary>
        public static SentryScrubbedLog FromLogFile(String logFilePath)
        {
            try
            {
                if (String.IsNullOrEmpty(logFilePath) || !File.Exists(logFilePath))
                {
                    return null;
                }

                var text = File.ReadAllText(logFilePath);
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!String.IsNullOrEmpty(home))
                {
                    text = text.Replace(home, "~");
                }

                var filePath = Path.Combine(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(logFilePath)}-{Guid.NewGuid():N}.log");
                File.WriteAllText(filePath, text);
                return new SentryScrubbedLog(filePath);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"SentryScrubbedLog: cannot copy '{logFilePath}'");
                return null;
            }
        }

        public void Dispose()
        {
            try
            {
                File.Delete(this.FilePath);
            }
            catch (Exception)
            {
            }
        }
    }
}
