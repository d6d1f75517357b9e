/*
 * Watches for browser processes on a background loop and ends the host once none has been seen for
 * longer than a grace period. The constructor starts polling immediately. Each tick lists all
 * processes, filters them with IsChromeProcess, and resets a last-seen timestamp whenever any
 * match. Stop only cancels the loop, while Dispose also waits a bounded time for it to end and
 * then releases the cancellation source.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvteFen
{
    public partial class SimpleChromeChecker : IDisposable
    {
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Task _checkTask;
        private bool _disposed;

        public SimpleChromeChecker()
        {
            this._cancellationTokenSource = new CancellationTokenSource();
            this._checkTask = Task.Run(this.CheckChromeProcessesAsync, this._cancellationTokenSource.Token);
        }

        private async Task CheckChromeProcessesAsync()
        {
            try
            {
                // Starts at the current time, so the grace period is measured from construction if
                // no match is ever found.
                var chromeLastSeenAtUtc = DateTime.UtcNow;

                // Cancellation is seen either here or when the Task.Delay below throws
                // OperationCanceledException, which is caught quietly so a requested stop ends the
                // task normally.
                while (this._cancellationTokenSource.Token.IsCancellationRequested == false)
                {
                    try
                    {
                        var chromeProcesses = Process.GetProcesses()
                            .Where(p => IsChromeProcess(p)).ToArray();            

                        if (chromeProcesses.Length > 0)
                        {
                            // A single match restarts the clock, so the host exits only after
                            // empty polls have run continuously for longer than the grace period.
                            chromeLastSeenAtUtc = DateTime.UtcNow;
                        }
                        else
                        {
                            var timeSinceChromeSeen = DateTime.UtcNow - chromeLastSeenAtUtc;

                            if (timeSinceChromeSeen.TotalMilliseconds > Constants.kChromeProcessCheckGracePeriodMilliseconds)
                            {
                                Log.Error($"[CHROME PROCESS CHECKER] No Chrome process has had focus for at least {timeSinceChromeSeen.TotalMilliseconds}ms. Terminating host process because it is no longer needed.");
                                // simply return causes the tasks to get interrupted mid tick and dispose to be called even though the object is still used
                                // we have no other way right now but to immediately terminate the host executable because we got stuck in the system
                                Environment.Exit(0);
                                return;
                            }
                        }


                        // Matched Process objects are disposed once they have been counted, so
                        // they are not held across ticks.
                        foreach (Process chromeProcess in chromeProcesses)
                        {
                            chromeProcess?.Dispose();
                        }
                    }                    
                    catch (Exception ex)
                    {
                        // A failure in one tick is logged, and the loop carries on to the next
                        // delay, so one error does not stop monitoring.
                        Log.Error($"[CHROME PROCESS CHECKER] Error in check loop: {ex.Message}");
                    }

                    // Non-blocking wait observing cancellation
                    await Task.Delay(Constants.kChromeProcessCheckPollingIntervalMilliseconds, this._cancellationTokenSource.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Error($"[CHROME PROCESS CHECKER] Error in CheckChromeProcessesAsync: {ex.Message}");
                // Exit code 1 separates a failed checker from the exit code 0 used when no browser
                // remains.
                Environment.Exit(1);
            }
        }        

        public void Stop()
        {
            if (this._disposed != true)
            {
                // Stop leaves _disposed false and the source alive, so Dispose can still run
                // afterwards.
                this._cancellationTokenSource?.Cancel();
            }
        }

        public void Dispose()
        {
            if (this._disposed != true)
            {
                this._disposed = true;
                try
                {
                    this._cancellationTokenSource?.Cancel();

                    if (this._checkTask != null && !this._checkTask.IsCompleted)
                    {
                        // Waits at most the shutdown timeout, and if the loop has not finished by
                        // then, Dispose moves on to the finally block.
                        this._checkTask.Wait(TimeSpan.FromMilliseconds(Constants.kChromeProcessCheckShutdownMilliseconds));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from cancelling or waiting is logged instead of being thrown
                    // from Dispose.
                    Log.Error($"[CHROME PROCESS CHECKER] Error during disposal: {ex.Message}");
                }
                finally
                {
                    this._cancellationTokenSource?.Dispose();
                }
            }
        }
    }
}
