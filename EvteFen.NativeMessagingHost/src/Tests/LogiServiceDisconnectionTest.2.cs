/*
 * Drives a LogiLocalClient through connect, send and dispose while listening for its
 * LogiServiceDisconnected event. A handler is attached before connecting. When Connect succeeds,
 * the code waits a configured delay and sends a UTF-8 message. It then sends a second message
 * whether or not the connection was made. Send errors are caught and traced so they do not end the
 * run, and the result is false only when an exception reaches the outer catch.
 */
using System;
using System.IO.Pipes;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace EvteFen.Tests
{
    public static class LogiServiceDisconnectionTest
    {
        public static async Task<Boolean> RunTestAsync()
        {
            LogiLocalClient _client = null;
            var disconnectDetected = false;
            
            // The lambda captures the local flag, and each time the client raises
            // LogiServiceDisconnected it writes a trace and sets that flag.
            EventHandler onDisconnect = (sender, e) =>
            {
                Log.Trace(StringLookup.Lookup(14402));
                disconnectDetected = true;
            };

            Log.Trace(StringLookup.Lookup(15636));

            try
            {
                _client = new LogiLocalClient();
                // Subscribing before Connect means a disconnection raised during or right after
                // connecting can reach the handler.
                _client.LogiServiceDisconnected += onDisconnect;
                Log.Trace(StringLookup.Lookup(8691));

                // On false the code only writes traces and carries on to the second send below, so
                // a failed connection alone does not stop the run.
                if (_client.Connect(StringLookup.Lookup(8692)))
                {
                    Log.Trace(StringLookup.Lookup(8818));
                    Log.Trace(StringLookup.Lookup(8746));
                    Log.Trace(StringLookup.Lookup(8950));
                    // The pause length comes from ConstantLookup entry 98, read as milliseconds by
                    // Task.Delay, and it runs before the first send.
                    await Task.Delay(ConstantLookup.GetInt(98));

                    try
                    {
                        var testMessage = Encoding.UTF8.GetBytes(StringLookup.Lookup(8895));
                        _client.SendMessage(testMessage);
                    }
                    catch (Exception ex)
                    {
                        Log.Trace(StringLookup.Lookup(8874) + ex.Message);
                    }
                }
                else
                {
                    Log.Trace(StringLookup.Lookup(9092));
                    Log.Trace(StringLookup.Lookup(15838));
                }
                
                Log.Trace(StringLookup.Lookup(9453));
                
                // This second send runs whether or not Connect succeeded; its failure is likewise
                // only traced.
                try
                {
                    var testMessage = Encoding.UTF8.GetBytes(StringLookup.Lookup(10072));
                    _client.SendMessage(testMessage);
                }
                catch (Exception ex)
                {
                    Log.Trace(StringLookup.Lookup(10053) + ex.Message);
                }
                
                Log.Trace(StringLookup.Lookup(10640));
                Log.Trace(StringLookup.Lookup(10379));
                Log.Trace(StringLookup.Lookup(10306));
                Log.Trace(StringLookup.Lookup(11201));
                Log.Trace(StringLookup.Lookup(20987));
                Log.Trace(StringLookup.Lookup(11908));
                Log.Trace(StringLookup.Lookup(20591));
                Log.Trace(StringLookup.Lookup(10813));
                Log.Trace(StringLookup.Lookup(20903));
                // The client is disposed after the second send, and the traces that follow are
                // written after disposal.
                _client.Dispose();
                Log.Trace(StringLookup.Lookup(10451));
                Log.Trace(StringLookup.Lookup(11021));
                Log.Trace(StringLookup.Lookup(10824));
                Log.Trace(StringLookup.Lookup(11779));
                Log.Trace(StringLookup.Lookup(11974));
                Log.Trace(StringLookup.Lookup(20742));
                Log.Trace(StringLookup.Lookup(11551));
                Log.Trace(StringLookup.Lookup(10940));

                // True does not depend on Connect's result; it means no exception escaped the
                // inner catches.
                return true;
            }
            catch (Exception ex)
            {
                // Reached when construction, subscription, Connect, the delay, Dispose or a trace
                // call throws, and the run reports false.
                Log.Error(ex, StringLookup.Lookup(20528));
                return false;
            }
        }
    }
}
