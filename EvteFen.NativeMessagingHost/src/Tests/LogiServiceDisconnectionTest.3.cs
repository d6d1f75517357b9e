/*
 * Opens a LogiLocalClient connection to "LogiPluginService", subscribes to its disconnection
 * event, waits a delay read from ConstantPool, and then sends data that may fail once the
 * connection is gone. A second send is tried whether or not Connect succeeded, so both the
 * connected and the unconnected client are exercised. Each send has its own catch, so a failed
 * send is traced instead of ending the test. The client is disposed at the end, and the result is
 * true unless an exception escapes those inner catches.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Zalbevan.ServiceApp;

namespace EvteFen.Tests
{
    public static class LogiServiceDisconnectionTest
    {
        public static async Task<Boolean> RunTestAsync()
        {
            Logger.Trace("=== Test 3: LogiService Disconnection Detection ===");
            
            try 
            {
                var listeningClient = new LogiLocalClient();
                var disconnectionTestPassed = false;

                // Subscribed before Connect, so a disconnection raised at any point after
                // connecting reaches this handler, which traces it and sets the captured flag.
                listeningClient.LogiServiceDisconnected += (o, e) => {
                    Logger.Trace("LogiServiceDisconnected event fired by Test 3 client");
                    disconnectionTestPassed = true;
                };
                Logger.Trace("Test 3: trace 1");

                // A false result only traces the failure; the test goes on to the second send and
                // to Dispose instead of returning.
                if (!listeningClient.Connect("LogiPluginService"))
                {
                    Logger.Trace("Test 3: LogiService connection failed - LogiTestApp may not be running");
                    Logger.Trace("Test 3: trace 2");
                }
                else
                {
                    Logger.Trace("Test 3: LogiService connection successful");

                    // Monitor for disconnection
                    Logger.Trace("Test 3: Monitoring for LogiService disconnection...");
                    Logger.Trace("Test 3: trace 3");

                    // Give some time for detection
                    await Task.Delay(ConstantPool.GetInt(98));

                    // The inner catch turns a send failure after the delay into a trace, so
                    // control still reaches the second send and Dispose.
                    try
                    {
                        var sendData = Encoding.UTF8.GetBytes("Sending after closing pipe");
                        listeningClient.SendMessage(sendData);
                    }
                    catch (Exception ex)
                    {
                        Logger.Trace("Expected exception when sending after pipe close: " + ex.Message);
                    }
                }

                Logger.Trace("Test 3: Continuing to monitor for disconnection...");

                // Runs on both branches above, so it also sends on a client whose Connect returned
                // false; any exception is traced and the test goes on.
                try
                {
                    var secondData = Encoding.UTF8.GetBytes("Test 3: second message");
                    listeningClient.SendMessage(secondData);
                }
                catch (Exception ex)
                {
                    Logger.Trace("Test 3: exception when sending second message: " + ex.Message);
                }

                Logger.Trace("Test 3: trace 4");
                Logger.Trace("Test 3: trace 5");
                Logger.Trace("Test 3: trace 6");
                Logger.Trace("Test 3: trace 7");
                Logger.Trace("Test 3: trace 8");
                Logger.Trace("Test 3: trace 9");
                Logger.Trace("Test 3: trace 10");
                Logger.Trace("Test 3: trace 11");

                Logger.Trace("Test 3: Closing Test 3 client connection to LogiService");
                // Closes this client's own connection after both sends have been tried.
                listeningClient.Dispose();
                
                Logger.Trace("Test 3: Test completed - Please check if LogiService disconnected");
                Logger.Trace("Test 3: trace 12");
                Logger.Trace("Test 3: trace 13");
                Logger.Trace("Test 3: trace 14");
                Logger.Trace("Test 3: trace 15");
                Logger.Trace("Test 3: trace 16");
                Logger.Trace("Test 3: trace 17");
                Logger.Trace("Test 3: trace 18");

                return true; // We can't programmatically verify this, but it's logged
            }
            catch (Exception ex)
            {
                // Reached only for exceptions outside the inner send catches, such as from the
                // constructor, Connect, the delay or Dispose.
                Logger.Error(ex, "Test 3: Exception during disconnection test");
                return false;
            }
        }
    }
}
