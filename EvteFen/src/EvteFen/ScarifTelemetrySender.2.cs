/*
 * Moves telemetry files from one directory to a batch endpoint over HTTP. The constructor reads
 * the upload and encryption switches and makes sure the directory exists, and it marks the sender
 * inactive if that fails. SendTelemetry first handles files already waiting. It then watches for
 * files renamed to the TEMP extension and passes each one to OnFileRenamed, waiting until Stop
 * cancels the shared token. Stop waits for that loop to end and then sweeps the remaining
 * '*.scarif' files through ProcessScarifFiles. Each file is either posted and then deleted or
 * renamed, or, when uploading is off, only renamed to the TMP extension.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public partial class ScarifTelemetrySender
    {
        /// <summary>
        /// Task running the watcher loop, if any; Stop checks it to decide whether to cancel and
        /// wait.
        /// </summary>
        private Task _watcherTask;

        /// <summary>
        /// Passed as the first argument of GetScarifServerUrl; while it is false the production URL
        /// is chosen whatever the environment setting says.
        /// </summary>
        private Boolean _sendTestScarifEvents;

        /// <summary>
        /// False when reading the directory path or creating the directory threw; Stop then returns
        /// without cancelling or sweeping.
        /// </summary>
        private readonly Boolean _active;

        private readonly String _telemetryDirectory;

        /// <summary>
        /// Created on the first read of ScarifUploader through HttpDownloader's parameterless
        /// constructor.
        /// </summary>
        private readonly Lazy<HttpDownloader> _uploader;

        private readonly Boolean _uploadScarifEvents;

        private readonly Boolean _encryptScarifFile;

        /// <summary>
        /// Shared between SendTelemetry, whose infinite delay it ends, and Stop, which cancels it;
        /// it is never replaced, so after Stop a new SendTelemetry call that reaches the delay ends
        /// at once.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        private const String PRD_SERVER_URL = "https://telemetry.example";
        private const String CN_SERVER_URL = "https://telemetry-cn.example";
        private const String STG_SERVER_URL = "https://telemetry-stg.example";

        public HttpDownloader ScarifUploader => this._uploader.Value;

        public ScarifTelemetrySender()
        {
            this._uploader = new Lazy<HttpDownloader>();
            this._uploadScarifEvents = ScarifTelemetry.Instance.SendToScarif;
            this._encryptScarifFile = ScarifTelemetry.Instance.EncryptScarifFile;


            try
            {
                this._telemetryDirectory = ScarifTelemetry.Instance.TelemetryDirectoryPath;

                // The directory is created only when missing; any error here or in reading the
                // path is caught below.
                if (!Directory.Exists(this._telemetryDirectory))
                {
                    Directory.CreateDirectory(this._telemetryDirectory);
                    Tracer.Trace($"{nameof(ScarifTelemetrySender)}.{nameof(ScarifTelemetrySender)}. Directory created at: {this._telemetryDirectory}");
                }

                this._active = true;
            }
            catch (Exception ex)
            {
                this._active = false;
                Tracer.Error(ex, $"{nameof(ScarifTelemetrySender)}.{nameof(ScarifTelemetrySender)}.");
            }
        }

        public void Stop()
        {
            if (!this._active)
            {
                Tracer.Trace($"{nameof(this.Stop)}: Inactive");
                return;
            }

            // Ends the watcher task's wait and waits for the task before the final sweep so both
            // do not handle the same files at once.
            if (this._watcherTask != null && !this._watcherTask.IsCompleted)
            {
                this._cancellation.Cancel();
                this._watcherTask.Wait();
                Tracer.Trace($"{nameof(this.Stop)}: Task finished");
            }
            else
            {
                Tracer.Trace($"{nameof(this.Stop)}: No running task");
            }

            // The final sweep handles '*.scarif' files left in the directory, and it runs even
            // when no watcher task was running.
            this.ProcessScarifFiles();
        }

        public void ProcessScarifFiles()
        {
            try
            {
                var files = Directory.GetFiles(this._telemetryDirectory, "*.scarif");

                for (var i = 0; i < files.Length; i++)
                {
                    var filePath = files[i];

                    // With uploading off, each file is renamed by replacing FILE_EXTENSION with
                    // TMP_FILE_EXTENSION in the whole path.
                    if (!this._uploadScarifEvents)
                    {
                        // Only rename files
                        IoHelpers.MoveFile(filePath, filePath.Replace(ScarifTelemetry.FILE_EXTENSION, ScarifTelemetry.TMP_FILE_EXTENSION), true);
                        continue;
                    }

                    // The result is ignored, so a file whose post fails keeps its '.scarif' name
                    // and is picked up by the next sweep.
                    this.SendFileToScarif(filePath);
                }

                Tracer.Trace($"{nameof(ScarifTelemetrySender)}.{nameof(this.ProcessScarifFiles)} done");
            }
            catch (Exception ex)
            {
                // Any exception, including one from reading a file, ends the loop, so later files
                // wait for the next call; it is only traced, not rethrown.
                Tracer.Trace($"{nameof(ScarifTelemetrySender)}.{nameof(this.ProcessScarifFiles)}: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the post succeeded and the file was then deleted or renamed;
        /// exceptions from reading the file reach the caller, and both callers catch them.
        /// </summary>
        private Boolean SendFileToScarif(String filePath)
        {
            // Encrypted files are decrypted with FILE_KEY before posting, so the body sent is
            // always the plain text.
            var fileContent = this._encryptScarifFile ? SimpleEncryption.ReadStringFromFile(filePath, HardwareTelemetry.FILE_KEY) : File.ReadAllText(filePath);

            // The setting is read again for every file, so a changed value applies from the next
            // send.
            var environment = ZalbevanSettings.Instance.Get("ScarifEnvironment", "", null);
            var serverUrl = GetScarifServerUrl(this._sendTestScarifEvents, environment);

            Tracer.Trace($"{nameof(this.SendFileToScarif)}: Sending Scarif file");

            // A false result leaves the file under its current name for a later pass.
            if (this.ScarifUploader.Post(serverUrl, fileContent, "application/octet-stream"))
            {
                Boolean succeeded;

                try
                {
                    // Encrypted files are deleted once sent, while plain ones are renamed, so
                    // their sent data stays on disk.
                    if (this._encryptScarifFile)
                    {
                        File.Delete(filePath);
                        Tracer.Trace($"{nameof(this.SendFileToScarif)}: Scarif File deleted: {filePath}");
                    }
                    else
                    {
                        // Rename the file so we know it has been sent (a swept .scarif file too, which replacing ".temp" would leave under its name, to be sent again)
                        IoHelpers.MoveFile(filePath, Path.ChangeExtension(filePath, ScarifTelemetry.TMP_FILE_EXTENSION), true);
                    }

                    succeeded = true;
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, $"{nameof(this.SendFileToScarif)}: File: {filePath}");
                    succeeded = false;
                }

                // False here means the data was posted but the file could not be deleted or
                // renamed.
                return succeeded;
            }
            Tracer.Trace($"{nameof(this.SendFileToScarif)}. Scarif File NOT sent: {filePath}");

            return false;
        }

        public async Task SendTelemetry()
        {
            try
            {
                //move temporary file to protect access
                var files = Directory.GetFiles(this._telemetryDirectory, "*.temp").ToList();

                // Each TMP file is renamed to TEMP before it is queued, and its new path, not the
                // old one, goes into the list.
                foreach (var filePath in Directory.GetFiles(this._telemetryDirectory, "*.tmp"))
                {
                    var temporaryFilePath = filePath.Replace(ScarifTelemetry.TMP_FILE_EXTENSION, ScarifTelemetry.TEMP_FILE_EXTENSION);
                    IoHelpers.MoveFile(filePath, temporaryFilePath, true);

                    files.Add(temporaryFilePath);
                }

                // Disposing the watcher here stops its events once the delay ends, whether by
                // cancellation or by error.
                using (var watcher = new FileSystemWatcher(this._telemetryDirectory))
                {
                    watcher.Filter = "*.temp";

                    //To avoid race conditions, when entering this while loop, we want to check first if we already have some files ready to be sent.
                    watcher.Renamed += (sender, args) => this.OnFileRenamed(sender, args);

                    foreach (var file in files)
                    {
                        // Backlog files go through the same handler as live events, with Created
                        // arguments built from the directory and the file name.
                        this.OnFileRenamed(null, new FileSystemEventArgs(WatcherChangeTypes.Created, this._telemetryDirectory, Path.GetFileName(file)));
                    }

                    // Events start only after the backlog loop has returned.
                    watcher.EnableRaisingEvents = true;

                    // Waits until Stop cancels it
                    await Task.Delay(Timeout.Infinite, this._cancellation.Token).ConfigureAwait(true);
                }
            }
            catch (TaskCanceledException)
            {
                // Cancellation from Stop is the normal way out of the delay.
                Tracer.Trace($"{nameof(ScarifTelemetrySender)}.{nameof(this.SendTelemetry)}: TaskCanceledException");
            }
            catch (Exception ex)
            {
                // Clearing the task makes Stop skip cancelling and waiting and go straight to its
                // sweep.
                this._watcherTask = null;
                Tracer.Error(ex, $"{nameof(ScarifTelemetrySender)}.{nameof(this.SendTelemetry)}");
            }
        }

        private void OnFileRenamed(Object sender, System.IO.FileSystemEventArgs args)
        {
            Tracer.Trace($"{nameof(ScarifTelemetrySender)}.{nameof(this.OnFileRenamed)}: called for '{args.FullPath}'");

            // Both live rename events and backlog entries arrive here, and only paths ending with
            // TEMP_FILE_EXTENSION are handled.
            if (!args.FullPath.EndsWith(ScarifTelemetry.TEMP_FILE_EXTENSION))
            {
                //We only care about .temp (temporary) files
                return;
            }

            try
            {
                // This is the same switch as in ProcessScarifFiles; when it is off, TEMP is
                // renamed to TMP, which SendTelemetry turns back into TEMP the next time it
                // starts.
                if (this._uploadScarifEvents)
                {
                    this.SendFileToScarif(args.FullPath);
                }
                else
                {
                    IoHelpers.MoveFile(args.FullPath, args.FullPath.Replace(ScarifTelemetry.TEMP_FILE_EXTENSION, ScarifTelemetry.TMP_FILE_EXTENSION), true);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged per file, so one failing file neither stops the backlog loop
                // nor leaves the watcher's event handler.
                Tracer.Error(ex, $"{nameof(ScarifTelemetrySender)}.{nameof(this.OnFileRenamed)}: File: '{args.FullPath}'");
            }
        }

        /// <summary>
        /// Example: a true flag with env "STG" gives STG_SERVER_URL, and a true flag with env "" or
        /// "stg" gives CN_SERVER_URL because the comparison is exact; a false flag gives
        /// PRD_SERVER_URL whatever env holds.
        /// </summary>
        private static String GetScarifServerUrl(Boolean isChina, String env)
        {
            String server;

            if (!isChina)
            {
                server = PRD_SERVER_URL;
            }
            else if (env == "STG")
            {
                server = STG_SERVER_URL;
            }
            else
            {
                server = CN_SERVER_URL;
            }

            // The chosen base goes through GetTelemetryServerUrl before the batch path is
            // appended.
            return GetTelemetryServerUrl(server) + "/ec/v1/batch";
        }
    }
}
