namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Tracks consoles reached through a USB network adapter. An endpoint stays in the known list
    /// from the time it is announced until the next address change finds it gone and unreachable.
    /// </summary>
    public class AdapterDiscovery : DeviceDiscovery
    {
        private readonly List<IPEndPoint> _knownEndpoints = new List<IPEndPoint>(100);
        private readonly List<IPEndPoint> _liveEndpoints = new List<IPEndPoint>(100);
        private readonly List<IPEndPoint> _pingEndpoints = new List<IPEndPoint>(100);

        public AdapterDiscovery(INativeApi nativeApi) : base(DeviceDiscoveryMediaType.Network, typeof(WebSocketAdapter), nativeApi)
        {
        }

        protected override void OnStart()
        {
            // Unhooks the handler and clears the known list first, so a restart never subscribes
            // twice and every endpoint is announced again.
            this.OnStop();

            foreach (var liveEndpoint in this.FindEndpoints())
            {
                this.AddAdapter(liveEndpoint);
            }

            NetworkChange.NetworkAddressChanged += this.OnNetworkAddressChanged;
        }

        protected override void OnStop()
        {
            NetworkChange.NetworkAddressChanged -= this.OnNetworkAddressChanged;

            // Clear the list so all adapters will be added again if we restart discovery.
            this._knownEndpoints.Clear();
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            var monitorLockTaken = false;
            try
            {
                // The handler runs unsynchronised if the lock is not taken within five seconds.
                // Exit runs only when it was taken.
                Monitor.TryEnter(this._knownEndpoints, 5000, ref monitorLockTaken);

                var newEndpoints = this.FindEndpoints();

                // Find the adapters that are no longer active, we don't want to destroys these adapters yet,
                // because it can get rediscovered later. For example jump to new wifi network and back.
                this._pingEndpoints.Clear();
                // Endpoints known before but missing from the fresh scan become ping candidates.
                foreach (var knownEndpoint in this._knownEndpoints)
                {
                    if (!newEndpoints.Contains(knownEndpoint))
                    {
                        this._pingEndpoints.Add(knownEndpoint);
                    }
                }
                Tracer.Verbose($"Detected {this._pingEndpoints.Count} endpoints to ping");

                // Check if any of the non-live adapters is still present and remove it from the 
                // list of endpoints to remove.
                foreach (var endpoint in this._pingEndpoints)
                {
                    Tracer.Trace($"Ping adapter at: {endpoint}");
                    // A 50 ms ping decides the fate of each candidate. A live endpoint stays known
                    // and raises no event.
                    if (NetworkHelpers.Ping(endpoint.Address, 50))
                    {
                        Tracer.Trace($"Adapter at {endpoint} is live, don't remove");
                    }
                    else
                    {
                        // A silent endpoint is dropped from the known list and raises a lost event,
                        // so it is announced again if it comes back.
                        Tracer.Trace($"Adapter at {endpoint} is dead, remove");
                        this._knownEndpoints.Remove(endpoint);

                        this.SendDiscoveryEvent(false, endpoint.ToString(), endpoint);
                    }
                }

                // Add all the new endpoints.
                foreach (var endpoint in newEndpoints)
                {
                    // Skips endpoints already known so that only newly appeared ones raise an
                    // added event.
                    if (this._knownEndpoints.Contains(endpoint))
                    {
                        continue;
                    }

                    this.AddAdapter(endpoint);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "OnNetworkAddressChanged failed");
            }
            finally
            {
                if (monitorLockTaken)
                {
                    Monitor.Exit(this._knownEndpoints);
                }
            }
        }

        private void AddAdapter(IPEndPoint endpoint)
        {
            Tracer.Trace($"AddAdapter: {endpoint}");

            // Duplicates are ignored, so each endpoint raises at most one added event while known.
            if (this._knownEndpoints.Contains(endpoint))
            {
                Tracer.Trace($"Discovery already contains endpoint for: {endpoint}");
                return;
            }

            this._knownEndpoints.Add(endpoint);
            this.SendDiscoveryEvent(true, endpoint.ToString(), endpoint);
        }

        private List<IPEndPoint> FindEndpoints()
        {
            this._liveEndpoints.Clear();

            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            for (var i = 0; i < interfaces.Length; i++)
            {
                var interf = interfaces[i];
                foreach (var addr in interf.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    
                    var addrString = addr.Address.ToString();
                    // Only IPv4 addresses on the console subnet whose text ends in the expected
                    // suffix count as a local adapter.
                    if (!addrString.StartsWith(Constants.ZalbevanDevicePartialSubnetIpv4))
                    {
                        continue;
                    }

                    if (!addrString.EndsWith(Constants.ZalbevanDevicePartialSubnetIpv4Suffix))
                    {
                        continue;
                    }

                    Tracer.Verbose($"Found localhost adapter: '{addrString}'");

                    // The console sits at host 1 of the local adapter's subnet, so the last
                    // character is swapped for "1". This relies on the suffix filter above leaving
                    // a single-digit last octet.
                    addrString = addrString.Substring(0, addrString.Length - 1) + "1"; // Change to 192.168.xx.1
                    var endpoint = new IPEndPoint(IPAddress.Parse(addrString), Constants.ZalbevanDevicePort);

                    this._liveEndpoints.Add(endpoint);
                }
            }

            Tracer.Verbose($"Return {this._liveEndpoints.Count} endpoints");

            // Returns the shared buffer, which the next call clears, so callers must finish with
            // the result before calling again.
            return this._liveEndpoints;
        }
    }
}
