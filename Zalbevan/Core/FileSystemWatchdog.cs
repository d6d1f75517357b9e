/*
 * Keeps a set of full file paths and, when StartWatching is called, creates one FileSystemWatcher
 * per path. Each watcher watches that file's directory, filtered to the file's name, so creating,
 * changing, deleting or renaming a watched file raises FileChanged with the event's full path.
 * AddFile and RemoveAllFiles only edit the set; the running watchers change only at the next
 * StartWatching, which first disposes the old ones. One lock guards both the set and the watcher
 * list. Dispose stops the watchers but keeps the set.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class FileSystemWatchdogEventArgs : EventArgs
    {
        public FileSystemWatchdogEventArgs(String filePath) => this.FilePath = filePath;

        public String FilePath { get; }
    }

    /// <summary>Watches a set of files and tells when one of them is created, changed, renamed or deleted.</summary>
    public class FileSystemWatchdog : IDisposable
    {
        private readonly Object _syncObject = new Object();

        /// <summary>
        /// AddFile stores full paths, so a relative and an absolute spelling of one file become one
        /// entry. Comparison is ordinal, so paths that differ only in case stay separate entries.
        /// </summary>
        private readonly HashSet<String> _filePaths = new HashSet<String>(StringComparer.Ordinal);

        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();

        public event EventHandler<FileSystemWatchdogEventArgs> FileChanged;

        public void AddFile(String filePath)
        {
            lock (this._syncObject)
            {
                this._filePaths.Add(Path.GetFullPath(filePath));
            }
        }

        public void RemoveAllFiles()
        {
            lock (this._syncObject)
            {
                this._filePaths.Clear();
            }
        }

        public void StartWatching()
        {
            lock (this._syncObject)
            {
                this.StopWatchers();
                foreach (var filePath in this._filePaths)
                {
                    var directoryPath = Path.GetDirectoryName(filePath);
                    // A file whose directory is missing gets no watcher, even if the directory
                    // appears later; only another StartWatching call picks it up.
                    if (!Directory.Exists(directoryPath))
                    {
                        Tracer.Warning($"Cannot watch '{filePath}': its directory does not exist");
                        continue;
                    }

                    var watcher = new FileSystemWatcher(directoryPath, Path.GetFileName(filePath))
                    {
                        NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
                    };
                    watcher.Changed += this.OnChanged;
                    watcher.Created += this.OnChanged;
                    watcher.Deleted += this.OnChanged;
                    watcher.Renamed += this.OnChanged;
                    watcher.EnableRaisingEvents = true;
                    this._watchers.Add(watcher);
                }
            }
        }

        public void StopWatching()
        {
            lock (this._syncObject)
            {
                this.StopWatchers();
            }
        }

        public void Dispose() => this.StopWatching();

        private void StopWatchers()
        {
            foreach (var watcher in this._watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }

            this._watchers.Clear();
        }

        /// <summary>
        /// This runs on the watcher's event thread and not under the lock. A Renamed event reports
        /// the file's new full path.
        /// </summary>
        private void OnChanged(Object sender, FileSystemEventArgs e) => this.FileChanged?.Invoke(this, new FileSystemWatchdogEventArgs(e.FullPath));
    }
}
