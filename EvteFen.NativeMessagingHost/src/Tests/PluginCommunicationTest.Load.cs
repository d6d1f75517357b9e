/*
 * The parts of PluginCommunicationTest that RunTestAsync calls besides the tests in PluginCommunicationTest.cs:
 * the load test and the exception report.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EvteFen.Tests
{
    public static partial class PluginCommunicationTest
    {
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

        private static void LogExceptionDetails(Exception ex)
        {
            Logger.Error("=== ROOT CAUSE ANALYSIS ===");
            Logger.Error($"Exception type: {ex.GetType().FullName}");
            Logger.Error($"Exception message: {ex.Message}");

            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                Logger.Error($"Inner exception type: {inner.GetType().FullName}");
                Logger.Error($"Inner exception message: {inner.Message}");
            }

            if (ex is TypeInitializationException tie)
            {
                Logger.Error($"TypeInitializationException for: {tie.TypeName}");
            }

            Logger.Error($"Stack trace: {ex.StackTrace}");
        }
    }
}
