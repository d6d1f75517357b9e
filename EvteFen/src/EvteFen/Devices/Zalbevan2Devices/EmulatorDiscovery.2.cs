/*
 * Discovers emulators through marker files in a folder under the data directory; the extension of
 * each matching file holds a port, and the file's presence means an emulator listens on the
 * loopback address at that port. OnStart calls OnStop first, announces files already present, then
 * lets a file watcher report later creations as found and deletions as lost.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.IO;
    using System.Net;

    public class EmulatorDiscovery : DeviceDiscovery
    {
        private readonly FileSystemWatcher _fileSystemWatcher = new FileSystemWatcher();
        private String _watchPath;

        public EmulatorDiscovery(INativeApi nativeApi) :
            base(DeviceDiscoveryMediaType.Emulator, typeof(WebSocketAdapter), nativeApi)
        {
        }

        protected override void OnStart()
        {
            this.OnStop();

            this._watchPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), Constants.ZalbevanEmulatorFolder);
            if (!Directory.Exists(this._watchPath))
            {
                // The folder must exist before it is assigned to the watcher's Path, which rejects
                // a missing directory.
                Directory.CreateDirectory(this._watchPath);
            }

            // Find all the files that match the discovery file name.
            var fileSystemInfos = new DirectoryInfo(this._watchPath).GetFileSystemInfos(Constants.EmulatorDiscoveryFileName);
            // Files present before start are announced here, since the watcher reports only files
            // created after it is enabled.
            for (var i = 0; i < fileSystemInfos.Length; i++)
            {
                var fileSystemInfo = fileSystemInfos[i];
                Tracer.Trace($"Found discovery file: '{fileSystemInfo.Name}'");
                this.OnFileCreated(fileSystemInfo.Name);
            }

            this._fileSystemWatcher.Path = this._watchPath;
            this._fileSystemWatcher.Filter = Constants.EmulatorDiscoveryFileName;
            this._fileSystemWatcher.Created += this.OnFileCreated;
            this._fileSystemWatcher.Deleted += this.OnFileDeleted;
            this._fileSystemWatcher.EnableRaisingEvents = true;
        }

        protected override void OnStop()
        {
            if (this._fileSystemWatcher.EnableRaisingEvents)
            {
                this._fileSystemWatcher.EnableRaisingEvents = false;
                this._fileSystemWatcher.Created -= this.OnFileCreated;
                this._fileSystemWatcher.Deleted -= this.OnFileDeleted;
            }
        }

        private void OnFileCreated(String fileName)
        {
            var endpoint = this.GetEndpoint(fileName);
            if (endpoint is null)
            {
                return;
            }

            this.SendDiscoveryEvent(true, endpoint.ToString(), endpoint);
        }

        private void OnFileCreated(Object sender, FileSystemEventArgs e)
        {
            Tracer.Trace("OnFileCreated: " + e.Name);
            this.OnFileCreated(e.Name);
        }

        private void OnFileDeleted(Object sender, FileSystemEventArgs e)
        {
            Tracer.Trace($"OnFileDeleted: '{e.Name}'");

            var endpoint = this.GetEndpoint(e.Name);
            if (endpoint is not null)
            {
                // The lost event carries no payload; its key, built from the same endpoint string,
                // matches it to the earlier found event.
                this.SendDiscoveryEvent(false, endpoint.ToString(), null);
            }
        }

        private IPEndPoint GetEndpoint(String file)
        {
            var port = Path.GetExtension(file);
            if (String.IsNullOrEmpty(port) || !port.StartsWith(".") || !Int32.TryParse(port.Substring(1), out var portNumber))
            {
                Tracer.Trace("Port number missing");
                return null;
            }

            return new IPEndPoint(IPAddress.Loopback, portNumber);
        }
    }
}
