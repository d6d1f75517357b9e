namespace EvteFen
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Sockets;
    using System.Runtime;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;

    #region Main Entry Point

    /// <summary>
    /// Main entry class for Chrome Native Messaging Service.
    /// </summary>
    public class ChromeNativeMessaging
    {
        /// <summary>
        /// This is evaluated once and selects both the exception filtering and the termination
        /// path.
        /// </summary>
        private static readonly Boolean IsMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>
        /// Main entry point for the application.
        /// All exceptions are caught here to prevent crashes and prevent the application from exiting unexpectedly.
        /// </summary>
        /// <param name="args">Command line arguments.</param>
        /// <returns>Returns 0 for successful execution, non-zero for error.</returns>
        public static async Task<Int32> Start(String[] args)
        {
            // These are declared outside the try blocks so the finally block can clean up whatever
            // was created before a failure or an early return.
            GarlanixLocalClient? localClient = null;
            AsyncNativeMessagingHandler? handler = null;
            SimpleChromeChecker? chromeChecker = null;

            try
            {
                try
                {
                    // Initialize components
                    chromeChecker = new SimpleChromeChecker();

                    // Add global exception handler that stays active to catch any delayed exceptions
                    AppDomain.CurrentDomain.FirstChanceException += (_, ex) =>
                    {
                        // FirstChanceException fires for every thrown exception, even ones caught
                        // later, and this handler is never removed, so it must stay cheap and must
                        // not throw. Only TypeInitializationException is logged.
                        if (ex.Exception is TypeInitializationException tie)
                        {
                            // Using direct logging as context variables are not initialized yet
                            Log.Error($"[GLOBAL EXCEPTION] TypeInitializationException detected: {tie.TypeName} - {tie.InnerException?.Message}");
                            Log.Error($"[GLOBAL EXCEPTION] Stack trace: {tie.InnerException?.StackTrace}");
                        }
                    };

                    // The self-checks log through Logger, which nothing else starts; the delayed-logging check
                    // starts it itself, as what it checks.
                    if (args.Length > 0 && args[0].StartsWith("test-", StringComparison.OrdinalIgnoreCase) && !args[0].Equals("test-delayed-logging", StringComparison.OrdinalIgnoreCase))
                    {
                        Log.InitializeLogging();
                        Logger.InitializeLogging();
                    }

                    // Check for connection resilience test tools first
                    // Check for test commands
                    if (args.Length > 0 && args[0].Equals(ConnectionResilienceConstants.TestCommands.GarlanixServiceDisconnection, StringComparison.OrdinalIgnoreCase))
                    {
                        // Test commands return before the streams and the client exist.
                        // chromeChecker is already created, so the finally block still stops and
                        // disposes it, while handler and client stay null and are skipped.
                        var testResult = await EvteFen.Tests.GarlanixServiceDisconnectionTest.RunTestAsync();
                        return testResult ? 0 : 1;
                    }

                    // Only args[0] is examined, ignoring case, and the first matching command
                    // wins.
                    if (args.Length > 0 && args[0].Equals(ConnectionResilienceConstants.TestCommands.CrossPlatformCompatibility, StringComparison.OrdinalIgnoreCase))
                    {
                        var testResult = await EvteFen.Tests.CrossPlatformCompatibilityTest.RunTestAsync();
                        return testResult ? 0 : 1;
                    }

                    // Type Initialization Exception Prevention Tests
                    if (args.Length > 0 && args[0].Equals("test-type-initialization-exception", StringComparison.OrdinalIgnoreCase))
                    {
                        var testResult = await EvteFen.Tests.TypeInitializationExceptionTest.RunTestAsync();
                        return testResult ? 0 : 1;
                    }

                    if (args.Length > 0 && args[0].Equals("test-type-initialization-exception-safety", StringComparison.OrdinalIgnoreCase))
                    {
                        var testResult = await EvteFen.Tests.TypeInitializationExceptionSafetyTest.RunTestAsync();
                        return testResult ? 0 : 1;
                    }

                    // Plugin Communication Tests
                    if (args.Length > 0 && args[0].Equals("test-plugin-communication", StringComparison.OrdinalIgnoreCase))
                    {
                        var testResult = await EvteFen.Tests.PluginCommunicationTest.RunTestAsync();
                        return testResult ? 0 : 1;
                    }

                    // Delayed Logging Tests
                    if (args.Length > 0 && args[0].Equals("test-delayed-logging", StringComparison.OrdinalIgnoreCase))
                    {
                        var testResult = await EvteFen.Tests.DelayedLoggingTest.RunTestAsync();
                        return testResult ? 0 : 1;
                    }

                    // Use ConsoleStreamManager for consistent console stream handling
                    using (var inputStream = ConsoleStreamManager.ConfigureInputStream())
                    using (var outputStream = ConsoleStreamManager.ConfigureOutputStream())
                    {
                        // Initialize Garlanix Service client and connect to service
                        localClient = new GarlanixLocalClient();

                        // Create the shutdown signal awaited until Chrome disconnects or the user cancels
                        var shutdownSignal = new TaskCompletionSource<Boolean>();

                        // Subscribe to Garlanix Service disconnection events for graceful shutdown
                        localClient.GarlanixServiceDisconnected += (sender, e) =>
                        {
                            // The disconnection path ends the process itself, so Start's finally
                            // block may never run. Task.Run keeps the event raiser from blocking
                            // on the shutdown.
                            Log.Error("Garlanix Service disconnection detected - initiating graceful shutdown");

                            // Start graceful disconnection handling in a background task
                            _ = Task.Run(async () =>
                            {
                                // The lambda captures the variables, not their values. If the
                                // service drops before the handler is assigned below, handler is
                                // still null here, and the shutdown helper skips it.
                                await HandleGarlanixServiceDisconnectionAsync(localClient, handler, chromeChecker);
                            });
                        };

                        // A failed connection is not fatal. The handler is still created, but the
                        // main logging system is left uninitialized.
                        if (localClient.Connect(Constants.BrowserName))
                        {
                            // Initialize the main logging system after connection is established
                            Log.InitializeLogging();
                            Log.Trace("Connected to Garlanix Plugin Service");
                        }

                        // Create message handler
                        handler = new(localClient, inputStream!, outputStream!);

                        // Browser messages go on to the service's web-extension channel
                        var forwardingHandler = new ProtocolForwardingHandler(localClient);
                        handler.MessageReceived += message =>
                        {
                            forwardingHandler.HandleMessage(message);
                            return Task.CompletedTask;
                        };

                        // Subscribe to Chrome disconnection event (works on all platforms)
                        handler.ChromeDisconnected += () =>
                        {
                            Log.Trace("Chrome disconnected - signaling graceful shutdown");
                            // TrySetResult is used because Chrome disconnection and Ctrl+C can
                            // both fire, and a second SetResult would throw.
                            shutdownSignal.TrySetResult(false); // Signal graceful shutdown

                            // Exit shortly after the shutdown signal
                            _ = Task.Run(async () =>
                            {
                                // The one-second delay gives the awaiting Start call a chance to
                                // resume and run its finally cleanup. Exit then ends the process
                                // with code 0 even if that cleanup has not finished.
                                await Task.Delay(1000);
                                Environment.Exit(0);
                            });
                        };

                        // Handle console cancellation (Ctrl+C)
                        Console.CancelKeyPress += (sender, e) =>
                        {
                            // Setting Cancel keeps the runtime from ending the process at once, so
                            // Start returns normally and its finally block disposes everything.
                            e.Cancel = true;
                            shutdownSignal.TrySetResult(false);
                        };

                        // Start the handler without awaiting it
                        handler.Start(CancellationToken.None);

                        // Wait until Chrome disconnects or the user cancels
                        await shutdownSignal.Task;
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unexpected critical exception occurred");
                    // The finally block below still runs cleanup after this return.
                    return 1;
                }
            }
            finally
            {
                // Perform graceful cleanup
                await PerformGracefulCleanupAsync(handler!, chromeChecker!, localClient!);
            }
        }

        /// <summary>
        /// Handles Garlanix Service disconnection with graceful shutdown.
        /// Coordinates cleanup of all resources when Garlanix Service terminates.
        /// </summary>
        /// <param name="localClient">The GarlanixLocalClient instance that detected disconnection.</param>
        /// <param name="handler">The AsyncNativeMessagingHandler to be stopped.</param>
        /// <param name="chromeChecker">The SimpleChromeChecker to be stopped.</param>
        private static async Task HandleGarlanixServiceDisconnectionAsync(GarlanixLocalClient localClient, AsyncNativeMessagingHandler? handler, SimpleChromeChecker? chromeChecker)
        {
            try
            {
                Log.Error("Detected EvteFen has exited - terminating application immediately");

                // Start graceful shutdown with timeout
                var shutdownTask = PerformGracefulShutdownAsync(handler, chromeChecker, localClient);
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(3)); // 3 second timeout

                // WhenAny does not cancel the shutdown task or observe its faults. After 3 seconds
                // termination proceeds while the shutdown may still be running.
                await Task.WhenAny(shutdownTask, timeoutTask);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception occurred during Garlanix Service disconnection handling, forcing exit...");
            }
            finally
            {
                // Exit whether shutdown completed, timed out or failed
                await ForceTerminationWithCrashSuppressionAsync();
            }
        }

        /// <summary>
        /// Stops the message handler and the Chrome checker.
        /// </summary>
        private static async Task PerformGracefulShutdownAsync(AsyncNativeMessagingHandler? handler, SimpleChromeChecker? chromeChecker, GarlanixLocalClient localClient)
        {
            if (handler != null)
            {
                try
                {
                    await handler.StopAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // On macOS, exceptions classed as normal disconnection are silently dropped.
                    // On other platforms every failure is logged.
                    if (!IsMacOS || !IsKnownDisconnectionException(ex))
                    {
                        Log.Error(ex, "Error stopping message handler");
                    }
                }
            }

            if (chromeChecker != null)
            {
                try
                {
                    chromeChecker.Stop();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error stopping Chrome checker");
                }
            }
        }

        /// <summary>
        /// Forces application termination with native crash suppression.
        /// </summary>
        private static async Task ForceTerminationWithCrashSuppressionAsync()
        {
            try
            {
                // The 50 ms pause gives pending log writes time to go out before the process ends.
                await Task.Delay(50); // Give time for log delivery

                // Mac OS uses specialized termination
                if (IsMacOS)
                {
                    await TerminateWithMacOSCrashSuppressionAsync();
                }
                else
                {
                    Environment.Exit(0);
                }
            }
            catch (Exception primaryEx)
            {
                Log.Error(primaryEx, "Critical exception occurred, attempting fallback to Process.Kill");
                await FallbackTerminationAsync();
            }
        }

        /// <summary>
        /// Mac OS specialized termination with crash suppression.
        /// </summary>
        private static async Task TerminateWithMacOSCrashSuppressionAsync()
        {
            try
            {
                // Environment.Exit runs exit handlers and can block, so it runs on a pool thread
                // where the timeout can still be observed.
                var exitTask = Task.Run(() =>
                {
                    try
                    {
                        Environment.Exit(0);
                    }
                    catch
                    {
                        // Exit failures are ignored; the timeout below falls back to Process.Kill
                    }
                });
                var timeoutTask = Task.Delay(1000);

                // Fall back when the exit does not complete in time
                if (await Task.WhenAny(exitTask, timeoutTask) == timeoutTask)
                {
                    // Process.Kill runs only when the exit has not finished within 1000 ms.
                    await FallbackTerminationAsync();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Mac OS termination failed");
                await FallbackTerminationAsync();
            }
        }

        /// <summary>
        /// Fallback termination using Process.Kill, then Environment.FailFast.
        /// </summary>
        private static async Task FallbackTerminationAsync()
        {
            try
            {
                try
                {
                    // Kill on the current process normally ends it here. The return is reached
                    // only if Kill comes back without terminating.
                    Process.GetCurrentProcess().Kill();
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Process.Kill failed");
                }

                // Last resort - Environment.FailFast
                try
                {
                    await Task.Delay(50);
                    // FailFast ends the process without running finally blocks or exit handlers.
                    Environment.FailFast("All termination methods failed");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Environment.FailFast failed");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Fallback termination failed");
            }
        }

        /// <summary>
        /// Performs graceful cleanup of the handler, the Chrome checker and the Garlanix client.
        /// </summary>
        private static async Task PerformGracefulCleanupAsync(AsyncNativeMessagingHandler handler, SimpleChromeChecker chromeChecker, GarlanixLocalClient localClient)
        {
            // The handler is stopped and disposed before the client it was built with, so it stops
            // using the client before the client goes away.
            await SafeDisposeAsync(handler, "message handler");
            SafeDispose(chromeChecker, "Chrome checker");
            SafeDispose(localClient, "Garlanix client");
        }

        /// <summary>
        /// Safely disposes an IDisposable object with proper error handling.
        /// Handles known disconnection exceptions gracefully on Mac OS during disposal.
        /// </summary>
        /// <param name="disposable">The object to dispose.</param>
        /// <param name="objectName">Name of the object for error logging purposes.</param>
        private static async Task SafeDisposeAsync(IDisposable? disposable, String objectName)
        {
            if (disposable == null)
            {
                return;
            }

            try
            {
                // If the object is AsyncNativeMessagingHandler, use StopAsync() for proper graceful shutdown
                if (disposable is AsyncNativeMessagingHandler handler)
                {
                    await handler.StopAsync(CancellationToken.None);
                }

                // If StopAsync throws, Dispose is skipped and the exception goes to the filter
                // below.
                disposable.Dispose();
            }
            catch (Exception ex)
            {
                if (!IsMacOS || !IsKnownDisconnectionException(ex))
                {
                    // Only log unexpected exceptions on non-Mac OS or for operational exceptions
                    Log.Error(ex, $"Error disposing {objectName}");
                }
            }
        }

        private static void SafeDispose(IDisposable? disposable, String objectName)
        {
            if (disposable == null)
            {
                return;
            }

            try
            {
                // If the object is a SimpleChromeChecker, call Stop() method first
                if (disposable is SimpleChromeChecker checker)
                {
                    checker.Stop();
                }

                // For a SimpleChromeChecker, Stop runs before Dispose. If Stop throws, Dispose is
                // skipped.
                disposable.Dispose();
            }
            catch (Exception ex)
            {
                if (!IsMacOS || !IsKnownDisconnectionException(ex))
                {
                    // Only log unexpected exceptions on non-Mac OS or for operational exceptions
                    Log.Error(ex, $"Error disposing {objectName}");
                }
            }
        }

        /// <summary>
        /// Determines whether an exception is a known operational disconnection exception.
        /// These exceptions commonly occur during normal disconnection scenarios and should be handled gracefully.
        /// </summary>
        /// <param name="ex">The exception to evaluate.</param>
        /// <returns>True if the exception is a known disconnection exception; otherwise, false.</returns>
        private static Boolean IsKnownDisconnectionException(Exception? ex)
        {
            // A null exception, including the end of an inner chain, is never a disconnection.
            if (ex == null)
            {
                return false;
            }

            // Check for known disconnection exception types
            if (ex is IOException or 
                SocketException or 
                InvalidOperationException or 
                OperationCanceledException or 
                ObjectDisposedException)
            {
                return true;
            }

            // Check for IOException-related disconnection messages
            if (ex.Message.Contains("pipe is being closed", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("The pipe has been ended", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("Name does not name a valid pipe", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("The I/O operation has been aborted", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("The process cannot access the file because it is being used by another process", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Return true for disconnection exceptions from the inner exception as well
            return ex.InnerException != null && IsKnownDisconnectionException(ex.InnerException);
        }
    }

    #endregion
}
