/*
 * Deletes .xlog files on a background task from a fixed subfolder, placed under the temp path on
 * Windows and under application data elsewhere. Start exits early when a tracer flag is enabled in
 * file, when the directory is missing or on error, and in those cases it sets _stopped so a later
 * Stop returns at once. Otherwise it clears both events and launches Loop as a long-running task.
 * Loop removes at most one file per pass and sets _stopped on every exit path. Stop signals _stop
 * and waits up to one second for that.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EvteFen.Devices.Zalbevan7Devices
{
#pragma warning disable CA1416 

    public class Zalbevan7DeviceXlogCleaner
    {
        private const String XLogFileSearchPattern = "*.xlog";

        private const Int32 CheckEveryMilliseconds = 60 * 1000;

        private const Int32 DeletionRetryAfterMilliseconds = 5 * 1000;

        /// <summary>
        /// Signalled by Stop to end Loop.
        /// </summary>
        private readonly ManualResetEvent _stop;

        /// <summary>
        /// Signalled once no loop is running; Stop waits on it.
        /// </summary>
        private readonly ManualResetEvent _stopped;

        private DirectoryInfo _xLogDirectoryInfo;

        public Zalbevan7DeviceXlogCleaner()
        {
            this._stop = new ManualResetEvent(false);
            this._stopped = new ManualResetEvent(false);
        }

        public void Start()
        {
            try
            {
                Tracer.Trace(".Start");

                // When this flag is enabled the log files are kept and no loop starts.
                if (Tracer.IsEnabledInFile("UpdateDebugLogs"))
                {
                    Tracer.Trace(".Start: Clean-up logging disabled");
                    this._stopped.Set();
                    return;
                }
                else
                {
                    Tracer.Trace(".Start: Clean-up logging disabled");
                }

                String xLogBasePath = Helpers.IsWindows() ? Path.GetTempPath() : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Logi", "LogiOptionsPlus");

                this._xLogDirectoryInfo = new DirectoryInfo(Path.Combine(xLogBasePath, "LogiFramework"));
                if (!this._xLogDirectoryInfo.Exists)
                {
                    Tracer.Trace($".Start: XLog directory doesn't exist: {this._xLogDirectoryInfo.FullName}. Service going to stop");
                    this._stopped.Set();
                    return;
                }

                // Both events are cleared before the task starts, so signals left from an earlier
                // run cannot end the new loop at once.
                this._stopped.Reset();
                this._stop.Reset();

                Helpers.StartNewTask(this.Loop, TaskCreationOptions.LongRunning);

                Tracer.Trace(".Start: XLog clean-up logging enabled");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, ".Start: Unexpected exception");
                // Setting both events lets Stop see the cleaner as already stopped.
                this._stop.Set();
                this._stopped.Set();
            }
        }

        public void Stop()
        {
            try
            {
                Tracer.Trace(".Stop");

                // A zero timeout polls without blocking, returning immediately when no loop is
                // running.
                if (this._stopped.WaitOne(0))
                {
                    return;
                }

                this._stopped.Reset();

                this._stop.Set();
                // The wait is capped at one second, so Stop can return while a pass is still in
                // progress.
                this._stopped.WaitOne(1 * 1000);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, ".Stop: Unexpected exception");
            }
            finally
            {
                Tracer.Trace(".Stop: XLog clean-up logging disabled");
            }
        }

        private void Loop()
        {
            try
            {
                Tracer.Trace(".Loop");

                // WaitOne returns true once _stop is signalled, which ends the loop; a timeout
                // after 60 s starts a pass.
                while (!this._stop.WaitOne(Zalbevan7DeviceXlogCleaner.CheckEveryMilliseconds))
                {
                    try
                    {
                        Boolean deleted = false;

                        if (this._xLogDirectoryInfo.Exists)
                        {
                            // One file, the first that can be deleted, goes on each pass; after a
                            // successful delete, continue goes back to the outer 60 s wait instead
                            // of deleting the next file at once.
                            foreach (FileInfo fileInfo in this._xLogDirectoryInfo.EnumerateFiles(Zalbevan7DeviceXlogCleaner.XLogFileSearchPattern, SearchOption.TopDirectoryOnly))
                            {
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

                        // A pass that deletes nothing waits 5 s more, so the next attempt comes 5
                        // + 60 = 65 s later instead of 60 s, and a stop signalled during this wait
                        // ends the loop.
                        if (this._stop.WaitOne(Zalbevan7DeviceXlogCleaner.DeletionRetryAfterMilliseconds))
                        {
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors in one pass are logged and the loop continues with the next wait.
                        Tracer.Error(ex, ".Loop: Unexpected exception");
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, ".Loop: Unexpected exception");
                return;
            }
            finally
            {
                Tracer.Trace(".Loop: Stopped");
                // Runs on every exit from Loop, releasing the wait in Stop.
                this._stopped.Set();
            }
        }
    }

#pragma warning restore CA1416
}
