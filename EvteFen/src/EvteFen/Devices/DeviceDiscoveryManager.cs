/*
 * Looks up classes derived from DeviceDiscovery in the executing assembly, creates instances whose
 * media type fits a requested flag set, starts them and keeps them in _discoveries. Each
 * discovery's events go onto a background queue, and the queue's callback SendEvent republishes
 * them as the manager's DiscoveryEvent. Start replaces the whole set, EnableDiscoveries adds or
 * removes discoveries by media type, and Stop or Dispose tears everything down. DiscoveryStarted
 * and DiscoveryStopped report each single discovery as it is started or stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EvteFen.Devices
{
    public class DeviceDiscoveryManager :
        EvteFenManagerBase
    {
        private readonly BackgroundQueue<DeviceDiscoveryEventArgs> _queue;
        public Boolean IsStarted { get; private set; }
        public DeviceDiscoveryManager(INativeApi nativeApi)
            : base(nativeApi, (EvteFen)null)
        {
            // The queue is created once here and afterwards only started and stopped, so the same
            // queue serves every Start.
            this._queue = new BackgroundQueue<DeviceDiscoveryEventArgs>(this.SendEvent, "DeviceDiscoveryManager");
        }
        public event EventHandler<DeviceDiscoveryEventArgs> DiscoveryEvent;
        public event EventHandler<DeviceDiscoveryManagerEventArgs> DiscoveryStarted;
        public event EventHandler<DeviceDiscoveryManagerEventArgs> DiscoveryStopped;
        public void Start(DeviceDiscoveryMediaType mediaTypes)
        {
            // Stopping first makes Start a full restart: discoveries from an earlier call are
            // stopped, disposed and dropped before the new set is created.
            Stop();

            this._queue.Start();

            StartDiscoveries(mediaTypes);

            this.IsStarted = true;
        }
        public void Stop()
        {
            this.IsStarted = false;

            this._queue.Stop();

            foreach (var discovery in this._discoveries)
            {
                StopDiscovery(discovery);
            }

            // StopDiscovery has already unsubscribed and disposed each entry, so the list only
            // needs clearing.
            this._discoveries.Clear();
        }
        /// <summary>
        /// Returns the union of the media type flags of all running discoveries, or None when the
        /// list is empty.
        /// </summary>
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
        /// Returns the success flag from StartDiscoveries or StopDiscoveries; IsStarted is not
        /// changed here.
        /// </summary>
        public Boolean EnableDiscoveries(DeviceDiscoveryMediaType mediaTypes, Boolean enable)
        {
            return enable ? StartDiscoveries(mediaTypes) : StopDiscoveries(mediaTypes);
        }
        private readonly List<DeviceDiscovery> _discoveries
            = new List<DeviceDiscovery>();
        private Boolean StartDiscoveries(DeviceDiscoveryMediaType mediaTypes)
        {
            Tracer.Trace($"DeviceDiscoveryManager: Starting discoveries [startIf={mediaTypes} ({Convert.ToString((Int32) mediaTypes, 2).PadLeft(4, '0')})]");
            Tracer.Trace($"DeviceDiscoveryManager: Current discoveries [currentIf={GetMediaTypes()}]");

            var baseTypeName = typeof(DeviceDiscovery).FullName;
            var discoveryTypes = Assembly.GetExecutingAssembly().GetClasses(baseTypeName);
            foreach (var discoveryType in discoveryTypes)
            {
                try
                {
                    Tracer.Trace($"DeviceDiscoveryManager: - {discoveryType.FullName}");

                    // A discovery type that is already running is skipped, compared by full type
                    // name with EqualsNoCase, so repeated enables do not add a second instance.
                    if (this._discoveries.Any(d => d.GetType().FullName.EqualsNoCase(discoveryType.FullName)))
                    {
                        Tracer.Warning("Already created ...");
                        continue;
                    }
                    if (discoveryType.CreateInstance(NativeApi) is not DeviceDiscovery discovery)
                    {
                        Tracer.Warning("Failed to create ...");
                        continue;
                    }
                    // A discovery starts only if all of its media type bits lie within the
                    // request. With a request of 0011, a discovery of 0010 passes (0011 & 0010 =
                    // 0010), but one of 0110 is skipped (0011 & 0110 = 0010, not 0110).
                    if ((mediaTypes & discovery.MediaType) != discovery.MediaType)
                    {
                        Tracer.Trace($"DeviceDiscoveryManager: - Skipping, MediaType mismatch [dmt={discovery.MediaType}]");
                        continue;
                    }

                    Tracer.Trace($"DeviceDiscoveryManager:   -> Found [d={discovery.Name}]");

                    // The handler is attached before Start so that events raised during start-up
                    // are caught.
                    discovery.DiscoveryEvent += OnDiscoveryEvent;

                    discovery.Start();

                    this._discoveries.Add(discovery);

                    Tracer.Trace("DeviceDiscoveryManager: Calling Start ...");

                    if (this.DiscoveryStarted == null)
                    {
                        continue;
                    }

                    var ee = new DeviceDiscoveryManagerEventArgs(discovery.MediaType);

                    this.DiscoveryStarted.BeginInvoke(this, ee);
                }
                catch (Exception e)
                {
                    // Exceptions are logged and swallowed for each type, so one failing discovery
                    // does not stop the others from being tried.
                    Tracer.Warning(e, "DeviceDiscoveryManager: -");
                }
            }

            // Success means every requested bit is covered by some running discovery, including
            // ones started earlier. A request of 0011 with a running union of 0001 gives 0001 &
            // 0011 = 0001, which is not 0011, so the result is false.
            var isStarted = (Int32) mediaTypes == ((Int32) GetMediaTypes() & (Int32) mediaTypes);

            Tracer.Trace($"DeviceDiscoveryManager: Finished starting [currentIf={GetMediaTypes()}, success={isStarted}");

            return isStarted;
        }
        private Boolean StopDiscoveries(DeviceDiscoveryMediaType mediaTypes)
        {
            Tracer.Trace($"DeviceDiscoveryManager: Stopping discoveries [stopIf={mediaTypes} ({Convert.ToString((Int32) mediaTypes, 2).PadLeft(4, '0')})]");
            Tracer.Trace($"DeviceDiscoveryManager: Current discoveries [currentIf={GetMediaTypes()}]");

            // Entries are collected and removed after the loop because a List cannot be modified
            // while it is being enumerated.
            var toRemove = new List<DeviceDiscovery>();

            foreach (var discovery in this._discoveries)
            {
                if ((mediaTypes & discovery.MediaType) != discovery.MediaType)
                {
                    continue;
                }

                StopDiscovery(discovery);

                toRemove.Add(discovery);
            }

            foreach (var discovery in toRemove)
            {
                this._discoveries.Remove(discovery);
            }

            // Success means no running discovery still holds any requested bit. A discovery of
            // 0110 under a request of 0010 is not stopped above, so this result is false.
            var stopped = (GetMediaTypes() & mediaTypes) == DeviceDiscoveryMediaType.None;

            Tracer.Trace($"DeviceDiscoveryManager: Finished stopping [currentIf={GetMediaTypes()}, success={stopped}");

            return stopped;
        }
        private void StopDiscovery(DeviceDiscovery discovery)
        {
            try
            {
                // The media type is read before disposal for use in the DiscoveryStopped
                // arguments.
                var mediaType = discovery.MediaType;

                Tracer.Trace($"DeviceDiscoveryManager: - Stopping discovery '{discovery.Name}' [mt={mediaType}]");

                discovery.Stop();

                discovery.DiscoveryEvent -= OnDiscoveryEvent;

                discovery.Dispose();

                Tracer.Trace("DeviceDiscoveryManager: - Discovery disposed");

                if (this.DiscoveryStopped == null)
                {
                    return;
                }

                var e = new DeviceDiscoveryManagerEventArgs(mediaType);

                this.DiscoveryStopped.BeginInvoke(this, e);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so callers that loop over several discoveries
                // keep going.
                Tracer.Warning(e, "DeviceDiscoveryManager: -");
            }
        }
        private void OnDiscoveryEvent(Object _, DeviceDiscoveryEventArgs e)
        {
            // Discovery events are not raised directly; they are queued and republished later by
            // SendEvent.
            this._queue.Enqueue(e);
        }
        private void SendEvent(DeviceDiscoveryEventArgs e)
        {
            Tracer.Trace($"Discovery event [IsD={(e.IsDiscovered ? "y" : "n")}, Discovery={e.DiscoveryType.Name}, {e.AdapterType.Name}, {e.DeviceId}, {e.ConnectionData}]");

            this.DiscoveryEvent?.Invoke(this, e);
        }
        private Boolean isDisposed;
        protected virtual void Dispose(Boolean disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    Stop();
                }
                this.isDisposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
        }
    }
}
