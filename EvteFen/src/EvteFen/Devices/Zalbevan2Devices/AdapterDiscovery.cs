/*
 * Announces WiFi adapter endpoints derived from the machine's own IPv4 addresses, and keeps them
 * current as network addresses change. FindEndpoints maps each local 192.168.x.1 address to host
 * .100 of the same subnet on port 6260. OnStart announces each of these through AddAdapter and
 * then subscribes to address-change notifications. Each notification rebuilds the list, withdraws
 * endpoints that have gone and adds new ones, all under a lock on _foundEndpoints, which also
 * records what has been announced.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;
    
    public class AdapterDiscovery : DeviceDiscovery
    {
        /// <summary>
        /// Endpoints announced as present and not yet withdrawn; also the lock object for the
        /// address-change handler. Contains checks rely on IPEndPoint equality of address and port.
        /// </summary>
        private readonly List<IPEndPoint> _foundEndpoints = new List<IPEndPoint>(100);
        /// <summary>
        /// Buffer that FindEndpoints clears, refills and returns on each call, so a returned list
        /// is only valid until the next call.
        /// </summary>
        private readonly List<IPEndPoint> _tempEndpoints = new List<IPEndPoint>(100);
        /// <summary>
        /// Scratch list of endpoints to withdraw, collected first because removing from
        /// _foundEndpoints while enumerating it would throw.
        /// </summary>
        private readonly List<IPEndPoint> _removedEndpoints = new List<IPEndPoint>(100);

        public AdapterDiscovery(INativeApi nativeApi) : base(DeviceDiscoveryMediaType.WiFi1, typeof(WebSocketAdapter), nativeApi)
        {
        }

        protected override void OnStart()
        {
            // Unsubscribes and clears first, so a repeated start neither registers the handler
            // twice nor keeps stale entries.
            this.OnStop();
            
            foreach (var endpoint in this.FindEndpoints())
            {
                this.AddAdapter(endpoint);
            }

            // Subscribed only after the initial scan, so later changes are diffed against the
            // endpoints just announced.
            NetworkChange.NetworkAddressChanged += this.OnNetworkAddressChanged;
        }

        protected override void OnStop()
        {
            NetworkChange.NetworkAddressChanged -= this.OnNetworkAddressChanged;
            this._foundEndpoints.Clear();
        }

        private void OnNetworkAddressChanged(Object a, EventArgs b)
        {
            try
            {
                // Waits up to 5000 ms for the lock; if it is still held by another run, this
                // notification is dropped.
                if (!Monitor.TryEnter(this._foundEndpoints, 5000))
                {
                    return;
                }
                
                var endpoints = this.FindEndpoints();
                
                // Find removed endpoints
                this._removedEndpoints.Clear();
                foreach (var oldEndpoint in this._foundEndpoints)
                {
                    if (!endpoints.Contains(oldEndpoint))
                    {
                        this._removedEndpoints.Add(oldEndpoint);
                    }
                }

                Tracer.Verbose($"{this._removedEndpoints.Count} connections to restore");
                foreach (var endpoint in this._removedEndpoints)
                {
                    Tracer.Trace($"Device access refreshed: Endpoint [{endpoint}]");
                    
                    this._foundEndpoints.Remove(endpoint);
                    // Withdrawal events carry no endpoint payload, only the key string that was
                    // used when the endpoint was added.
                    this.SendDiscoveryEvent(false, endpoint.ToString(), null);
                    Tracer.Trace($"Removed adapter: Endpoint [{endpoint}]");
                }
                
                // Find new endpoints and start discovery to access them
                foreach (var endpoint in endpoints)
                {
                    if (!this._foundEndpoints.Contains(endpoint))
                    {
                        this.AddAdapter(endpoint);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed so they do not escape the event handler.
                Tracer.Warning(e, "Network address changed");
            }
            finally
            {
                // Ensure the lock is released
                if (Monitor.IsEntered(this._foundEndpoints))
                {
                    // The IsEntered check covers the path where TryEnter timed out, since exiting
                    // a monitor that is not held throws.
                    Monitor.Exit(this._foundEndpoints);
                }
            }
        }

        private void AddAdapter(IPEndPoint endpoint)
        {
            Tracer.Trace($"Adding adapter: Endpoint [{endpoint}]");
            // The ping runs before the duplicate check, so it happens even for endpoints already
            // known.
            NetworkHelpers.Ping(endpoint.Address, 100);
            
            // Duplicates are skipped, which keeps one entry and one add event per endpoint.
            if (this._foundEndpoints.Contains(endpoint))
            {
                Tracer.Trace("-- already known");
                return;
            }
            
            this._foundEndpoints.Add(endpoint);
            
            this.SendDiscoveryEvent(true, endpoint.ToString(), endpoint);
            Tracer.Trace($"Added adapter: Endpoint [{endpoint}]");
        }
        
        private List<IPEndPoint> FindEndpoints()
        {
            this._tempEndpoints.Clear();
            
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            for (var i = 0; i < networkInterfaces.Length; ++i)
            {
                foreach (var address in networkInterfaces[i].GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    
                    var networkAddress = address.Address.ToString();
                    if (!networkAddress.StartsWith("192.168.") || !networkAddress.EndsWith(".1"))
                    {
                        continue;
                    }
                    
                    Tracer.Verbose($"Found emulator server network adapter: {networkAddress}");
                    var endpoint = networkAddress.Substring(0, networkAddress.Length - 1) + "100";
                    var ipEndPoint = new IPEndPoint(IPAddress.Parse(endpoint), 6260);
                    this._tempEndpoints.Add(ipEndPoint);
                }
            }
            
            Tracer.Verbose($"{this._tempEndpoints.Count} endpoints found");
            return this._tempEndpoints;
        }
    }
}
