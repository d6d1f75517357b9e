/*
 * Runs a background loop that deletes files matching Mx*.xlog from a fixed log subdirectory. That
 * directory sits in the temp folder on Windows and under .Logi/tmp in the Personal special folder
 * elsewhere. Start decides whether to run at all and launches the loop as a long-running task;
 * Stop signals it and waits briefly. Two manual-reset events are shared: _stopRequested tells the
 * loop to exit, and _threadStopped is set whenever no loop is running, so Stop can return at once.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    public class Zalbevan7DeviceXlogCleaner
    {
        private readonly ManualResetEvent _stopRequested; 
        private readonly ManualResetEvent _threadStopped;
        private DirectoryInfo _xlogDirectory;

        public void Start()
        {
            try
            {
                Tracer.Trace("Start(): Starting");

                if (Tracer.IsEnabledInFile(LogCategory.Debug))
                {
                    Tracer.Trace("Start(): Logging is enabled in file, xlog cleaner will not start");
                    // Marks the thread as stopped so a later Stop returns without waiting.
                    this._threadStopped.Set();
                    return;
                }

                Tracer.Trace("Start(): Logging is not enabled in file");
                var dirPath = Helpers.IsWindows() ?
                    Path.GetTempPath() :
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".Logi", "tmp");

                this._xlogDirectory = new DirectoryInfo(Path.Combine(dirPath, "Zalbevan⁮Logs⁮Xlogs"));
                if (!this._xlogDirectory.Exists)
                {
                    Tracer.Trace($"Start(): Temp directory {this._xlogDirectory.FullName} does not exist, xlog cleaner will not start");
                    this._threadStopped.Set();
                    return;
                }

                // Both events are reset before the task starts, so the loop sees no stale stop
                // request and Stop knows a loop is running.
                this._stopRequested.Reset();
                this._threadStopped.Reset();

                Helpers.StartNewTask(this.Loop, TaskCreationOptions.LongRunning);

                Tracer.Trace("Start(): Started");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to start a thread");
                // Both events are set, so Stop returns at once and any loop that did start exits
                // at its next wait.
                this._threadStopped.Set();
                this._stopRequested.Set();
            }
        }

        public void Stop()
        {
            try
            {
                Tracer.Trace("Stop(): Stopping");

                if (this._threadStopped.WaitOne(0))
                {
                    return;
                }

                this._threadStopped.Reset();
                this._stopRequested.Set();

                // Waits at most 70 ms and ignores the result, so Stop can return while the loop is
                // still finishing its pass.
                this._threadStopped.WaitOne(70);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to kill a thread");
            }
            finally
            {
                Tracer.Trace("Stop(): Stopped");
            }
        }

        private void Loop()
        {
            try
            {
                Tracer.Trace("Loop(): Looping");

                // Each pass first waits 155 ms unless a stop is signalled. When nothing is
                // deleted, a further 302 ms wait follows, so an empty directory is polled about
                // every 457 ms. After a deletion the pass restarts at once, removing at most one
                // file per 155 ms.
                while (!this._stopRequested.WaitOne(155))
                {
                    try
                    {
                        var deleted = false;

                        if (this._xlogDirectory.Exists)
                        {
                            foreach (var fileInfo in this._xlogDirectory.EnumerateFiles("Mx*.xlog", SearchOption.TopDirectoryOnly))
                            {
                                // Enumeration stops at the first file that IoHelpers.DeleteFile
                                // reports as deleted. A file it fails on is enumerated and tried
                                // again on later passes.
                                deleted = IoHelpers.DeleteFile(fileInfo.FullName);
                                if (deleted)
                                {
                                    break;
                                }
                            }

                            if (deleted)
                            {
                                continue;
                            }
                        }

                        if (this._stopRequested.WaitOne(302))
                        {
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, "Failed to clean Xlog files");
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to loop");
            }
            finally
            {
                Tracer.Trace("Loop(): Looped");
                // Set on every exit path, so a pending Stop wait ends.
                this._threadStopped.Set();
            }
        }

        public Zalbevan7DeviceXlogCleaner()
        {
            this._stopRequested = new ManualResetEvent(false);
            this._threadStopped = new ManualResetEvent(false);
        }
    }
}
