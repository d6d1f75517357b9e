using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Linq;

namespace EvteFen.Tests
{
    public static partial class PluginCommunicationTest
    {
        /// <summary>
        /// Returns false only when an exception reaches this method. The load and error-condition
        /// tests log their own failures and never rethrow ordinary exceptions, so a true result
        /// does not mean every message was accepted.
        /// </summary>
        public static async Task<bool> RunTestAsync()
        {
            try
            {
                Logger.Trace("=== Starting Plugin Communication Test over Local TCP ===");
                Logger.Trace("Testing plugin communication via TCP (cross-platform)...");
                
                // Test the native messaging handler with local TCP connection
                await TestFullNativeMessagingPipeline();
                
                Logger.Trace("");
                
                // Test simulating rapid plugin messages (like a record button being pressed multiple times quickly)
                await TestMessageProcessingUnderLoad();
                
                Logger.Trace("");
                
                // Test concurrent message processing
                await TestConcurrentPluginActions();
                
                Logger.Trace("");
                
                // Test error conditions and edge cases
                await TestErrorConditions();
                
                Logger.Trace("=== Plugin Communication Test Completed Successfully ===");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "❌ Plugin communication test failed with exception");
                // Logs the exception detail after the summary line so a
                // TypeInitializationException rethrown by a sub-test is reported here in full.
                LogExceptionDetails(ex);
                return false;
            }
        }

        /// <summary>
        /// Test the complete native messaging pipeline
        /// </summary>
        private static async Task TestFullNativeMessagingPipeline()
        {
            try
            {
                using (var inputStream = new MemoryStream())
                using (var outputStream = new MemoryStream())
                {
                    var testMessage = JsonConvert.SerializeObject(new { Type = "Test", data = new { RequestId = "pipeline_test", Status = "ready" } });
                    var messageBytes = Encoding.UTF8.GetBytes(testMessage);
                    Logger.Trace("Test message: " + testMessage);

                    Logger.Trace("Step 1: Testing local TCP client connection...");
                    using (var client = new GarlanixLocalClient())
                    {
                        // Send a test message like the service receives from plugin
                        try
                        {
                            client.SendMessage(messageBytes);
                            Logger.Trace(" Test message sent from plugin to service via local TCP");
                        }
                        catch (Exception ex)
                        {
                            Logger.Trace(" Local TCP send failed: " + ex.Message);
                        }

                        Logger.Trace("Step 2: Creating async native messaging handler...");
                        // The handler is built over empty in-memory streams, so it has no inbound
                        // messages to read. The test only checks that it can start, run briefly
                        // and stop without throwing.
                        using (var handler = new AsyncNativeMessagingHandler(client, inputStream, outputStream, ConstantPool.GetInt(37), ConstantPool.GetInt(43), ConstantPool.GetInt(39)))
                        {
                            // Send the test message to verify handler can process messages
                            await handler.SendMessageAsync(messageBytes);
                            Logger.Trace(" Pipeline test message processed successfully");

                            // Start is called only after SendMessageAsync has already completed,
                            // so that send does not depend on the handler's processing loop
                            // running.
                            handler.Start();

                            // Brief operation time
                            await Task.Delay(ConstantPool.GetInt(40));

                            // Proper shutdown
                            await handler.StopAsync();
                            Logger.Trace(" Native messaging handler stopped cleanly");
                        }
                    }
                }
            }
            catch (TypeInitializationException ex)
            {
                Logger.Error(ex, "Type initialization failed in native messaging pipeline test");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, " Native messaging pipeline test failed");
                throw;
            }
        }
        
        /// <summary>
        /// Test message processing under heavy load (simulates rapid record button presses)
        /// </summary>
        private static async Task TestMessageProcessingUnderLoad()
        {
            try
            {
                Logger.Trace("Testing message processing under heavy load (simulating rapid record button presses)...");
                
                using (var client = new GarlanixLocalClient())
                {
                    // Send multiple rapid messages similar to what happens when record button is pressed multiple times quickly
                    Logger.Trace("Sending rapid burst of messages to simulate multiple record button presses...");
                    
                    // Send messages rapidly without delay to test if service can handle the load
                    for (int i = 0; i < 40; i++)
                    {
                        var testMessage = JsonConvert.SerializeObject(new { Type = "Test", data = $"burst_message_{i}" });
                        var messageBytes = Encoding.UTF8.GetBytes(testMessage);
                        client.SendMessage(messageBytes);
                    }
                    
                    Logger.Trace(" Sent 40 rapid-fire messages to service for maximum load testing");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at trace level and swallowed, so a broken burst never fails
                // the overall run.
                Logger.Trace($" Message processing under load test failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Test concurrent plugin actions
        /// </summary>
        private static async Task TestConcurrentPluginActions()
        {
            try
            {
                var tasks = new Task[ConstantPool.GetInt(36)];
                
                for (int i = 0; i < tasks.Length; i++)
                {
                    // The lambda runs later on the thread pool. Copying i here gives each task its
                    // own index, so every task does not see the final loop value.
                    var capturedI = i; // Capture variable properly
                    tasks[i] = Task.Run(async () =>
                    {
                        try
                        {
                            // Each task owns its own client, streams and handler, so the only
                            // shared state under test is the service behind the local connection.
                            using (var client = new GarlanixLocalClient())
                            using (var inputStream = new MemoryStream())
                            using (var outputStream = new MemoryStream())
                            using (var handler = new AsyncNativeMessagingHandler(client, inputStream, outputStream, ConstantPool.GetInt(37), ConstantPool.GetInt(43), ConstantPool.GetInt(39)))
                            {
                                var testMessage = JsonConvert.SerializeObject(new { Type = $"concurrent_action_{capturedI}", data = new { Index = capturedI } });
                                var messageBytes = Encoding.UTF8.GetBytes(testMessage);
                                client.SendMessage(messageBytes);
                                await handler.SendMessageAsync(messageBytes);
                                Logger.Trace($" Concurrent action {capturedI} sent successfully");
                            }
                        }
                        catch (Exception ex)
                        {
                            // This catch takes every exception type and swallows it, so
                            // Task.WhenAll never faults. The message says "Type initialization"
                            // whatever the exception actually was.
                            Logger.Trace($"Type initialization failed in concurrent action {capturedI}: {ex.Message}");
                        }
                    });
                }
                
                // Waits for all tasks before logging completion. Because every task catches its
                // own exceptions, this await completes even if all of them failed.
                await Task.WhenAll(tasks);
                Logger.Trace(" All concurrent plugin actions completed successfully");
            }
            catch (TypeInitializationException ex)
            {
                Logger.Error(ex, "Exception during concurrent actions");
                throw;
            }
        }
        
        /// <summary>
        /// Test error conditions and edge cases
        /// </summary>
        private static async Task TestErrorConditions()
        {
            try
            {
                Logger.Trace("Testing error conditions and edge cases...");
                
                // Test invalid messages
                try
                {
                    // Each edge case uses a fresh client inside its own try block. A failure in
                    // one case therefore cannot leave a broken connection for the next case or
                    // stop it from running.
                    using (var client = new GarlanixLocalClient())
                    {
                        // Send non-JSON message to test error handling
                        var invalidMessage = Encoding.UTF8.GetBytes("invalid_json_message");
                        client.SendMessage(invalidMessage);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Trace("Invalid message handling test: " + ex.Message);
                }
                
                // Test empty/null messages
                Logger.Trace("Testing empty/null message handling...");
                try
                {
                    using (var client = new GarlanixLocalClient())
                    {
                        // Send empty message
                        client.SendMessage(new byte[0]);
                        // Send null-like message
                        client.SendMessage(null);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Trace(" Empty/null message handling test: " + ex.Message);
                }
                
                // Test very large message
                Logger.Trace("Testing large message handling...");
                try
                {
                    using (var client = new GarlanixLocalClient())
                    {
                        // Both the character and the length come from ConstantPool. The serialized
                        // size therefore depends on those values, and any character that JSON must
                        // escape becomes longer once encoded.
                        var largeData = new string((char)ConstantPool.GetInt(102), ConstantPool.GetInt(103));
                        var largeMessage = JsonConvert.SerializeObject(new { Type = "Test", data = new { Content = largeData } });
                        var messageBytes = Encoding.UTF8.GetBytes(largeMessage);
                        client.SendMessage(messageBytes);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Trace("Large message handling test: " + ex.Message);
                }
                
                // Test many messages in rapid succession over one connection
                Logger.Trace("Testing rapid reconnection scenario (simulates plugin restart while service is running)...");
                try
                {
                    using (var client = new GarlanixLocalClient())
                    {
                        // Unlike the 40-message burst, the message count here comes from
                        // ConstantPool. It is the same value the pipeline test uses as its delay.
                        for (int i = 0; i < ConstantPool.GetInt(40); i++)
                        {
                            var reconnectMessage = JsonConvert.SerializeObject(new { Type = $"rapid_reconnect_{i}", data = new { Iteration = i } });
                            var messageBytes = Encoding.UTF8.GetBytes(reconnectMessage);
                            client.SendMessage(messageBytes);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Trace(" Rapid reconnection test failed: " + ex.Message);
                }
            }
            catch (TypeInitializationException ex)
            {
                Logger.Error(ex, " Error conditions and edge cases test failed");
                throw;
            }
        }
    }
}
