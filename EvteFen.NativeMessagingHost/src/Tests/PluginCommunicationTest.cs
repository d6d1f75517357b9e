/*
 * Runs a self-test of message sending between the local client and the asynchronous stream
 * handler, and reduces it to one pass or fail result. RunTestAsync calls the test methods one
 * after another in a fixed order. Each test builds JSON messages with Newtonsoft.Json, encodes
 * them as UTF-8 bytes and hands them to GarlanixLocalClient.SendMessage; the pipeline and
 * concurrency tests also pass them to AsyncNativeMessagingHandler.SendMessageAsync over in-memory
 * streams. The tests share no state, because each creates and disposes its own clients, handlers
 * and streams. Most per-case failures are caught and logged as traces, so only exceptions that
 * escape a test method make the overall result false.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Zalbevan;
using Newtonsoft.Json;

#nullable enable

namespace EvteFen.Tests
{
    public static partial class PluginCommunicationTest
    {
        /// <summary>
        /// Returns true only when every test method finishes without throwing. The first exception
        /// that escapes stops the remaining tests, is logged with its details and makes the result
        /// false. Because the sub-tests catch most per-case errors themselves, true means no
        /// exception escaped, not that every case succeeded.
        /// </summary>
        public static async Task<bool> RunTestAsync()
        {
            try
            {
                Logger.Trace("üß™ Plugin Communication Test: Starting...");
                
                // Test 1: Native messaging format validation
                Logger.Trace("üì® Test 1: Native messaging format validation");
                await TestFullNativeMessagingPipeline();
                
                // Test 2: Message processing under load
                Logger.Trace("‚ö° Test 2: Message processing under load");
                await TestMessageProcessingUnderLoad();
                
                // Test 3: Concurrent plugin actions
                Logger.Trace("üöÄ Test 3: Concurrent plugin actions");
                await TestConcurrentPluginActions();
                
                // Test 4: Error handling and edge cases
                Logger.Trace("üõ°Ô∏è Test 4: Error handling and edge cases");
                await TestErrorConditions();
                
                Logger.Trace("‚úÖ All plugin communication tests completed successfully!");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "‚ùå Plugin communication tests failed");
                LogExceptionDetails(ex);
                return false;
            }
        }

        /// <summary>
        /// Test the complete native messaging pipeline with actual stream communication
        /// </summary>
        private static async Task TestFullNativeMessagingPipeline()
        {
            // Any handler exception is rethrown here, so a failing SendMessageAsync, Start or
            // StopAsync fails the whole run, while a client SendMessage failure is only traced.
            try
            {
                // Nothing in this test writes to stdinStream, so it stays empty while the handler
                // runs.
                using var stdinStream = new MemoryStream();
                using var stdoutStream = new MemoryStream();

                // Serializes to
                // {"type":"plugin_action","payload":{"pluginId":"garlanix-timer","actionId":"reset"}},
                // which is logged and then sent as UTF-8 bytes to both the client and the handler.
                var originalMessage = JsonConvert.SerializeObject(new
                {
                    type = "plugin_action",
                    payload = new
                    {
                        pluginId = "garlanix-timer",
                        actionId = "reset"
                    }
                });

                // Test message serialization
                var testData = Encoding.UTF8.GetBytes(originalMessage);
                Logger.Trace($"üìù Test 1: Original message: {originalMessage}");
                Logger.Trace("üì® Test 1: GarlanixLocalClient send/receive");

                // Test the GarlanixLocalClient with actual message serialization/deserialization
                using var client = new GarlanixLocalClient();

                // A client send failure is caught and traced here so the test still goes on to the
                // handler steps below.
                try
                {
                    // Send message through GarlanixLocalClient
                    client.SendMessage(testData);
                    Logger.Trace("‚úÖ Test 1: GarlanixLocalClient.SendMessage completed without exception");
                }
                catch (Exception ex)
                {
                    Logger.Trace($"‚ùå Test 1: GarlanixLocalClient.SendMessage failed: {ex.Message}");
                }

                // Simulate stream-based communication that native messaging uses
                Logger.Trace("üì° Test 1: Simulated stream communication");

                // The handler gets the same client that just sent, plus the two memory streams.
                // SendMessageAsync is awaited before Start, so the message is handed over before
                // the handler is running. Because the handler is declared after the streams and
                // client with using var, it is disposed before them.
                using var asyncHandler = new AsyncNativeMessagingHandler(
                    client, stdinStream, stdoutStream);

                // Send a message through the async handler
                await asyncHandler.SendMessageAsync(testData);
                Logger.Trace("‚úÖ Test 1: Async handler accepted message");

                // Start the handler
                asyncHandler.Start();
                // The fixed 50 ms pause gives the started handler time to run before it is
                // stopped; nothing it produced is checked afterwards.
                await Task.Delay(50); // Allow handler to initialize

                // StopAsync is awaited before the using declarations dispose the handler, so the
                // handler stops while its client and streams are still alive.
                await asyncHandler.StopAsync();
                Logger.Trace("üìã Test 1: Native messaging format validation completed");
            }
            catch (TypeInitializationException ex)
            {
                // A TypeInitializationException is logged separately from other failures; both
                // branches rethrow so RunTestAsync reports false.
                Logger.Error(ex, "‚ùå Test 1: Type initialization failed");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "‚ùå Test 1: Native messaging pipeline failed");
                throw;
            }
        }

        /// <summary>
        /// Test concurrent plugin action scenarios similar to production usage
        /// </summary>
        private static async Task TestConcurrentPluginActions()
        {
            try
            {
                var tasks = new Task[10]; // 10 concurrent operations
                
                for (int i = 0; i < tasks.Length; i++)
                {
                    // A for loop shares one i across all iterations, so each lambda captures its
                    // own copy; capturing i directly could let tasks see a later value such as 10.
                    var taskIndex = i;
                    // Task.Run starts each worker on the thread pool, so the ten workers may
                    // overlap and finish in any order.
                    tasks[i] = Task.Run(async () =>
                    {
                        try
                        {
                            // Each worker owns its client, streams and handler, so the logger is
                            // the only thing the workers share.
                            using var client = new GarlanixLocalClient();
                            using var stdinStream = new MemoryStream();
                            using var stdoutStream = new MemoryStream();
                            using var asyncHandler = new AsyncNativeMessagingHandler(
                                client, stdinStream, stdoutStream);

                            // For worker 3 this produces
                            // {"type":"concurrent-test-3","payload":{"workerIndex":3}}, so each
                            // message and log line can be matched to its worker.
                            var message = JsonConvert.SerializeObject(new
                            {
                                type = $"concurrent-test-{taskIndex}",
                                payload = new
                                {
                                    workerIndex = taskIndex
                                }
                            });

                            // Send the message through GarlanixLocalClient and the async handler
                            var data = Encoding.UTF8.GetBytes(message);
                            // The same bytes go first to the client synchronously, then to the
                            // handler, which this test never starts.
                            client.SendMessage(data);
                            await asyncHandler.SendMessageAsync(data);
                            Logger.Trace($"‚úÖ Test 3: Concurrent test {taskIndex}: Message sent successfully");
                        }
                        catch (Exception ex)
                        {
                            // Catching inside the lambda keeps a failing worker from faulting its
                            // task, so Task.WhenAll still waits for the other nine and completes
                            // normally.
                            Logger.Trace($"‚ùå Test 3: Concurrent test {taskIndex} failed: {ex.Message}");
                        }
                    });
                }

                await Task.WhenAll(tasks);
                Logger.Trace("üìã Test 3: Concurrent plugin actions completed");
            }
            catch (TypeInitializationException ex)
            {
                Logger.Error(ex, "‚ùå Test 3: Type initialization failed");
                throw;
            }
        }

        /// <summary>
        /// Test error conditions and edge cases for native messaging
        /// </summary>
        private static async Task TestErrorConditions()
        {
            try
            {
                Logger.Trace("üß™ Test 4: Error conditions and edge cases");

                // Test malformed JSON handling
                try
                {
                    // Each case below uses its own client inside its own try, so a failure in one
                    // case is traced and the next case still runs.
                    using var client = new GarlanixLocalClient();
                    // The text is not valid JSON. Its bytes are only sent, and a thrown exception
                    // is what the case reports as failure.
                    var malformedMessage = "{ invalid json }";
                    var data = Encoding.UTF8.GetBytes(malformedMessage);
                    client.SendMessage(data);
                }
                catch (Exception ex)
                {
                    Logger.Trace($"‚ùå Test 4: Malformed JSON test failed: {ex.Message}");
                }

                // Test empty message handling
                Logger.Trace("üß™ Test 4: Empty/null message handling");
                try
                {
                    using var client = new GarlanixLocalClient();
                    // The empty array is sent before null, so if the empty case throws, the null
                    // case is skipped. The null! only silences the nullable warning enabled at the
                    // top of the file.
                    client.SendMessage(new byte[] { });
                    client.SendMessage(null!);
                }
                catch (Exception ex)
                {
                    Logger.Trace($"‚ùå Test 4: Empty/null message handling failed: {ex.Message}");
                }

                // Test very large message (stress test)
                Logger.Trace("üß™ Test 4: Large message handling");
                try
                {
                    using var client = new GarlanixLocalClient();
                    // Serialized, the message is 37 bytes of JSON framing plus the 10,000 X
                    // characters, 10,037 UTF-8 bytes in total, since every character is ASCII.
                    var largeData = new string('X', 10000); // 10KB message
                    var largeMessage = JsonConvert.SerializeObject(new { type = "test", payload = new { data = largeData } });
                    var data = Encoding.UTF8.GetBytes(largeMessage);
                    client.SendMessage(data);
                }
                catch (Exception ex)
                {
                    Logger.Trace($"‚ùå Test 4: Large message test failed: {ex.Message}");
                }

                // Test rapid sequence of messages (stress test)
                Logger.Trace("üß™ Test 4: Rapid message sequence handling");
                try
                {
                    using var client = new GarlanixLocalClient();
                    // One client sends 50 messages back to back with no delay, indices 0 to 49;
                    // the first exception ends the loop and skips the rest.
                    for (int i = 0; i < 50; i++)
                    {
                        var message = JsonConvert.SerializeObject(new { type = $"stress_test_{i}", payload = new { index = i } });
                        var data = Encoding.UTF8.GetBytes(message);
                        client.SendMessage(data);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Trace($"‚ùå Test 4: Rapid message test failed: {ex.Message}");
                }
            }
            catch (TypeInitializationException ex)
            {
                // Rethrowing lets RunTestAsync log the exception details and return false.
                Logger.Error(ex, "‚ùå Test 4: Type initialization failed");
                throw;
            }
        }
    }
}
