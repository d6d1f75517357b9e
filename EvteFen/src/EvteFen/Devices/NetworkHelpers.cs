namespace EvteFen.Devices
{
    using System;
    using System.Net;
    using System.Net.NetworkInformation;

    /// <summary>
    /// Reachability of a device on the network (the touch consoles' network adapters).
    /// </summary>
    public static class NetworkHelpers
    {
        /// <summary>True when the address answers an echo request within the timeout.</summary>
        public static Boolean Ping(IPAddress address, Int32 timeoutMilliseconds)
        {
            try
            {
                using var ping = new Ping();
                return ping.Send(address, timeoutMilliseconds).Status == IPStatus.Success;
            }
            catch (Exception ex)
            {
                Tracer.Verbose($"Ping {address} failed: {ex.Message}");
                return false;
            }
        }
    }
}
