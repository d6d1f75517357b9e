/*
 * Watches in the background for browser processes and ends the whole host process once none have
 * been seen for longer than a configured limit. The constructor starts a polling loop on the
 * thread pool. Each pass lists all running processes, keeps those `IsChromeProcess` accepts, and
 * either refreshes the last-seen time or measures how long none have been found. `Stop` and
 * `Dispose` share one cancellation source that ends the loop. After `Dispose`, `Stop` does
 * nothing.
 */
namespace EvteFen
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Simple Chrome process checker that monitors for Chrome process termination.
    /// </summary>
    public partial class SimpleChromeChecker : IDisposable
    {
        private readonly CancellationTokenSource cancellationTokenSource;      // Stops the background monitor
        private readonly Task monitorTask;                                     // Keeps it running in the background
        private Boolean disposed = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleChromeChecker"/> class.
        /// Starts background monitoring for Chrome process termination.
        /// </summary>
        public SimpleChromeChecker()
        {
            this.cancellationTokenSource = new CancellationTokenSource();
            this.monitorTask = Task.Run(this.CheckChromeProcessesAsync, this.cancellationTokenSource.Token);
        }

        private async Task CheckChromeProcessesAsync()
        {
            // Starting from the loop's start time gives a full grace period even when no matching
            // process is ever found.
            var lastSeen = DateTime.UtcNow;
            try
            {
                while (!this.cancellationTokenSource.Token.IsCancellationRequested)
                {
                    try
                    {
                        var processes = Process.GetProcesses()
                            .Where(candidate => IsChromeProcess(candidate))
                            .ToArray();

                        if (processes.Length != 0)
                        {
                            lastSeen = DateTime.UtcNow;
                        }
                        else
                        {
                            var elapsed = DateTime.UtcNow - lastSeen;
                            // Exiting needs a whole interval with no matches. One pass that finds
                            // a process resets the clock.
                            if (elapsed.TotalMilliseconds > ConstantPool.GetDouble(0))
                            {
                                Logger.Error($"No Chrome processes found for {elapsed.TotalMilliseconds} ms, exiting");
                                // `Environment.Exit` ends the entire process, not just this loop,
                                // so the return after it is only reached if the exit does not take
                                // effect.
                                Environment.Exit(0);
                                return;
                            }
                        }

                        // Dispose of process objects
                        foreach (var process in processes)
                        {
                            process?.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"SimpleChromeChecker error: {ex.Message}");
                    }

                    // The delay is outside the inner try. On cancellation its
                    // `OperationCanceledException` reaches the outer catch and ends the loop
                    // quietly.
                    await Task.Delay(15000, this.cancellationTokenSource.Token); // Check every 15 seconds
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Logger.Error($"SimpleChromeChecker fatal error: {ex.Message}");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Stops the Chrome process monitoring.
        /// </summary>
        public void Stop()
        {
            // After `Dispose` the token source is already disposed, so calling `Cancel` would
            // throw. The flag check avoids that.
            if (!this.disposed)
            {
                this.cancellationTokenSource?.Cancel();
            }
        }

        /// <summary>
        /// Disposes of the SimpleChromeChecker and stops monitoring.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.disposed = true;
                try
                {
                    this.cancellationTokenSource?.Cancel();
                    if (this.monitorTask != null && !this.monitorTask.IsCompleted)
                    {
                        // The wait is capped at 100 ms, so `Dispose` never blocks for a whole
                        // 15-second delay.
                        this.monitorTask.Wait(TimeSpan.FromMilliseconds(100));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"SimpleChromeChecker dispose warning: {ex.Message}");
                }
                finally
                {
                    // Runs even if cancelling or waiting throws, so the token source is always
                    // released once.
                    this.cancellationTokenSource?.Dispose();
                }
            }
        }
    }
}
