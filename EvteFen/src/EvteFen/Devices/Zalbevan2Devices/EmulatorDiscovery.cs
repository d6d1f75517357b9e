/*
 * Discovers local emulator servers through port files named Zalbevan2DeviceSimulator.<port> in a
 * runtime folder under the data directory. OnStart announces the files already present, then a
 * FileSystemWatcher reports files created or deleted. The extension of each file name becomes a
 * loopback endpoint, and the endpoint string is the key for its add and remove events.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Net;
    using System.IO;
    
    public class EmulatorDiscovery : DeviceDiscovery
    {
        private String _runtimeDir;
        private readonly FileSystemWatcher _watcher = new FileSystemWatcher();

        public EmulatorDiscovery(INativeApi nativeApi)
            : base(DeviceDiscoveryMediaType.Emulator, typeof(WebSocketAdapter), nativeApi)
        {
        }

        protected override void OnStart()
        {
            this.OnStop();

            this._runtimeDir = Path.Combine(Helpers.GetZalbevanDataDirectory(), "runtime");
            // Created on first use so that listing and watching the folder do not fail.
            if (!Directory.Exists(this._runtimeDir))
            {
                Directory.CreateDirectory(this._runtimeDir);
            }

            var files = new DirectoryInfo(this._runtimeDir).GetFileSystemInfos("Zalbevan2DeviceSimulator.*");
            for (var i = 0; i < files.Length; ++i)
            {
                var file = files[i];
                // Files present at start are announced through the same path as files the watcher
                // reports later.
                this.OnFileCreated(file.Name);

                Tracer.Trace($"Emulator server found: Port file [{file.Name}]");
            }
            
            this._watcher.Path = this._runtimeDir;
            this._watcher.Filter = "Zalbevan2DeviceSimulator.*";
            this._watcher.Created += this.OnFileCreated;
            this._watcher.Deleted += this.OnFileDeleted;
            this._watcher.EnableRaisingEvents = true;
        }

        protected override void OnStop()
        {
            // OnStart attaches the handlers together with enabling events, so the flag shows
            // whether they are attached and prevents unsubscribing twice.
            if (this._watcher.EnableRaisingEvents)
            {
                this._watcher.EnableRaisingEvents = false;
                this._watcher.Created -= this.OnFileCreated;
                this._watcher.Deleted -= this.OnFileDeleted;
            }
        }

        private void OnFileCreated(String fileName)
        {
            var endpoint = this.GetEndpoint(fileName);
            if (endpoint == null)
            {
                return;
            }

            this.SendDiscoveryEvent(true, endpoint.ToString(), endpoint);
        }

        private void OnFileCreated(object a, FileSystemEventArgs b)
        {
            Tracer.Trace($"Emulator server discovered: Port file [{b.Name}]");
            this.OnFileCreated(b.Name);
        }

        private void OnFileDeleted(object a, FileSystemEventArgs b)
        {
            Tracer.Trace($"Remove Emulator server: Port file [{b.Name}]");
            // Rebuilds the endpoint from the deleted name, which yields the same key string as
            // when the file was created.
            var endpoint = this.GetEndpoint(b.Name);
            if (endpoint == null)
            {
                return;
            }

            this.SendDiscoveryEvent(false, endpoint.ToString(), null);
        }

        private IPEndPoint GetEndpoint(String fileName)
        {
            var ext = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(ext))
            {
                Tracer.Trace("GetHostParameters - file missing port");
                return null;
            }
            // A non-numeric extension such as ".log" fails to parse, so the file is ignored.
            if (!ext.StartsWith(".") || !Int32.TryParse(ext.Substring(1), out var port))
            {
                Tracer.Trace("GetHostParameters - file missing port");
                return null;
            }

            return new IPEndPoint(IPAddress.Loopback, port);
        }
    }
}
