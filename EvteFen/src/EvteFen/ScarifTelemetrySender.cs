/*
 * Uploads telemetry files from one directory to a remote collection endpoint, or parks them when
 * uploading is off. The constructor reads settings once and creates the directory. SendTelemetry
 * is a long-lived task: it first handles files already present, then reacts to rename events from
 * a FileSystemWatcher until its token is cancelled. Stop cancels that task, waits for it, and then
 * sweeps leftover .scarif files through ProcessScarifFiles. The .scarif and .tmp extensions mark a
 * file's state, and SendFileToScarif is the shared step that reads a file, posts it, and then
 * removes or renames it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace EvteFen
{
    public class ScarifTelemetrySender
    {   
        /// <summary>
        /// Stop cancels and waits on this task only when it is set and not completed; SendTelemetry
        /// sets it to null after an unexpected error.
        /// </summary>
        private Task telemetrySenderTask;

        /// <summary>
        /// Passed to GetScarifServerUrl to choose between production and staging hosts; copied from
        /// ServiceHelpers.IsProduction once, at construction.
        /// </summary>
        private bool useProductionServer;

        /// <summary>
        /// Built on first access through Lazy, so no uploader exists until a file is actually
        /// posted.
        /// </summary>
        public HttpDownloader ScarifUploader => this.scarifUploader.Value;

        /// <summary>
        /// False when reading or creating the directory threw; Stop then returns without cancelling
        /// the task or sweeping files.
        /// </summary>
        private readonly bool isInitialized;

        private readonly string telemetryDirectoryPath;

        private readonly Lazy<HttpDownloader> scarifUploader = new Lazy<HttpDownloader>();
        /// <summary>
        /// When false, nothing is posted: ProcessScarifFiles renames .scarif to .tmp, and the
        /// rename handler turns .tmp back into .scarif.
        /// </summary>
        private readonly bool sendToScarif;

        /// <summary>
        /// Controls both how a file is read (SimpleEncryption or plain text) and what follows a
        /// successful post (delete versus rename to .tmp).
        /// </summary>
        private readonly bool encryptScarifFile;

        /// <summary>
        /// Shared by SendTelemetry, whose infinite delay observes the token, and Stop, which
        /// cancels it. It is never reset, so a later SendTelemetry on the same instance ends its
        /// wait at once.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        private const String PRODUCTION_URL = "https://datapipeline.telemetry.example";
        private const String PRODUCTION_CHINA_URL = "https://datapipeline-cn.telemetry.example";
        private const String STAGING_URL = "https://stg-datapipeline.telemetry.example";

        /// <summary>
        /// All flags are copied here once, so later changes to ScarifTelemetry.Instance or
        /// ServiceHelpers.IsProduction do not affect this instance.
        /// </summary>
        public ScarifTelemetrySender()
        {
            this.sendToScarif = ScarifTelemetry.Instance.SendToScarif;
            this.encryptScarifFile = ScarifTelemetry.Instance.EncryptScarifFile;
            this.useProductionServer = ServiceHelpers.IsProduction;

            try
            {
                this.telemetryDirectoryPath = ScarifTelemetry.Instance.TelemetryDirectoryPath;
                // Create directory
                if (!Directory.Exists(this.telemetryDirectoryPath))
                {
                    Directory.CreateDirectory(this.telemetryDirectoryPath);
                    Tracer.Trace("Created path to serve as root of telemetry directory at: " + this.telemetryDirectoryPath);
                }
                this.isInitialized = true;
            }
            catch (Exception ex)
            {
                // Error during initialization of directory.
                this.isInitialized = false;
                Tracer.Error(ex, "ScarifTelemetrySender initialization failed during directory creation");
            }
        }  

        public void Stop()
        {
            if (!this.isInitialized) 
            {
                Tracer.Trace("ScarifTelemetry::Stop() - SDK is not initialized");
                return;
            }    

            // A null or finished task means SendTelemetry is not waiting, so there is nothing to
            // cancel.
            if (this.telemetrySenderTask != null && !this.telemetrySenderTask.IsCompleted)
            {
                this.cancellation.Cancel();
                // Blocks until SendTelemetry's await ends and its using block disposes the
                // watcher, which happens before the final sweep below.
                this.telemetrySenderTask.Wait();
                Tracer.Trace("ScarifTelemetry::Stop() - Task was running but wait completed");
            }
            else
            {
                Tracer.Trace("ScarifTelemetry::Stop() - opt out or task was not running");
            }

            // Runs whether or not a task was running, so .scarif files still in the directory are
            // sent or parked at shutdown.
            this.ProcessScarifFiles();
        }

        public void ProcessScarifFiles()
        {
            try
            {
                // Only .scarif files are swept. An exception from any file, including a read
                // failure in SendFileToScarif, ends the whole loop and is only traced.
                String[] scarifFiles = Directory.GetFiles(this.telemetryDirectoryPath, "*.scarif");
                foreach (String sourceFilePath in scarifFiles)
                {
                    if (this.sendToScarif)
                    {
                        this.SendFileToScarif(sourceFilePath);
                    }
                    else
                    {
                        // Always move the scarif into the tmp directory if it does not
                        // need to be sent to the receiver.
                        IoHelpers.MoveFile(sourceFilePath,
                                        sourceFilePath.Replace(".scarif",".tmp"),
                                        overwrite: true);
                    }
                }
                Tracer.Trace("File processing completed.");
            }
            catch(Exception ex)
            {
                Tracer.Trace("Exception while scanning for Scarif Files to upload: " + ex.Message);
            }
        }

        private Boolean SendFileToScarif(String fileName)
        {
            // The read is outside the try below, so a read or decrypt failure propagates to the
            // caller, either ProcessScarifFiles or OnFileRenamed.
            String content = this.encryptScarifFile ? 
                                SimpleEncryption.ReadStringFromFile(fileName,
                                                                    (UInt32)SimpleEncryption.FileVersion.TELEMETRY_VERSION) :
                                File.ReadAllText(fileName);
            
            // An empty or missing key takes the default branch in GetScarifServerUrl.
            String apiKey = ZalbevanSettings.Instance.Get("telemetry_dataapiKey", "");
            String url = GetScarifServerUrl(this.useProductionServer, apiKey);
            Tracer.Trace("Sending telemetry file to Scarif");
            // Uses a 30000 ms timeout. Only an explicit true counts as success; any other result
            // leaves the file where it is.
            if (ScarifUploader.Post(url, content, "C", timeout: 30000) == true)
            {
                try
                {
                    if (this.encryptScarifFile)
                    {
                        File.Delete(fileName);
                        Tracer.Trace("Deleted file after successful sending to Scarif: " + fileName);
                    }
                    else
                    {
                        // For plaintext, we move it to different location
                        IoHelpers.MoveFile(fileName,
                                        fileName.Replace(".scarif",".tmp"),
                                        overwrite: true);
                    }

                    return true;    
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, "File exception: " + fileName);
                    return false;
                }                
            }
            else
            {
                Tracer.Trace("Failed to send file to Scarif: " + fileName);
                return false;
            }
        }

        public async Task SendTelemetry()
        {
            try
            {
                // Existing .tlm files, plus every .scarif file renamed to .tmp, form the backlog
                // that is handled before the watcher starts.
                var unProcessedFiles = Directory.GetFiles(this.telemetryDirectoryPath, "*.tlm").ToList();
                foreach (String originPath in Directory.GetFiles(this.telemetryDirectoryPath, "*.scarif"))
                {
                    String destPath = originPath.Replace(".scarif", ".tmp");
                    IoHelpers.MoveFile(originPath, destPath, true);
                    unProcessedFiles.Add(destPath);
                }

                using (var watcher = new FileSystemWatcher(this.telemetryDirectoryPath))
                {
                    watcher.Filter = "*.tlm";
                    watcher.Renamed += this.OnFileRenamed; 
                    foreach (String fileName in unProcessedFiles)
                    {
                        // Calls the handler directly with a synthetic Created event. Because the
                        // handler only acts on names ending in .tmp, only the renamed .scarif
                        // files are sent or parked here.
                        this.OnFileRenamed(null, new FileSystemEventArgs(WatcherChangeTypes.Created, this.telemetryDirectoryPath, Path.GetFileName(fileName)));    
                    }
                    // Events start arriving only after the backlog loop has finished.
                    watcher.EnableRaisingEvents = true;

                    // Keeps the watcher alive until Stop cancels it. It is disposed only when this await ends.
                    await Task.Delay(Timeout.Infinite, this.cancellation.Token).ConfigureAwait(true);
                }
            }
            catch (TaskCanceledException)
            {
                // The normal exit path when Stop cancels the token.
                Tracer.Trace("Scarif FileSystemWatcher task cancelled");
            }
            catch (Exception ex)
            {
                // Don't crash. Try to resume in a new instance.
                this.telemetrySenderTask = null;
                Tracer.Error(ex, "Scarif FileSystemWatcher received exception while sending telemetry data.");
            }
        }
          
        /// <summary>
        /// Called both by the watcher's Renamed event and directly from SendTelemetry; sender is
        /// null in the direct call and is not used.
        /// </summary>
        private void OnFileRenamed(object sender, FileSystemEventArgs e)
        {
            Tracer.Trace("ScarifTelemetrySender renamed event: " + e.FullPath + " renamed");

            // Only .tmp names go further. For example, data.tmp is sent or renamed to data.scarif,
            // while data.tlm returns here.
            if (!e.FullPath.EndsWith(".tmp"))
            {
                return;
            }

            try
            {
                if (this.sendToScarif)
                {
                    this.SendFileToScarif(e.FullPath);
                }
                else
                {
                    // With sending off, the file goes back to .scarif; if it is still there when
                    // Stop runs, the final sweep renames it to .tmp.
                    IoHelpers.MoveFile(e.FullPath,
                                    e.FullPath.Replace(".tmp",".scarif"),
                                    overwrite: true);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ScarifTelemetrySender#onFileRenamed failed for " + e.FullPath + " renamed");
            }
        }

        /// <summary>
        /// The flag picks production or staging. Within production, only the exact key ONEAPP-CN
        /// selects the China host, and every result ends in /v1/e; for example, (true, "") gives
        /// PRODUCTION_URL + "/v1/e".
        /// </summary>
        private static String GetScarifServerUrl(Boolean sendToScarif, String apiKey)
        {
            if (sendToScarif)
            {
                switch (apiKey)
                {
                    case "ONEAPP-CN": return PRODUCTION_CHINA_URL + "/v1/e";
                    default: return PRODUCTION_URL + "/v1/e";
                }
            }
            else
            {
                return STAGING_URL + "/v1/e";
            }
        }
    }
}
