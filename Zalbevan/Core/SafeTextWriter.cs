namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// A UTF-8 text file writer (with or without a byte order mark) that creates the file's directory, appends
    /// to an existing file, flushes each line, and logs failures instead of throwing.
    /// </summary>
    public class SafeTextWriter : IDisposable
    {
        private readonly Object _syncObject = new Object();

        private StreamWriter _writer;

        public SafeTextWriter(String filePath, Boolean writeBom = false)
        {
            this.FilePath = filePath;
            try
            {
                IoHelpers.EnsureFileDirectoryExists(filePath);
                this._writer = new StreamWriter(filePath, true, new UTF8Encoding(writeBom)) { AutoFlush = true };
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Tracer.Warning(ex, $"Cannot open '{filePath}' for writing");
            }
        }

        public String FilePath { get; }

        public void WriteLine() => this.WriteLine("");

        public void WriteLine(String line)
        {
            lock (this._syncObject)
            {
                try
                {
                    this._writer?.WriteLine(line);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    Tracer.Warning(ex, $"Cannot write to '{this.FilePath}'");
                }
            }
        }

        public void Close() => this.Dispose();

        public void Dispose()
        {
            lock (this._syncObject)
            {
                this._writer?.Dispose();
                this._writer = null;
            }
        }
    }
}
