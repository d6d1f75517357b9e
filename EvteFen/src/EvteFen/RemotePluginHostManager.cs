/*
 * Downloads, unpacks and tracks the helper host programs that plug-ins of each runtime type run
 * in. Start launches a background task that clears the registry of hosts. For each runtime type,
 * that task tries up to five times to find an existing install, or to fetch a gzip-compressed tar
 * archive for the current OS and CPU and extract it under the data directory. A host that passes
 * its file check is stored in a concurrent dictionary that IsInstalled reads, and the
 * RemotePluginHostInstalled event is raised. One cancellation source and a manual-reset event are
 * shared with Stop, which cancels the work and waits up to ten seconds for the install task.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Formats.Tar;
    using System.IO;
    using System.IO.Compression;
    using System.Net.Http;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;

    public class RemotePluginHostManager
    {
        /// <summary>
        /// Holds at most one host per runtime type. It is written only by Registered on the install
        /// task and read by IsInstalled from any thread, so an entry exists only after its files
        /// were found or extracted.
        /// </summary>
        private readonly ConcurrentDictionary<PluginRuntimeType, RemotePluginHost> pluginHosts = new ConcurrentDictionary<PluginRuntimeType, RemotePluginHost>();

        /// <summary>
        /// Raised synchronously from Registered each time a host is stored, including when its
        /// files were already on disk, so handlers run on the install task before it moves on.
        /// </summary>
        public event EventHandler<RemotePluginHostInstalledEventArgs> RemotePluginHostInstalled;

        /// <summary>
        /// Never replaced or reset, so once Stop has cancelled it, every later install attempt,
        /// even one from a new Start, returns at its first cancellation check.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Starts signaled so Stop does not block when no install has run; the install task resets
        /// it while working and sets it again in its finally block.
        /// </summary>
        private readonly ManualResetEvent installCompleteReset = new ManualResetEvent(true);

        /// <summary>
        /// Returns at once because the install runs as a long-running task that is not awaited;
        /// InstallAllPluginHosts catches its own exceptions and only logs them.
        /// </summary>
        public void Start()
        {
            Tracer.Trace($"RemotePluginHostManager.Starting");
#pragma warning disable CS4014 // We don't wait for the task
            Helpers.StartNewTask(this.InstallAllPluginHosts, TaskCreationOptions.AttachedToParent | TaskCreationOptions.LongRunning);
#pragma warning restore CS4014
            Tracer.Trace($"RemotePluginHostManager.Started");
        }

        public void Stop() // Call this method when the service is shutting down to cancel the extraction
        {
            Tracer.Trace($"RemotePluginHostManager.Stopping");
            // Cancellation is seen by the retry loop, by the sleep between attempts and by the
            // per-chunk copy loop in Download, which then deletes its partial output.
            this.cancellationTokenSource.Cancel();
            this.installCompleteReset.WaitOne(10000); // Wait for the plug-in host install (which might be in the middle of an extraction) to complete before we get rid of the temporary data. 
            Tracer.Trace($"RemotePluginHostManager.Stopped");
        }

        /// <summary>
        /// Returns false both for a type never registered and for one whose entry
        /// InstallAllPluginHosts has cleared but not yet registered again.
        /// </summary>
        public bool IsInstalled(PluginRuntimeType pluginRuntimeType)
        {
            if (this.pluginHosts.TryGetValue(pluginRuntimeType, out var pluginHost))
            {
                return pluginHost.IsInstalled;
            }

            return false;
        }

        private void InstallAllPluginHosts()
        {
            try
            {
                Tracer.Trace($"===> RemotePluginHostManager.InstallAllPluginHosts");

                // Clearing first means a rerun always checks the disk again, and until a type is
                // registered again IsInstalled reports false for it.
                this.pluginHosts.Clear();
                this.installCompleteReset.Reset();

                // Only the DotNet runtime is installed. The boolean result of each install is
                // ignored here; success shows only as an entry in pluginHosts.
                var pluginRuntimeTypes = new[]
                {
                    PluginRuntimeType.DotNet
                };

                foreach (var pluginRuntimeType in pluginRuntimeTypes)
                {
                    this.InstallPluginHost(pluginRuntimeType);
                }

                Tracer.Trace($"<=== RemotePluginHostManager.InstallAllPluginHosts; {this.pluginHosts.Count} installed: {string.Join(", ", this.pluginHosts.Keys)}");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"<=== RemotePluginHostManager.InstallAllPluginHosts FAILED");
            }
            finally
            {
                this.installCompleteReset.Set(); // Make it available for others even if the install fails
            }
        }

        /// <summary>
        /// Each attempt checks cancellation and returns early if the type is already registered or
        /// a fresh host already finds its files. Otherwise it wipes the host folder, downloads and
        /// extracts the archive, and registers the host only if CheckInstalled then succeeds. Any
        /// failed step ends that attempt, and the loop moves on to the next one.
        /// </summary>
        private bool InstallPluginHost(PluginRuntimeType pluginRuntimeType)
        {
            var folderName = pluginRuntimeType.ToString().ToLower().Replace("service", ""); // "dotnetservice" --> "dotnet"

            const int MaxAttempts = 5;

            for (var attempt = 0; attempt < MaxAttempts; attempt++)
            {
                if (this.IsCancellationRequested())
                {
                    return false;
                }

                Tracer.Trace($"===> RemotePluginHostManager.InstallPluginHost({pluginRuntimeType}); folder='{folderName}'; attempt {attempt}");

                if (this.IsInstalled(pluginRuntimeType))
                {
                    Tracer.Trace($"<=== RemotePluginHostManager.InstallPluginHost({pluginRuntimeType}) ALREADY INSTALLED");
                    return true;
                }

                // The first try does not pause, while attempts 1 to 4 each wait 2,000 ms first, so
                // five failures spend about 8 seconds sleeping plus download time. A false return
                // from the sleep, which is given the cancellation token, ends the install.
                if (attempt > 0)
                {
                    if (!Helpers.Sleep(2000, this.cancellationTokenSource.Token))
                    {
                        return false;
                    }
                }

                var pluginHostFolderName = Path.Combine(Helpers.GetZalbevanDataDirectory(), "RemotePluginHosts", folderName);
                Tracer.Trace($"===> RemotePluginHostManager.InstallPluginHost({pluginRuntimeType}); checking folder '{pluginHostFolderName}'");

                var remotePluginHost = new RemotePluginHost(pluginRuntimeType);

                if (remotePluginHost.IsInstalled)
                {
                    Tracer.Trace($"<=== RemotePluginHostManager.InstallPluginHost({pluginRuntimeType}) ALREADY INSTALLED in '{pluginHostFolderName}'");
                    this.Registered(remotePluginHost, pluginRuntimeType);
                    return true;
                }

                if (this.IsCancellationRequested())
                {
                    return false;
                }

                // The folder is wiped before each download so extraction starts from an empty
                // tree; if deletion fails, this attempt skips the download entirely.
                if (!IoHelpers.DeleteDirectory(pluginHostFolderName))
                {
                    Tracer.Error($"===> RemotePluginHostManager.InstallPluginHost({pluginRuntimeType}); cannot delete folder '{pluginHostFolderName}'");
                }
                else
                {
                    Tracer.Trace($"===> RemotePluginHostManager.InstallPluginHost({pluginRuntimeType}); download files");

                    // Url to file on web
                    var filename = Helpers.IsWindows() ? $"{folderName}-win-x64.tar.gz" : RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? $"{folderName}-linux-arm64.tar.gz" : $"{folderName}-linux-x64.tar.gz";

                    // The archive is chosen by OS and CPU. Windows always gets the win-x64 build,
                    // an Arm64 process elsewhere gets linux-arm64, and any other architecture gets
                    // linux-x64, e.g. "dotnet-linux-arm64.tar.gz" for DotNet on Arm64.
                    var url = "https://pluginhosts.example/RemotePluginHosts/" + filename;
                    if (!this.Download(url, pluginHostFolderName, this.cancellationTokenSource.Token))
                    {
                        Tracer.Trace("RemotePluginHostManager.InstallPluginHost DOWNLOAD FAILED");
                        IoHelpers.DeleteDirectory(pluginHostFolderName);
                    }
                    else
                    {
                        Tracer.Trace($"RemotePluginHostManager.InstallPluginHost({pluginRuntimeType}) Download succeeded");

                        // A successful extraction is not enough: the host must also find its
                        // files, or the folder is removed and the attempt counts as failed.
                        if (!remotePluginHost.CheckInstalled())
                        {
                            Tracer.Error($"<=== RemotePluginHostManager.InstallPluginHost({pluginRuntimeType}) FAILED! no files");
                            IoHelpers.DeleteDirectory(pluginHostFolderName);
                        }
                        else
                        {
                            Tracer.Trace($"<=== RemotePluginHostManager.InstallPluginHost({pluginRuntimeType}); check to ensure files exist in '{pluginHostFolderName}' succeeded; now update internal lists");

                            this.Registered(remotePluginHost, pluginRuntimeType);
                            return true;
                        }
                    }
                }
            }

            Tracer.Error($"===> RemotePluginHostManager.InstallPluginHost({pluginRuntimeType}) FAILED after all attempts");

            return false;
        }

        /// <summary>
        /// Logs a warning every time it sees cancellation, so a stop during an install shows up in
        /// the trace.
        /// </summary>
        private bool IsCancellationRequested()
        {
            if (this.cancellationTokenSource.IsCancellationRequested)
            {
                Tracer.Warning($"RemotePluginHostManager.InstallPluginHost cancellation was requested!");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Streams the response through gzip decompression into a tar reader, so the archive is
        /// never stored whole and entries are written under targetFolder as they arrive. Returns
        /// true only when all entries were read without cancellation or exception; otherwise the
        /// whole targetFolder is deleted and false is returned.
        /// </summary>
        private bool Download(string url, string targetFolder, CancellationToken cancellationToken)
        {
            var result = false;
            var elapsed = new TimeElapsed();
            var writtenEntryCount = 0;
            try
            {
                Tracer.Trace($"===> RemotePluginHostManager.Download('{url}'); creating directory '{targetFolder}'");

                // A failure here returns false before any request is made, and nothing in
                // targetFolder is touched.
                if (!IoHelpers.EnsureDirectoryExists(targetFolder))
                {
                    return false;
                }

                using (var httpClient = new HttpClient())
                using (var httpResponse = httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    // ResponseHeadersRead lets the body be read as a stream once headers arrive; a
                    // non-success status throws here and goes to the catch block.
                    httpResponse.EnsureSuccessStatusCode();

                    using (var inputStream = httpResponse.Content.ReadAsStreamAsync().Result)
                    using (var gZipStream = new GZipStream(inputStream, CompressionMode.Decompress))
                    using (var reader = new TarReader(gZipStream))
                    {
                        // One 64 KiB buffer is reused for every file in the archive.
                        var buffer = new byte[1024 * 64];
                        TarEntry entry;

                        while ((entry = reader.GetNextEntry()) != null)
                        {
                            var relativePath = entry.Name;

                            // reformat for windows folders
                            if (Helpers.IsWindows())
                            {
                                // Tar entry names use '/', so on Windows they are switched to
                                // backslashes and a leading "./" is removed; the bare "./" entry
                                // becomes empty and is skipped below.
                                relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);
                                if (relativePath.StartsWithNoCase($".{Path.DirectorySeparatorChar}"))
                                {
                                    relativePath = relativePath.Substring(2); // "./LogiPluginService" --> "LogiPluginService"
                                }
                            }

                            if (!string.IsNullOrEmpty(relativePath))
                            {

                                var outputPath = Path.Combine(targetFolder, relativePath);

                                // Rejects entries whose names climb out of targetFolder, such as
                                // "../x"; the exception aborts the download and the catch block
                                // removes everything extracted so far.
                                if (!IsInsideFolder(targetFolder, outputPath))
                                {
                                    throw new InvalidDataException($"Archive entry '{entry.Name}' resolves outside of '{targetFolder}'");
                                }

                                // A trailing separator or a directory entry type creates a folder,
                                // and directory entries count toward writtenEntryCount too.
                                if (outputPath.EndsWith(Path.DirectorySeparatorChar) || entry.EntryType == TarEntryType.Directory)
                                {
                                    IoHelpers.CreateDirectory(outputPath);
                                    writtenEntryCount++;
                                }
                                else if (entry.EntryType == TarEntryType.RegularFile)
                                {
                                    // Only regular files are written, so other entry types such as
                                    // links are passed over. An existing file with the same byte
                                    // length as the entry is kept and not counted, e.g. a
                                    // 4,096-byte file for a 4,096-byte entry; any other length is
                                    // overwritten, since File.Create truncates.
                                    if (IoHelpers.FileExists(outputPath))
                                    {
                                        var existingFileInfo = new FileInfo(outputPath);
                                        if (existingFileInfo.Length == entry.Length)
                                        {
                                            continue;
                                        }
                                    }

                                    IoHelpers.EnsureFileDirectoryExists(outputPath);
                                    using (var outputStream = File.Create(outputPath))
                                    {
                                        // Copies in chunks until the entry stream is exhausted or
                                        // cancellation is seen; an entry with zero length or no
                                        // data stream leaves an empty file.
                                        while (!cancellationToken.IsCancellationRequested)
                                        {
                                            if (entry.Length == 0 || entry.DataStream == null)
                                            {
                                                break;
                                            }

                                            var bytesRead = entry.DataStream.Read(buffer, 0, buffer.Length);
                                            if (bytesRead == 0)
                                            {
                                                break;
                                            }

                                            outputStream.Write(buffer, 0, bytesRead);
                                        }
                                        outputStream.Close();

                                        // On cancellation the half-written file is deleted and the
                                        // break leaves the entry loop, so no further entries are
                                        // read.
                                        if (cancellationToken.IsCancellationRequested)
                                        {
                                            IoHelpers.DeleteFile(outputPath);
                                            break;
                                        }

                                        if (!Helpers.IsWindows())
                                        {
                                            // Copies the archive's permission bits, such as
                                            // execute, onto the extracted file; this step is
                                            // skipped on Windows.
                                            File.SetUnixFileMode(outputPath, entry.Mode);
                                        }

                                        writtenEntryCount++;
                                    }
                                }
                            }
                        }

                        // Reaching the end of the entries without cancellation counts as success
                        // even if no entries were written.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            Tracer.Trace($"??? RemotePluginHostManager.Download; download cancelled @{writtenEntryCount:N0}");
                            IoHelpers.DeleteDirectory(targetFolder);
                            result = false;
                        }
                        else
                        {
                            Tracer.Trace($"?== RemotePluginHostManager.Download; completed tarball extraction ({writtenEntryCount:N0} files)");
                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure lands here, including a bad status, a corrupt stream or an escaping
                // entry. The partial folder is removed so the caller never sees half an install.
                Tracer.Error(ex, $"=== RemotePluginHostManager.Download, Exception @{writtenEntryCount:N0} ");
                IoHelpers.DeleteDirectory(targetFolder);
                result = false;
            }
            finally
            {
                Tracer.Trace($"<== RemotePluginHostManager.Download; took {elapsed.TotalMilliseconds:N0} ms");
            }

            return result;
        }

        /// <summary>
        /// Resolves both paths fully, drops trailing separators and accepts the folder itself or
        /// anything under it, ignoring case on Windows. Appending a separator before StartsWith
        /// stops siblings from matching. With base "/data/host", "/data/host/bin" passes, while
        /// "/data/hostile" fails, and so does "/data/host/../x", which resolves to "/data/x".
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var comparison = Helpers.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return fullPath.Equals(basePath, comparison) || fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, comparison);
        }

        /// <summary>
        /// Overwrites any earlier host for the type, then raises the event on the current thread,
        /// so its handlers run before the install loop continues.
        /// </summary>
        private void Registered(RemotePluginHost remotePluginHost, PluginRuntimeType pluginRuntimeType)
        {
            this.pluginHosts[pluginRuntimeType] = remotePluginHost;
            this.RemotePluginHostInstalled?.Invoke(this, new RemotePluginHostInstalledEventArgs(pluginRuntimeType));
        }
    }
}
