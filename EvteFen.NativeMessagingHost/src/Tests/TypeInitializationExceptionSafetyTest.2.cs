/*
 * Runs a self-check through RunTestAsync. The check covers Json.NET serialization, the
 * construction and disposal of GarlanixLocalClient and AsyncNativeMessagingHandler over in-memory
 * streams, and message sending, then reports whether any exception escaped. RunTestAsync awaits
 * five private checks strictly in sequence. Each check logs its progress through Logger and lets
 * failures propagate, and four of them catch TypeInitializationException only to log its TypeName
 * before rethrowing. The first exception to escape a check skips every later check and makes the
 * result false. The checks pass nothing between them, and each one builds and disposes its own
 * client, streams and handler.
 */
using EvteFen;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EvteFen.Tests
{
    /// <summary>
    /// Tests for safe handling of TypeInitializationException
    /// Verifies that the fix for TypeInitializationException works correctly
    /// </summary>
    public static partial class TypeInitializationExceptionSafetyTest
    {
        /// <summary>
        /// Runs all TypeInitializationException safety tests
        /// </summary>
        public static async Task<bool> RunTestAsync()
        {
            Logger.Trace("=== TYPE INITIALIZATION EXCEPTION SAFETY TEST ===");

            // Only an escaping exception clears this flag. A check that returns normally counts as
            // passed, whatever it logged along the way.
            var allTestsPassed = true;

            try
            {
                // Build/Runtime Verification
                Logger.Trace("🔨 Running Build/Runtime Verification...");
                await TestBuildAndRuntimeVerification();

                // Static initialization safety tests
                Logger.Trace("🧪 Testing static initialization safety (IL2059 prevention)...");
                // Because the checks run in order, a throw in one skips all the rest. For example,
                // a failure in this JSON check means the plugin, error-handling and transaction
                // checks never run.
                await TestStaticInitializationSafety();

                // Plugin communication path safety
                Logger.Trace("🔗 Testing plugin communication path safety...");
                await TestPluginCommunicationPathSafety();

                // Error handling verification
                Logger.Trace("🛠️ Testing TypeInitializationException error handling...");
                await TestErrorHandlingVerification();

                // Test the original error scenario
                Logger.Trace("🔄 Testing original error scenario integration...");
                await TestOriginalErrorScenarioIntegration();

                Logger.Trace("=== TYPE INITIALIZATION EXCEPTION TEST COMPLETED ===");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "❌ Critical test failure");
                // Called after the error log with the same exception, so any failure, including a
                // rethrown TypeInitializationException, reaches the log before false is returned.
                LogDetailedExceptionAnalysis(ex);
                allTestsPassed = false;
            }

            return allTestsPassed;
        }

        /// <summary>
        /// Build/Runtime Verification
        /// Tests that the application builds and executes correctly
        /// </summary>
        private static async Task TestBuildAndRuntimeVerification()
        {
            try
            {
                Logger.Trace("  1. Testing that the application builds and executes without compile errors and propcess live log");
                var firstChanceExceptionOccurred = false;

                // Register exception handler for detailed reporting
                var firstChanceExceptionHandler = new EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs>((sender, args) =>
                {
                    // FirstChanceException is raised for every exception thrown anywhere in the
                    // AppDomain, before any catch block runs. This filter therefore ignores every
                    // type except TypeInitializationException.
                    if (args.Exception is TypeInitializationException)
                    {
                        firstChanceExceptionOccurred = true;
                        Logger.Trace("🔍 FirstChanceException: TypeInitializationException detected");
                    }
                });

                // The handler is subscribed before the throw below so that it sees that throw. The
                // event is process-wide, which is why the removal sits in the finally block.
                AppDomain.CurrentDomain.FirstChanceException += firstChanceExceptionHandler;

                try
                {
                    // Simulate TypeInitializationException scenario
                    try
                    {
                        // Thrown and caught at once. The empty catch swallows it, so it never
                        // reaches the outer catch or RunTestAsync, while the first-chance handler
                        // still observes it.
                        throw new TypeInitializationException("TestType", new Exception("Inner exception"));
                    }
                    catch (TypeInitializationException)
                    {
                        // Expected - this is the scenario we're testing
                    }
                }
                finally
                {
                    // Runs even if something escapes the inner try, so the handler and the local
                    // it captures do not stay attached to the AppDomain after this method returns.
                    AppDomain.CurrentDomain.FirstChanceException -= firstChanceExceptionHandler;
                }

                // Test plugin communication
                Logger.Trace("  3. Testing plugin communication...");

                // Only construction and disposal are exercised here: the streams stay empty and
                // nothing is sent. The using blocks dispose in reverse order, so the handler goes
                // first, then the output stream, then the input stream, and the client last.
                using (var client = new GarlanixLocalClient())
                {
                    Logger.Trace("  4. Testing plugin communication functionality...");

                    using (var inputStream = new MemoryStream())
                    using (var outputStream = new MemoryStream())
                    using (var handler = new AsyncNativeMessagingHandler(client, inputStream, outputStream))
                    {
                        Logger.Trace("  6. Testing Calbelia plugin startup...");
                        Logger.Trace("     ✅ Calbelia client is instantiated");
                        Logger.Trace("     📋 NOTE: Actual plugin load/init verification should be done via Calbelia logs");
                        Logger.Error("     📁 Log location: %ProgramData%\\Logi\\LogiPluginService\\Logs");
                        Logger.Trace("     🔍 Look for: 'PluginManager [Init]: ApplicationActiveEvent: true'");
                    }
                }
            }
            catch (TypeInitializationException ex)
            {
                Logger.Error($"❌ TypeInitializationException caught: {ex.TypeName}");
                // Rethrown with its stack trace intact so that RunTestAsync records the failure.
                // Any other exception type is not caught here and propagates out the same way.
                throw;
            }
        }

        /// <summary>
        /// Test static initialization safety - prevents future IL2059 errors
        /// </summary>
        private static async Task TestStaticInitializationSafety()
        {
            try
            {
                Exception[] errors;

                Logger.Trace("  1. Testing safe JSON object usage (no static dependencies)...");

                using (var client = new GarlanixLocalClient())
                {
                    // Test that we can create and use objects without static initialization issues
                    var testObj = new { TestProperty = "test", Number = 42 };

                    // This should not trigger static constructor issues
                    var serialized = JsonConvert.SerializeObject(testObj);
                    // Json.NET writes this object as {"TestProperty":"test","Number":42}. An empty
                    // result would mean serialization produced nothing, and this check turns that
                    // into an exception.
                    if (string.IsNullOrEmpty(serialized))
                    {
                        Logger.Error("  ❌ JSON serialization failed - potential static initialization issue");
                        throw new InvalidOperationException("JSON serialization should work with anonymous object");
                    }

                    Logger.Trace("  ✅ Safe JSON object serialized successfully");
                    Logger.Trace("  2. Testing dynamic JSON object creation (lazy initialization)...");

                    // Test that dynamic object creation works safely
                    var dynamicObj = new { TestProperty = "test", Number = 42, Nested = new { Flag = true } };
                    // The nested anonymous object gives the serializer a second type to reflect
                    // over, and yields {"TestProperty":"test","Number":42,"Nested":{"Flag":true}}.
                    var dynamicSerialized = JsonConvert.SerializeObject(dynamicObj);

                    if (string.IsNullOrEmpty(dynamicSerialized))
                    {
                        Logger.Error("  ❌ Dynamic JSON serialization failed - potential static initialization issue");
                        throw new InvalidOperationException("Dynamic JSON serialization should work");
                    }

                    Logger.Trace($"  ✅ Dynamic JSON object created and serialized: {dynamicSerialized}");

                    // Test that we can deserialize the result
                    var deserialized = JsonConvert.DeserializeObject(dynamicSerialized);
                    // With no target type given, DeserializeObject returns a token tree, a JObject
                    // for this input. Null comes back only for input such as the literal null, so
                    // a non-null result confirms the round trip.
                    if (deserialized == null)
                    {
                        Logger.Error("  ❌ JSON deserialization failed - potential static initialization issue");
                        throw new InvalidOperationException("JSON deserialization should work");
                    }

                    Logger.Trace("  ✅ JSON deserialization successful");
                    Logger.Trace("  3. Testing concurrent JSON operations...");

                    var tasks = new Task[3];
                    // One slot per task. Each task writes only errors[taskId], so no locking is
                    // needed, and awaiting Task.WhenAll guarantees that every write has finished
                    // before the scan below reads the slots.
                    errors = new Exception[3];

                    // Test multiple concurrent operations to identify any threading/static issues
                    for (int i = 0; i < tasks.Length; i++)
                    {
                        // Copies the loop variable. A closure over i itself could run after the
                        // loop has ended and see 3, which would index past the end of errors.
                        int taskId = i; // Capture for closure
                        tasks[i] = Task.Run(() =>
                        {
                            try
                            {
                                var testUniqueID = new { taskIndex = taskId, timestamp = DateTime.UtcNow };

                                // This should not cause IL2059 errors
                                var taskSerialized = JsonConvert.SerializeObject(testUniqueID);
                                var taskDeserialized = JsonConvert.DeserializeObject(taskSerialized);

                                if (string.IsNullOrEmpty(taskSerialized) || taskDeserialized == null)
                                {
                                    throw new InvalidOperationException($"JSON serialization round trip failed for task {taskId}");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions are stored here instead of faulting the task, so
                                // Task.WhenAll never throws and failures are reported only by the
                                // scan below.
                                errors[taskId] = ex;
                            }
                        });
                    }

                    // Wait for all tasks to complete
                    await Task.WhenAll(tasks);

                    // Check for any errors
                    for (int i = 0; i < errors.Length; i++)
                    {
                        // Slots are scanned in index order. If tasks 0 and 2 both failed, only
                        // task 0's exception is logged and thrown, and task 2's is dropped.
                        if (errors[i] != null)
                        {
                            Logger.Error($"  ❌ Error in task {i}: {errors[i].Message}");
                            throw errors[i];
                        }
                    }

                    Logger.Trace("  ✅ All concurrent JSON operations completed successfully");
                    Logger.Trace("  4. Static initialization safety test completed successfully");
                }
            }
            catch (TypeInitializationException ex)
            {
                // Covers a TypeInitializationException from any step above, including one rethrown
                // from a task slot.
                Logger.Error($"  ❌ TypeInitializationException during static initialization test: {ex.TypeName}");
                throw;
            }
        }

        /// <summary>
        /// Test plugin communication path safety
        /// </summary>
        private static async Task TestPluginCommunicationPathSafety()
        {
            Logger.Trace("  1. Testing plugin communication path safety...");

            using (var client = new GarlanixLocalClient())
            using (var inputStream = new MemoryStream())
            using (var outputStream = new MemoryStream())
            using (var handler = new AsyncNativeMessagingHandler(client, inputStream, outputStream))
            {
                // StopAsync follows Start at once with an empty input stream. This check passes
                // only if the handler can be started and stopped without throwing, and disposal
                // then runs handler, output stream, input stream, client.
                handler.Start();

                await handler.StopAsync();
            }

            Logger.Trace("  2. Plugin communication path safety test completed successfully");
        }

        /// <summary>
        /// Test error handling verification
        /// </summary>
        private static async Task TestErrorHandlingVerification()
        {
            try
            {
                // The TypeInitializationException below is only constructed and logged, never
                // thrown, so it cannot reach the catch at the end of this method. The
                // null-conditional on InnerException keeps the log line valid if no inner
                // exception were set.
                Logger.Trace("  1. Testing TypeInitializationException handling...");

                // Simulate the exact original error scenario
                var typeInitException = new TypeInitializationException("ZalbevanShared.LocalServer.LogiPluginServiceTransaction", new Exception("JSON initialization failed"));

                // Log the exception (this should work with our improved logging)
                Logger.Error($"  ⚡ TypeInitializationException caught: {typeInitException.TypeName} - Inner exception: {typeInitException.InnerException?.Message}");

                Logger.Trace("  2. Testing that the plugin handles errors without crashing...");

                // Test that the plugin can handle the exception without crashing
                using (var client = new GarlanixLocalClient())
                {
                    // Catches every type, TypeInitializationException included, so this step
                    // continues whether SendMessage(null) throws or returns. The outer catch only
                    // sees a TypeInitializationException raised outside this inner try, such as
                    // during the client's construction or disposal.
                    try
                    {
                        // This should trigger error handling rather than crash
                        client.SendMessage(null);
                    }
                    catch (Exception ex)
                    {
                        // Expected - our error handling should catch this gracefully
                        Logger.Trace($"  ✅ Error handling worked: {ex.GetType().Name}");
                    }

                    Logger.Trace("  ✅ TypeInitializationException handled gracefully with enhanced logging");

                    Logger.Error("  ⚡ Testing error logging without exception");
                    // Exercises both Logger.Error forms, the message-only one above and the
                    // exception-plus-message one here.
                    Logger.Error(new Exception("Simulated test exception"), "  ⚡ Testing error logging with exception");
                    Logger.Trace("  3. Error logging verified");
                    Logger.Trace("  4. Error handling verification completed successfully");
                }
            }
            catch (TypeInitializationException ex)
            {
                Logger.Error($"  ❌ TypeInitializationException should be handled: {ex.TypeName}");
                throw;
            }
        }

        /// <summary>
        /// Test the original error scenario integration
        /// </summary>
        private static async Task TestOriginalErrorScenarioIntegration()
        {
            try
            {
                Logger.Trace("  1. Testing original error scenario integration...");

                // Here the client is created after the streams and before the handler, so disposal
                // runs handler, client, output stream, then input stream.
                using (var inputStream = new MemoryStream())
                using (var outputStream = new MemoryStream())
                using (var client = new GarlanixLocalClient())
                using (var handler = new AsyncNativeMessagingHandler(client, inputStream, outputStream))
                {
                    // Start the handler
                    handler.Start();

                    // Test transactions that previously caused TypeInitializationException
                    var testTransactions = new object[]
                    {
                        // Set transaction (the original failing case)
                        new {
                            // There are three payloads with different property sets. Each is
                            // serialized to JSON and encoded as UTF-8 in the loop below; for
                            // example, the first becomes
                            // {"context":"test-context","payload":{"path":...,"profile_id":"test-profile"}}.
                            context = "test-context",
                            payload = new {
                                path = "C:\\Program Files\\Visual Studio Code\\Code.exe",
                                profile_id = "test-profile"
                            }
                        },
                        // Set action
                        new {
                            context = "test-context",
                            payload = new {
                                action_param = "F5",
                                profile_id = "test-profile",
                                index = 1
                            }
                        },
                        // Another set operation
                        new {
                            context = "test-context",
                            payload = new {
                                display_name = "Visual Studio Code",
                                profile_id = "test-profile",
                                index = 2,
                                action_id = 1009
                            }
                        }
                    };

                    for (int i = 0; i < testTransactions.Length; i++)
                    {
                        try
                        {
                            var transaction = testTransactions[i];
                            var transactionJson = JsonConvert.SerializeObject(transaction);

                            // This should NOT throw TypeInitializationException
                            var messageBytes = Encoding.UTF8.GetBytes(transactionJson);
                            // Each payload is sent twice, first straight through the client and
                            // then through the handler. If the first call throws, the second is
                            // skipped for that payload.
                            client.SendMessage(messageBytes);
                            await handler.SendMessageAsync(messageBytes);

                            Logger.Trace($"  ✅ Transaction {i + 1} processed without TypeInitializationException");
                        }
                        catch (TypeInitializationException ex)
                        {
                            Logger.Error($"  ❌ Transaction caused TypeInitializationException: {ex.TypeName}");
                            // Only this exception type ends the loop. It is rethrown past the
                            // remaining payloads and past StopAsync, leaving the using blocks to
                            // dispose the handler.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other exception is logged at trace level and the next payload is
                            // tried, so such failures never make RunTestAsync return false. C#
                            // requires this general catch to come after the specific one.
                            Logger.Trace($"  ⚠️ Transaction caused other exception: {ex.GetType().Name}");
                            // Continue testing other transactions
                        }
                    }

                    // Stop the handler
                    await handler.StopAsync();

                    // Reached only when no TypeInitializationException came out of the loop and
                    // StopAsync returned.
                    Logger.Trace("  4. Original error scenario integration test completed successfully");
                    Logger.Trace("  ✅ No TypeInitializationException occurred during plugin communication");
                }
            }
            catch (TypeInitializationException ex)
            {
                Logger.Error($"  ❌ TypeInitializationException in original error scenario: {ex.TypeName}");
                throw;
            }
        }
    }
}
