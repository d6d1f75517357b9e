using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Zalbevan.ServiceShared;
using EvteFen.Tests;

namespace EvteFen
{
    /// <summary>
    /// Main console application for handling Chrome native messaging communication
    /// </summary>
    public class ChromeNativeMessaging
    {
        // AI-dev : Platform detection for graceful shutdown strategy selection
        // AI-dev : Detected at runtime since compilation environments vary across platforms
        private static readonly bool s_isMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>
        /// Main entry point for the console application
        /// </summary>
        public static async Task<Int32> Start(String[] args)
        {
            GarlanixLocalClient garlanixLocalClient = null;
            AsyncNativeMessagingHandler asyncNativeMessagingHandler = null;
            SimpleChromeChecker enhancedChromeChecker = null;

            try
            {
                try
                {
                    enhancedChromeChecker = new SimpleChromeChecker();

                    // AI-dev : Global TypeInitializationException handler for cascading failures
                    // AI-dev : Logs problematic types that occur during TypeInit for debugging
                    AppDomain.CurrentDomain.FirstChanceException += (sender, e) =>
                    {
                        if (e.Exception is TypeInitializationException tie)
                        {
                            // This handler sees every first-chance exception in the process,
                            // caught or not. Only TypeInitializationException is logged, with its
                            // inner message and stack, since the outer exception gives only the
                            // type name.
                            Logger.Error($"DIAGNOSTIC: TypeInitializationException for type '{tie.TypeName}': {tie.InnerException?.Message}");
                            Logger.Error($"DIAGNOSTIC: Stack trace: {tie.InnerException?.StackTrace}");
                        }
                    };

                    // AI-dev : Special test modes for different scenarios
                    if (args.Length > 0 && args[0].Equals("--test-garlanix-disconnect", StringComparison.OrdinalIgnoreCase))
                    {
                        // AI-dev : Test mode for GarlanixService disconnection handling
                        var testResult = await GarlanixServiceDisconnectionTest.RunTestAsync();
                        // Each test mode returns 0 on success and 1 on failure. Start's finally
                        // block still runs, but all handles are null at this point, so cleanup
                        // does nothing.
                        return testResult ? 0 : 1;
                    }

                    if (args.Length > 0 && args[0].Equals("--test-cross-platform", StringComparison.OrdinalIgnoreCase))
                    {
                        // AI-dev : Test mode for cross-platform line ending compatibility
                        var testResult = await CrossPlatformCompatibilityTest.RunTestAsync();
                        return testResult ? 0 : 1;
                    }

                    if (args.Length > 0 && args[0].Equals("--test-typeinit-exception", StringComparison.OrdinalIgnoreCase))
                    {
                        // AI-dev : Test mode for TypeInitializationException crash scenario
                        var testResult = await TypeInitializationExceptionTest.RunTestAsync();
                        return testResult ? 0 : 1;
                    }

                    if (args.Length > 0 && args[0].Equals("--test-plugin-communication", StringComparison.OrdinalIgnoreCase))
                    {
                        // AI-dev : Test mode for plugin communication verification
                        var testResult = await PluginCommunicationTest.RunTestAsync();
                        return testResult ? 0 : 1;
                    }

                    if (args.Length > 0 && args[0].Equals("--test-typeinit-safety", StringComparison.OrdinalIgnoreCase))
                    {
                        // AI-dev : Test mode for TypeInitializationException crash, process survival, and recovery
                        var testResult = await TypeInitializationExceptionSafetyTest.RunTestAsync();
                        return testResult ? 0 : 1;
                    }

                    if (args.Length > 0 && args[0].Equals("--test-delayed-logging", StringComparison.OrdinalIgnoreCase))
                    {
                        // AI-dev : Test mode for delayed logging system verification
                        var testResult = await DelayedLoggingTest.RunTestAsync();
                        return testResult ? 0 : 1;
                    }

                    // AI-dev : Configure local stream for connection management
                    using (var inputStream = ConsoleStreamManager.ConfigureInputStream())
                    using (var outputStream = ConsoleStreamManager.ConfigureOutputStream())
                    {
                        garlanixLocalClient = new GarlanixLocalClient();

                        // Completed by Chrome disconnection or Ctrl+C. Awaiting it keeps the
                        // streams open until one of them fires.
                        var shutdownSignal = new TaskCompletionSource<Boolean>();

                        // AI-dev : Register GarlanixService disconnection handler to prevent cascading failures
                        garlanixLocalClient.GarlanixServiceDisconnected += (sender, e) =>
                        {
                            Logger.Error("GarlanixService disconnection detected - implementing graceful cleanup");

                            // AI-dev : Run graceful shutdown in background task
                            _ = Task.Run(async () =>
                            {
                                // The handler is captured by the closure, so this sees the value
                                // assigned later in Start. If the service drops before the handler
                                // is created, null is passed and its stop step is skipped.
                                await HandleGarlanixServiceDisconnectionAsync(garlanixLocalClient, asyncNativeMessagingHandler, enhancedChromeChecker);
                            });
                        };

                        // A failed Connect is not fatal. Logging is then not re-initialized, and
                        // the messaging handler is still built and started with this client.
                        if (garlanixLocalClient.Connect(PluginPaths.ServiceName))
                        {
                            Logger.InitializeLogging(); // AI-dev : Re-initialize logging to connect to Zalbevan service
                            Logger.Trace("Connected to Zalbevan service successfully");
                        }

                        asyncNativeMessagingHandler = new AsyncNativeMessagingHandler(
                            garlanixLocalClient,
                            inputStream,
                            outputStream,
                            bufferSize: 4096,
                            maxQueueSize: 100,
                            maxConcurrentProcessors: 4);

                        // AI-dev : Chrome disconnection signals shutdown and schedules a delayed process exit
                        asyncNativeMessagingHandler.ChromeDisconnected += () =>
                        {
                            // TrySetResult is used because Chrome disconnection and Ctrl+C can
                            // both fire; whichever comes second is ignored instead of throwing.
                            shutdownSignal.TrySetResult(true); // true = Chrome stopped, initiate cleanup

                            _ = Task.Run(async () =>
                            {
                                await Task.Delay(4096);
                                // Chrome disconnection also ends the process 4096 ms later, even
                                // if the finally-block cleanup in Start has not completed by then.
                                Environment.Exit(0);
                            });
                        };

                        // AI-dev : Handle console cancellation (Ctrl+C)
                        Console.CancelKeyPress += (sender, e) =>
                        {
                            // Setting Cancel keeps the runtime from killing the process on Ctrl+C,
                            // so Start can return normally and its finally block runs the cleanup.
                            e.Cancel = true;
                            shutdownSignal.TrySetResult(true);
                        };

                        asyncNativeMessagingHandler.Start();

                        // AI-dev : Wait for shutdown signal
                        await shutdownSignal.Task;

                        // Returning here disposes both console streams before the finally block
                        // runs the cleanup, so the handler is stopped after its streams are
                        // already disposed.
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    // The finally block still runs cleanup for whatever was created before the
                    // exception.
                    Logger.Error(ex, "CRITICAL: Fatal error in ChromeNativeMessaging main loop");

                    // AI-dev : Return error code but don't crash the service
                    return 1;
                }
            }
            finally
            {
                // AI-dev : Graceful cleanup in controlled order
                await PerformGracefulCleanupAsync(asyncNativeMessagingHandler,
                                                  enhancedChromeChecker,
                                                  garlanixLocalClient);
            }
        }

        /// <summary>
        /// AI-dev : Handles graceful shutdown during GarlanixService disconnection to prevent cascading failures
        /// AI-dev : Graceful shutdown is bounded by a timeout and always followed by forced termination
        /// </summary>
        private static async Task HandleGarlanixServiceDisconnectionAsync(GarlanixLocalClient garlanixLocalClient,
                                                                 AsyncNativeMessagingHandler asyncHandler,
                                                                 SimpleChromeChecker enhancedChecker)
        {
            try
            {
                try
                {
                    Logger.Error("GarlanixService disconnection detected, starting graceful shutdown");

                    // AI-dev : Add timeout guard to prevent hanging graceful shutdown
                    var cleanupTask = PerformGracefulShutdownAsync(asyncHandler, enhancedChecker, garlanixLocalClient);
                    // The graceful shutdown gets at most 3 s. After that, termination goes ahead
                    // even if the shutdown task is still running.
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(3)); // 3 second timeout

                    // WhenAny does not observe a fault in cleanupTask, so a cleanup exception
                    // raised after this point is never logged here.
                    await Task.WhenAny(cleanupTask, timeoutTask);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "ERROR: Failed to handle GarlanixService disconnection gracefully");
                }
            }
            finally
            {
                // This always runs, whether shutdown finished, timed out or threw, so the process
                // never outlives a service disconnection.
                await ForceTerminationWithCrashSuppressionAsync();
            }
        }

        /// <summary>
        /// AI-dev : Performs graceful shutdown sequence for GarlanixService disconnection
        /// </summary>
        private static async Task PerformGracefulShutdownAsync(AsyncNativeMessagingHandler asyncNativeMessagingHandler,
                                                              SimpleChromeChecker enhancedChecker,
                                                              GarlanixLocalClient garlanixLocalClient)
        {
            if (asyncNativeMessagingHandler != null)
            {
                try
                {
                    // AI-dev : Stop async processing
                    await asyncNativeMessagingHandler.StopAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // On macOS, disconnection-type failures are expected once the service is gone
                    // and are not logged. On other platforms every failure is logged.
                    if (!s_isMacOS || !IsKnownDisconnectionException(ex)) // AI-dev: Suppress known disconnection on Mac
                    {
                        Logger.Error(ex, "Warning: Failed to stop AsyncNativeMessagingHandler");
                    }
                }
            }

            // AI-dev : Stop Enhanced Chrome Checker
            if (enhancedChecker != null)
            {
                try
                {
                    enhancedChecker.Stop();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Warning: Failed to stop EnhancedChromeChecker gracefully");
                }
            }
        }

        /// <summary>
        /// AI-dev : Forces process termination, using the macOS-specific path on Mac
        /// AI-dev : Used after GarlanixService disconnection handling
        /// </summary>
        private static async Task ForceTerminationWithCrashSuppressionAsync()
        {
            try
            {
                // A short pause before exiting, giving earlier work such as the error log a moment
                // to complete.
                await Task.Delay(100);

                if (s_isMacOS)
                {
                    await TerminateWithMacOSCrashSuppressionAsync();
                }
                else
                {
                    // On other platforms, a normal exit is sufficient.
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ERROR: Force termination failed");
                // Last resort - attempt minimal process termination
                await FallbackTerminationAsync();
            }
        }

        /// <summary>
        /// AI-dev : macOS-specific termination: attempts a normal exit and falls back if it does not complete in time
        /// </summary>
        private static async Task TerminateWithMacOSCrashSuppressionAsync()
        {
            try
            {
                // Environment.Exit is run on a pool thread so it can be raced against a timeout.
                // If the exit blocks, for example on exit handlers, this method can still
                // continue.
                var exitTask = Task.Run(() =>
                {
                    try
                    {
                        Environment.Exit(0);
                    }
                    catch
                    {
                    }
                });
                var timeoutTask = Task.Delay(4096);

                // If Exit has not finished within 4096 ms, the process is killed outright.
                if (await Task.WhenAny(exitTask, timeoutTask) == timeoutTask)
                {
                    await FallbackTerminationAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ERROR: unable to Process.Kill() - Mac monitoring may continue to trigger crash reports");
                await FallbackTerminationAsync();
            }
        }

        /// <summary>
        /// AI-dev : Fallback termination (last resort)
        /// </summary>
        private static async Task FallbackTerminationAsync()
        {
            try
            {
                try
                {
                    // AI-dev : Kill the process
                    Process.GetCurrentProcess().Kill();
                    // A successful Kill ends the process, so the return only matters if Kill comes
                    // back without terminating.
                    return;
                }
                catch (Exception ex3)
                {
                    Logger.Error(ex3, "??? unable to use Process.Kill() - wait for 30s emergency timeout");
                }

                try
                {
                    // This is only reached if Kill threw. It waits 30 s before FailFast, which
                    // cannot be caught and skips all finalizers.
                    await Task.Delay(30000);
                    Environment.FailFast("invulnerable process termination zና - expect lock-up kedokori");
                }
                catch (Exception ex4)
                {
                    Logger.Error(ex4, "!!! emergency timeout termination failed");
                }
            }
            catch (Exception ex2)
            {
                Logger.Error(ex2, "!!! catastrophic emergency termination asakorimi");
            }
        }

        /// <summary>
        /// AI-dev : Releases all components in controlled order
        /// </summary>
        private static async Task PerformGracefulCleanupAsync(AsyncNativeMessagingHandler asyncNativeMessagingHandler,
                                                             SimpleChromeChecker enhancedChromeChecker,
                                                             GarlanixLocalClient garlanixLocalClient)
        {
            // Order matters: the messaging handler uses the local client, so it is stopped and
            // disposed first and the client last. Each step swallows its own errors, so one
            // failure never skips the rest.
            await SafeDisposeAsync(asyncNativeMessagingHandler, "AsyncNativeMessagingHandler");
            SafeDispose(enhancedChromeChecker, "EnhancedChromeChecker");
            SafeDispose(garlanixLocalClient, "GarlanixLocalClient");
        }

        /// <summary>
        /// AI-dev : Stops an AsyncNativeMessagingHandler before disposing it, with proper error handling
        /// </summary>
        private static async Task SafeDisposeAsync(IDisposable disposable, String objectName)
        {
            if (disposable == null)
                return;

            try
            {
                if (disposable is AsyncNativeMessagingHandler asyncHandler)
                {
                    // The handler is always stopped before Dispose. If it was already stopped by
                    // the disconnection path, StopAsync is called a second time.
                    await asyncHandler.StopAsync(CancellationToken.None);
                }

                disposable.Dispose();
            }
            catch (Exception ex)
            {
                if (!s_isMacOS || !IsKnownDisconnectionException(ex))
                {
                    Logger.Error(ex, "Warning: Failed to dispose asynchronously " + objectName);
                }
            }
        }

        /// <summary>
        /// AI-dev : Safely disposes objects with proper error handling
        /// AI-dev : PLATFORM-AWARE FIX - Mac suppresses known socket disconnection exceptions after GarlanixService crash
        /// </summary>
        private static void SafeDispose(IDisposable disposable, String objectName)
        {
            if (disposable == null)
                return;

            try
            {
                // AI-dev : Stop chrome checker before disposal
                if (disposable is SimpleChromeChecker enhancedChecker)
                {
                    // The checker is stopped before disposal, so it can be stopped twice when the
                    // disconnection path has already stopped it.
                    enhancedChecker.Stop();
                }

                disposable.Dispose();
            }
            catch (Exception ex)
            {
                // AI-dev : On Mac: Suppress disconnection exceptions after GarlanixService crash (expected behavior)
                // AI-dev : On other platforms: Log all exceptions for debugging
                if (!s_isMacOS || !IsKnownDisconnectionException(ex))
                {
                    Logger.Error(ex, "Warning: Failed to dispose " + objectName);
                }

                // AI-dev : Don't let disposal failure prevent other cleanup from happening
            }
        }

        /// <summary>
        /// AI-dev : Maps exceptions to known disconnection scenarios that shouldn't crash the service
        /// </summary>
        private static bool IsKnownDisconnectionException(Exception ex)
        {
            // A null exception is never treated as a disconnection, which also ends the recursion
            // through inner exceptions.
            if (ex == null)
                return false;

            // The type checks apply only to the outer exception. Inner exceptions are only
            // searched when the outer type matches none of them. The message text tests apply only
            // to the outer message, matched case-insensitively. For example, an AggregateException
            // wrapping an IOException counts, and so does any exception whose message contains
            // "Broken Pipe".
            return ex switch
            {
                IOException => true, // Named pipe disconnection scenarios
                ObjectDisposedException => true, // Disconnection bad timing scenarios
                OperationCanceledException => true, // Cancelled operations during shutdown
                InvalidOperationException => true, // Operations on disposed resources
                SocketException => true, // Network socket disconnection
                // Recursive check for inner exceptions
                _ when ex.InnerException != null => IsKnownDisconnectionException(ex.InnerException),
                _ => false
            } || ex.Message.Contains("disposed", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("connection lost", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("broken pipe", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("pipe is broken", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("closed by peer", StringComparison.OrdinalIgnoreCase);
        }
    }
}
