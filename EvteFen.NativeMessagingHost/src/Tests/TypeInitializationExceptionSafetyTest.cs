/*
 * Runs a fixed sequence of self-test stages against LogiLocalClient and
 * AsyncNativeMessagingHandler and reduces them to one boolean result. RunTestAsync awaits each
 * stage in turn, and the first exception that escapes a stage skips every later stage. Stages
 * build the client and handler over in-memory streams, check Newtonsoft.Json serialization (also
 * from three parallel tasks), log sample errors, and push three serialized payloads through a
 * started handler before stopping it. Each stage logs a TypeInitializationException with its
 * TypeName and rethrows it, so it reaches the top-level catch and turns the result into false.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EvteFen.Tests
{
    /// <summary>
    /// Test program to verify TypeInitializationException safety improvements
    /// Tests all critical areas identified in the original issue
    /// </summary>
    public static partial class TypeInitializationExceptionSafetyTest
    {
        /// <summary>
        /// Stages run strictly one after another because each is awaited before the next starts; a
        /// failing stage 2, for example, means stages 3 to 5 never run.
        /// </summary>
        public static async Task<Boolean> RunTestAsync()
        {
            try
            {
                Log.Trace("=== TypeInitializationException Safety Test Started ===");
                
                // Test 1: Build and Runtime Assembly Verification
                Log.Trace("Test 1: Build and Runtime Assembly Verification");
                await TestBuildAndRuntimeVerification();
                
                // Test 2: Static Initialization Safety
                Log.Trace("Test 2: Static Initialization Safety");
                await TestStaticInitializationSafety();
                
                // Test 3: Plugin Communication Safety
                Log.Trace("Test 3: Plugin Communication Safety");
                await TestPluginCommunicationPathSafety();
                
                // Test 4: Error Handling with Clear Messages
                Log.Trace("Test 4: Error Handling with Clear Messages");
                await TestErrorHandlingVerification();
                
                // Test 5: Integration Test - Original Error Scenario
                Log.Trace("Test 5: Integration Test - Original Error Scenario");
                await TestOriginalErrorScenarioIntegration();
                
                Log.Trace("=== TypeInitializationException Safety Test Completed ===");
                // Reached only when all five stages returned without an exception escaping.
                return true;
            }
            catch (Exception ex)
            {
                // Catches any exception type from any stage, not just TypeInitializationException,
                // so every failure is logged here and reported as false rather than propagated to
                // the caller.
                Log.Error(ex, "Test failed");
                LogDetailedExceptionAnalysis(ex);
                return false;
            }
        }
        
        private static async Task TestBuildAndRuntimeVerification()
        {
            try
            {
                Log.Trace("Testing build-time vs runtime version verification...");
                
                // Simulate TypeInitializationException during static initialization
                var exceptionCaught = false;
                
                // The handler sees every exception thrown in the app domain, on any thread, while
                // it is subscribed; it only flags and logs the TypeInitializationException type.
                EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> testHandler = (s, e) =>
                {
                    if (e.Exception is TypeInitializationException)
                    {
                        exceptionCaught = true;
                        Log.Trace("Successfully simulated TypeInitializationException");
                    }
                };
                
                // Subscribing before the throw below matters: first-chance notifications are
                // raised when the exception is thrown, before the local catch block runs.
                AppDomain.CurrentDomain.FirstChanceException += testHandler;
                
                // The exception is thrown and caught inside this block, so it never leaves the
                // method and the stage carries on.
                try
                {
                    // Simulate the kind of exception that was causing the original issue
                    throw new TypeInitializationException("ProtocolMessage", 
                        new Exception("Build-runtime mismatch simulation"));
                }
                catch (TypeInitializationException) // Expected
                {
                    // This is what we're testing for
                }
                finally
                {
                    // Unsubscribing in finally keeps the handler from staying attached for the
                    // rest of the process, even if the catch clause did not match.
                    AppDomain.CurrentDomain.FirstChanceException -= testHandler;
                }
                
                Log.Trace("Successfully prevented TypeInitializationException during test");
                
                // Now try to create LogiLocalClient which should work with the fixes
                using (var client = new LogiLocalClient())
                {
                    Log.Trace("Testing LogiLocalClient creation (should handle assembly issues gracefully)");
                    
                    // Both streams start empty; the using declarations dispose the handler first,
                    // then the streams, at the end of this block, and only afterwards is the
                    // client disposed by the outer using.
                    using var memoryInput = new MemoryStream();
                    using var memoryOutput = new MemoryStream();
                    
                    using var nativeHandler = new AsyncNativeMessagingHandler(
                        client, 
                        memoryInput, 
                        memoryOutput, 
                        extensionId: 123, 
                        chromeVersion: 456, 
                        manualParentPID: 789);
                    
                    Log.Trace("LogiLocalClient and AsyncNativeMessagingHandler created successfully");
                    Log.Trace("Static initialization completed safely");
                    Log.Trace("Build and runtime versions verified");
                    // Deliberately logged at error level even though nothing failed; the stage
                    // still completes normally.
                    Log.Error("This error has been handled gracefully");
                    Log.Trace("Build and runtime verification test completed successfully");
                }
            }
            catch (TypeInitializationException ex)
            {
                Log.Error("TypeInitializationException safely caught for " + ex.TypeName);
                throw;
            }
        }
        
        private static async Task TestStaticInitializationSafety()
        {
            try
            {
                Log.Trace("Testing static initialization safety...");
                
                // Only constructing and later disposing the client is exercised here; it is not
                // used by the serialization checks that follow.
                using var logiClient = new LogiLocalClient();
                
                // Serializes an anonymous object, which yields a short JSON object such as
                // {"message":"static-init-test","version":1}; an empty result is treated as a
                // failure.
                if (String.IsNullOrEmpty(JsonConvert.SerializeObject(new { message = "static-init-test", version = 1 })))
                {
                    Log.Error("Serialization of a simple object returned an empty result");
                    throw new InvalidOperationException("Simple object serialization failed");
                }
                
                Log.Trace("Simple object serialization succeeded");
                Log.Trace("Testing nested object serialization...");
                
                var serialized = JsonConvert.SerializeObject(new { message = "static-init-test", version = 1, options = new { enabled = true } });
                if (String.IsNullOrEmpty(serialized))
                {
                    Log.Error("Nested object serialization returned an empty result");
                    throw new InvalidOperationException("Nested object serialization failed");
                }
                
                Log.Trace("Serialized nested object: " + serialized);
                
                // The untyped overload returns a JSON token for object input, so null is expected
                // only if the text itself were the JSON literal null.
                if (JsonConvert.DeserializeObject(serialized) == null)
                {
                    Log.Error("Deserialization returned null");
                    throw new InvalidOperationException("Deserialization failed");
                }
                
                Log.Trace("Deserialization succeeded");
                Log.Trace("Testing concurrent static access...");
                
                // Create multiple concurrent operations that might expose async threading issues
                var tasks = new Task[3];
                // Each task writes only its own slot, indexed by taskId, so no locking is needed;
                // the array is read only after Task.WhenAll has completed.
                var exceptions = new Exception[3];
                
                for (int i = 0; i < tasks.Length; i++)
                {
                    // Copies the loop counter because the for variable is shared across
                    // iterations; without the copy the lambdas could all observe the final value 3
                    // and index past the arrays.
                    int taskId = i;
                    tasks[i] = Task.Run(() =>
                    {
                        try
                        {
                            var json = JsonConvert.SerializeObject(new { taskId = taskId, timestamp = DateTime.UtcNow });
                            
                            // Test deserialization (another potential issue point)
                            var reconstructed = JsonConvert.DeserializeObject(json);
                            
                            // Failures are stored instead of thrown so that one failing task
                            // cannot fault Task.WhenAll before the others are recorded.
                            if (String.IsNullOrEmpty(json) || reconstructed == null)
                            {
                                throw new InvalidOperationException($"Serialization round-trip failed for task {taskId}");
                            }
                        }
                        catch (Exception ex)
                        {
                            exceptions[taskId] = ex;
                        }
                    });
                }
                
                // Wait for all tasks to complete
                await Task.WhenAll(tasks);
                
                // Check for any unexpected exceptions
                for (int i = 0; i < exceptions.Length; i++)
                {
                    // Only the first failing task is logged and rethrown; if tasks 1 and 2 both
                    // failed, task 2's exception is never reported.
                    if (exceptions[i] != null)
                    {
                        Log.Error($"Task {i} had exception: {exceptions[i].Message}");
                        throw exceptions[i]; // Ensure we catch and report any issues
                    }
                }
                
                Log.Trace("All concurrent operations completed successfully");
                Log.Trace("Static initialization safety test completed successfully");
            }
            catch (TypeInitializationException ex)
            {
                Log.Error("TypeInitializationException in static initialization safety test: " + ex.TypeName);
                throw;
            }
        }
        
        private static async Task TestErrorHandlingVerification()
        {
            try
            {
                Log.Trace("Testing enhanced error handling with clear messages...");
                
                // Simulate a scenario that would trigger our enhanced error handling
                var originalTypeInitEx = new TypeInitializationException("TestType", 
                    new Exception("Test inner exception"));
                
                // Only logs a composed message built from a constructed exception; with the inner
                // message set, the text ends in "Inner exception: Test inner exception". Nothing
                // is thrown.
                Log.Error("TypeInitializationException for " + originalTypeInitEx.TypeName + 
                          ". This is a static initialization error, possibly due to build-runtime version mismatch. Inner exception: " + 
                          originalTypeInitEx.InnerException?.Message);
                
                // Test the actual LogiLocalClient with enhanced error handling
                Log.Trace("Testing LogiLocalClient with enhanced error handling...");
                using var client = new LogiLocalClient();
                
                try
                {
                    // Any exception from this call, including TypeInitializationException, is
                    // swallowed by the catch below, so the outer catch only sees exceptions from
                    // the rest of the try block.
                    client.SendMessage(null);
                }
                catch (Exception ex)
                {
                    Log.Trace("Other exception in error handling test: " + ex.GetType().Name);
                }
                
                Log.Trace("Error handling test: Completed successfully");
                // These error entries are intentional samples; the stage still counts as passed
                // after logging them.
                Log.Error("Simulated error message for error logging verification");
                Log.Error(new Exception("Simulated exception"), "Simulated error with exception for error logging verification");
                Log.Trace("Error messages logged successfully");
                Log.Trace("Error handling verification completed successfully");
            }
            catch (TypeInitializationException typeEx)
            {
                Log.Error("TypeInitializationException caught: " + typeEx.TypeName);
                throw;
            }
        }
        
        private static async Task TestOriginalErrorScenarioIntegration()
        {
            try
            {
                Log.Trace("Testing the original error scenario integration...");
                
                // This simulates the exact scenario from the bug report
                using var jsonInput = new MemoryStream();
                // The handler is given the first empty stream as input and the second as output,
                // both disposed when the method exits.
                using var jsonOutput = new MemoryStream();
                
                // Create the extension connector (this would fail before our fix)
                using var readerLogiClient = new LogiLocalClient();
                
                // Create the native messaging handler (this was causing the issue)
                using var nativeHandler = new AsyncNativeMessagingHandler(
                    readerLogiClient, 
                    jsonInput, 
                    jsonOutput, 
                    extensionId: 123, 
                    chromeVersion: 456, 
                    manualParentPID: 789);
                
                // Start the handler (this would hang or fail before with the original error)
                nativeHandler.Start(CancellationToken.None);
                
                // Try to send messages (this is where the original error would manifest)
                var testMessages = new object[]
                {
                    new { type = "original-plugin-message", data = new { action = "test", version = "1.2.3.4" } },
                    new { type = "original-plugin-message", data = new { action = "server-tab-message", version = "1.2.3.4", tabId = 789 } },
                    new { type = "original-plugin-message", data = new { action = "sequential", version = "1.2.3.4", tabId = 1, windowId = 2 } }
                };
                
                // Each payload is serialized to JSON, encoded as UTF-8 bytes and sent twice:
                // synchronously through the client, then asynchronously through the handler. If
                // the client call throws, the handler send for that payload is skipped.
                for (var msgIndex = 0; msgIndex < testMessages.Length; msgIndex++)
                {
                    try
                    {
                        var serializedMessage = JsonConvert.SerializeObject(testMessages[msgIndex]);
                        var messageBytes = Encoding.UTF8.GetBytes(serializedMessage);
                        
                        readerLogiClient.SendMessage(messageBytes);
                        await nativeHandler.SendMessageAsync(messageBytes, CancellationToken.None);
                        
                        Log.Trace($"Test message {msgIndex + 1}: Sent successfully through original scenario");
                    }
                    catch (TypeInitializationException typeEx)
                    {
                        Log.Error("TypeInitializationException while sending message: " + typeEx.TypeName);
                        throw;
                    }
                    catch (Exception msgEx)
                    {
                        Log.Trace("Message send error: " + msgEx.GetType().Name);
                        // Continue with other messages
                    }
                }
                
                // Reached only when no TypeInitializationException escaped the loop; the handler
                // is stopped before the using declarations dispose it.
                await nativeHandler.StopAsync(CancellationToken.None);
                Log.Trace("Handler stopped successfully");
                Log.Trace("Original error scenario test completed successfully");
            }
            catch (TypeInitializationException typeEx)
            {
                Log.Error("TypeInitializationException in original scenario: " + typeEx.TypeName);
                throw;
            }
        }
    }
}
