namespace EvteFen.Tests
{
    using System;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Manual check of the service's loss, for the Garlanix client: connects, waits one disconnection monitor
    /// cycle, sends after that, and disposes the client. The result shows only that no exception escaped;
    /// whether a loss was noticed is in the log. Without a service, Connect ends the host (exit code 0).
    /// </summary>
    public static class GarlanixServiceDisconnectionTest
    {
        public static async Task<Boolean> RunTestAsync()
        {
            Logger.Trace("=== GarlanixService Disconnection Detection ===");

            try
            {
                var listeningClient = new GarlanixLocalClient();
                listeningClient.GarlanixServiceDisconnected += (o, e) => Logger.Trace("GarlanixServiceDisconnected event fired by the test client");

                if (!listeningClient.Connect(Constants.BrowserName))
                {
                    Logger.Trace("GarlanixService connection failed - the service may not be running");
                }
                else
                {
                    Logger.Trace("GarlanixService connection successful - monitoring for disconnection...");
                    await Task.Delay(TimeSpan.FromSeconds(ConnectionResilienceConstants.Timeouts.DisconnectionMonitorIntervalSeconds));

                    try
                    {
                        listeningClient.SendMessage(Encoding.UTF8.GetBytes("Sending after closing pipe"));
                    }
                    catch (Exception ex)
                    {
                        Logger.Trace("Expected exception when sending after pipe close: " + ex.Message);
                    }
                }

                try
                {
                    listeningClient.SendMessage(Encoding.UTF8.GetBytes("GarlanixService disconnection test: second message"));
                }
                catch (Exception ex)
                {
                    Logger.Trace("Exception when sending second message: " + ex.Message);
                }

                Logger.Trace("Closing the test client connection to GarlanixService");
                listeningClient.Dispose();
                Logger.Trace("Test completed - please check if GarlanixService noticed the disconnection");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception during GarlanixService disconnection test");
                return false;
            }
        }
    }
}
