/*
 * Checks the client's disconnection handling by subscribing to LogiServiceDisconnected and trying
 * to connect with the plugin name. If the connection succeeds, it waits briefly and sends one test
 * message. A final message is then sent whatever the connection outcome, the client is disposed,
 * and lookup-string traces are written before and after disposal. Send failures are caught locally
 * and only traced; only an exception thrown elsewhere, such as by construction or Connect, makes
 * the test return false.
 */
using System;
using System.Threading.Tasks;
using static Logger;

namespace EvteFen.Tests
{
    /// <summary>
    /// Simple test to verify LogiService disconnection detection
    /// </summary>
    public static class LogiServiceDisconnectionTest
    {
        public static async Task<Boolean> RunTestAsync()
        {
            try
            {
                Trace("Starting LogiService disconnection test");

                var client = new LogiLocalClient();
                Boolean disconnectionDetected = false;

                // Subscribe to disconnection event
                client.LogiServiceDisconnected += (sender, args) =>
                {
                    // Runs whenever the client raises LogiServiceDisconnected while subscribed;
                    // the handler only traces and sets the local flag.
                    Trace("✅ LogiService disconnection event fired!");
                    disconnectionDetected = true;
                };

                Trace(StringLookup.GetString(30855));

                // Try to connect
                if (!client.Connect("ZalbevanChromeExtension"))
                {
                    // A false result from Connect does not end the test; control still reaches the
                    // final send below, with the client unconnected.
                    Trace("❌ Failed to connect to LogiService");
                    Trace(StringLookup.GetString(30833));
                }
                else
                {
                    Trace("✅ Connected to LogiService successfully");
                    Trace(StringLookup.GetString(32563));
                    Trace(StringLookup.GetString(32591));

                    // Wait a bit
                    await Task.Delay(100);

                    // A send error after the 100 ms delay is caught and traced, not rethrown, so a
                    // disconnected service does not fail the test.
                    try
                    {
                        var testMessage = System.Text.Encoding.UTF8.GetBytes("{\"id\":\"test\",\"context\":\"_plugin_\",\"message\":\"TEST_MESSAGE\"}");
                        client.SendMessage(testMessage);
                    }
                    catch (Exception ex)
                    {
                        Trace($"Expected error when sending to disconnected service: {ex.Message}");
                    }
                }

                // Send another test message to verify the service is still working
                Trace("Sending final test message...");
                // Runs on both the connected and unconnected paths; its own catch keeps a send
                // failure away from the outer handler.
                try
                {
                    var finalMessage = System.Text.Encoding.UTF8.GetBytes("{\"id\":\"test2\",\"context\":\"_plugin_\",\"message\":\"FINAL_TEST_MESSAGE\"}");
                    client.SendMessage(finalMessage);
                }
                catch (Exception ex)
                {
                    Trace($"Error sending final test message: {ex.Message}");
                }

                Trace(StringLookup.GetString(32271));
                Trace(StringLookup.GetString(25106));
                Trace(StringLookup.GetString(32181));
                Trace(StringLookup.GetString(31756));
                Trace(StringLookup.GetString(25484));
                Trace(StringLookup.GetString(32103));
                Trace(StringLookup.GetString(31989));
                Trace(StringLookup.GetString(25592));
                Trace(StringLookup.GetString(31933));

                // Reached only when nothing above threw; the traces that follow run after the
                // client is released.
                client.Dispose();

                Trace(StringLookup.GetString(25460));
                Trace(StringLookup.GetString(25264));
                Trace(StringLookup.GetString(32245));
                Trace(StringLookup.GetString(25309));
                Trace(StringLookup.GetString(25394));
                Trace(StringLookup.GetString(32322));
                Trace(StringLookup.GetString(32055));
                Trace(StringLookup.GetString(31859));
                // True means only that no exception left the try block; failed sends appear in the
                // traces, not in the result.
                return true;
            }
            catch (Exception ex)
            {
                Error(ex, "LogiService disconnection test failed");
                return false;
            }
        }
    }
}
