/*
 * Manages the set of running device discoveries. It finds the DeviceDiscovery subclasses in the
 * executing assembly, creates each with the native API, and keeps those whose media type lies
 * wholly inside the requested flags. Their events are only enqueued; the background queue later
 * calls SendEvent, which hands them to this manager's DiscoveryEvent subscribers. Start tears down
 * the current set first, while EnableDiscoveries adds or removes media types on top of it.
 */
namespace EvteFen.Devices
{
    using System;
    using System.Linq;
    using System.Reflection;

    public class DeviceDiscoveryManager : EvteFenManagerBase
    {
        /// <summary>
        /// Running discoveries; their MediaType flags OR'd together form GetMediaTypes().
        /// </summary>
        private readonly System.Collections.Generic.List<DeviceDiscovery> _discoveries = new System.Collections.Generic.List<DeviceDiscovery>();
        private readonly BackgroundQueue<DeviceDiscoveryEventArgs> _eventQueue;

        private Boolean _started;
        private Boolean _disposedValue;

        public Boolean IsStarted
        {
            get => this._started;
            private set => this._started = value;
        }

        public event EventHandler<DeviceDiscoveryEventArgs> DiscoveryEvent;
        public event EventHandler<DeviceDiscoveryManagerEventArgs> DiscoveryStarted;
        public event EventHandler<DeviceDiscoveryManagerEventArgs> DiscoveryStopped;

        public DeviceDiscoveryManager(INativeApi nativeApi)
            : base(nativeApi, null)
        {
            this._eventQueue = new BackgroundQueue<DeviceDiscoveryEventArgs>(SendEvent, $"{nameof(DeviceDiscoveryManager)}");
        }

        public void Start(DeviceDiscoveryMediaType mediaTypes)
        {
            // Stopping first disposes the previous discoveries and empties the list, so the
            // duplicate check in StartDiscoveries does not skip types from the earlier run.
            Stop();
            StartDiscoveries(mediaTypes);
            this.IsStarted = true;
            this._eventQueue.Start();
        }

        public void Stop()
        {
            this.IsStarted = false;
            this._eventQueue.Stop();
            foreach (var discovery in this._discoveries)
            {
                StopDiscovery(discovery);
            }
            // StopDiscovery does not remove entries, so the list is cleared after the loop instead
            // of being modified while enumerated.
            this._discoveries.Clear();
        }

        public DeviceDiscoveryMediaType GetMediaTypes()
        {
            var mediaTypes = DeviceDiscoveryMediaType.None;
            foreach (var discovery in this._discoveries)
            {
                mediaTypes |= discovery.MediaType;
            }
            return mediaTypes;
        }

        /// <summary>
        /// Returns whether all requested types are now active (enable) or none are (disable).
        /// </summary>
        public Boolean EnableDiscoveries(DeviceDiscoveryMediaType mediaTypes, Boolean enable)
        {
            return enable
                ? StartDiscoveries(mediaTypes)
                : StopDiscoveries(mediaTypes);
        }

        private Boolean StartDiscoveries(DeviceDiscoveryMediaType discoveryMediaTypes)
        {
            Tracer.Trace($"Change active discoveries: {GetMediaTypes()} -> {discoveryMediaTypes}");
            // Logs the requested flags as a binary string left-padded with zeros to 64 digits.
            Tracer.Trace($"{nameof(DeviceDiscoveryMediaType)}: {Convert.ToString((Int32)discoveryMediaTypes, 2).PadLeft(sizeof(Int64) * 8, '0')}");

            // Device discoveries are defined in this assembly
            var discoveryType = typeof(DeviceDiscovery).FullName;
            foreach (var type in Assembly.GetExecutingAssembly().GetClasses(discoveryType))
            {
                try
                {
                    Tracer.Trace($"Create {type.FullName}...");

                    // A type that is already running is skipped, so enabling more media types
                    // keeps the existing instances.
                    if (this._discoveries.Any(d => d.GetType().FullName.EqualsNoCase(type.FullName)))
                    {
                        Tracer.Warning($"{nameof(DeviceDiscoveryManager)}.{nameof(this.StopDiscovery)}: Instance is already initialized.");
                        continue;
                    }

                    // MediaType is an instance property, so the type must be constructed before it
                    // can be filtered.
                    if (type.CreateInstance(this.NativeApi) is not DeviceDiscovery discovery)
                    {
                        Tracer.Warning("Failed to create an instance.");
                        continue;
                    }

                    // Keeps a discovery only if all of its media bits are requested. Example:
                    // request 0101 with discovery 0100 gives 0100, so it is kept; discovery 0110
                    // gives 0100 ≠ 0110, so it is discarded.
                    if ((discoveryMediaTypes & discovery.MediaType) != discovery.MediaType)
                    {
                        Tracer.Trace($"Discarded instance: Media type ({discovery.MediaType}) was not included in refresh request.");
                        continue;
                    }

                    Tracer.Trace($"Start {discovery.Name}...");
                    // Subscribed before Start so events raised while starting reach the queue.
                    discovery.DiscoveryEvent += OnDiscoveryEvent;
                    discovery.Start();
                    this._discoveries.Add(discovery);
                    Tracer.Trace("...started.");

                    // Copying the event into a local means a concurrent unsubscribe cannot null it
                    // between the check and the call; with no subscribers nothing is raised.
                    if (this.DiscoveryStarted is not EventHandler<DeviceDiscoveryManagerEventArgs> handlers)
                    {
                        continue;
                    }

                    Helpers.BeginInvoke(handlers, this, new DeviceDiscoveryManagerEventArgs(discovery.MediaType));
                }
                catch (Exception e)
                {
                    // A failure in one type is logged and the loop moves on to the next type.
                    Tracer.Warning(e, $"{nameof(DeviceDiscoveryManager)}.{nameof(this.StartDiscoveries)}: Unhandled exception.");
                }
            }

            // True when every requested bit is covered by a running discovery, including ones
            // started earlier; a request of 0101 with only 0100 active gives 0100 ≠ 0101, so the
            // result is false.
            var refreshResult = (discoveryMediaTypes & GetMediaTypes()) == discoveryMediaTypes;
            Tracer.Trace($"Active discoveries: {GetMediaTypes()} -> {refreshResult}");
            return refreshResult;
        }

        private Boolean StopDiscoveries(DeviceDiscoveryMediaType discoveryMediaTypes)
        {
            var discoveriesToBeStopped = new System.Collections.Generic.List<DeviceDiscovery>();

            Tracer.Trace($"Stop discoveries: {GetMediaTypes()} -> {discoveryMediaTypes}");
            Tracer.Trace($"{nameof(DeviceDiscoveryMediaType)}: {Convert.ToString((Int32)discoveryMediaTypes, 2).PadLeft(sizeof(Int64) * 8, '0')}");

            // Removal waits for the second loop because removing from a List inside foreach throws
            // InvalidOperationException.
            foreach (var discovery in this._discoveries)
            {
                // Same subset rule as starting, so a discovery with 0110 survives a request for
                // 0100.
                if ((discoveryMediaTypes & discovery.MediaType) != discovery.MediaType)
                {
                    continue;
                }
                StopDiscovery(discovery);
                discoveriesToBeStopped.Add(discovery);
            }
            foreach (var discoveryToBeStopped in discoveriesToBeStopped)
            {
                this._discoveries.Remove(discoveryToBeStopped);
            }

            // True when no running discovery still holds a requested bit; in the 0110 example,
            // 0110 & 0100 = 0100, so the result is false.
            var stopResult = (GetMediaTypes() & discoveryMediaTypes) == 0;
            Tracer.Trace($"Active discoveries: {GetMediaTypes()} -> {stopResult}");
            return stopResult;
        }

        private void StopDiscovery(DeviceDiscovery discovery)
        {
            try
            {
                // Read before Dispose so the DiscoveryStopped args can carry it.
                var mediaType = discovery.MediaType;

                Tracer.Trace($"Stop {discovery.Name}...");
                // Unsubscribing first keeps events raised during Stop out of the queue. Dispose
                // calls Stop once more through the base Dispose.
                discovery.DiscoveryEvent -= OnDiscoveryEvent;
                discovery.Stop();
                discovery.Dispose();
                Tracer.Trace("...stopped.");

                if (this.DiscoveryStopped is not EventHandler<DeviceDiscoveryManagerEventArgs> handlers)
                {
                    return;
                }

                Helpers.BeginInvoke(handlers, this, new DeviceDiscoveryManagerEventArgs(mediaType));
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed so Stop() and StopDiscoveries continue with
                // the remaining discoveries.
                Tracer.Warning(e, $"{nameof(DeviceDiscoveryManager)}.{nameof(this.StopDiscovery)}: Unhandled exception.");
            }
        }

        private void OnDiscoveryEvent(Object sender, DeviceDiscoveryEventArgs args)
        {
            // Only enqueues, so the discovery's thread does not run subscriber code.
            this._eventQueue.Enqueue(args);
        }

        /// <summary>
        /// Callback given to the queue in the constructor; it invokes subscribers synchronously
        /// with this manager as sender.
        /// </summary>
        private void SendEvent(DeviceDiscoveryEventArgs args)
        {
            Tracer.Trace($"Event: {(args.IsDiscovered ? "Discovered" : "Lost")}"
                    + $"\n\t{nameof(DeviceDiscoveryMediaType)}: {args.DiscoveryType.Name}"
                    + $"\n\t{nameof(DeviceAdapter)}: {args.AdapterType.Name}"
                    + $"\n\tID: {args.DeviceId}"
                    + $"\n\tData: {args.ConnectionData}");

            if (this.DiscoveryEvent is not EventHandler<DeviceDiscoveryEventArgs> handlers)
            {
                return;
            }
            handlers(this, args);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // Guard so Stop runs only on the first Dispose.
            if (!this._disposedValue)
            {
                if (disposing)
                {
                    Stop();
                }

                this._disposedValue = true;
            }
        }

        public void Dispose()
            => Dispose(true);
    }

    /// <summary>
    /// Carries the media type of the single discovery that was started or stopped.
    /// </summary>
    public class DeviceDiscoveryManagerEventArgs : EventArgs
    {
        private readonly DeviceDiscoveryMediaType _mediaType;

        public DeviceDiscoveryManagerEventArgs(DeviceDiscoveryMediaType mediaType)
        {
            this._mediaType = mediaType;
        }

        public DeviceDiscoveryMediaType MediaType => this._mediaType;
    }
}
