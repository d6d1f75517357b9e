/*
 * Base for device discoveries: a subclass passes its media type and adapter type to the
 * constructor, implements OnStart and OnStop, and calls SendDiscoveryEvent to raise DiscoveryEvent
 * with those values plus its own runtime type. Dispose stops the discovery and drops all
 * subscribers, once.
 */
namespace EvteFen.Devices
{
    using System;

    public abstract class DeviceDiscovery : IDisposable
    {
        protected readonly INativeApi _nativeApi;

        public event EventHandler<DeviceDiscoveryEventArgs> DiscoveryEvent;

        private readonly String _name;
        private readonly DeviceDiscoveryMediaType _mediaType;
        private readonly Type _adapterType;

        private Boolean _disposed;

        public String Name
            => this._name;

        public DeviceDiscoveryMediaType MediaType
            => this._mediaType;

        public Type AdapterType
            => this._adapterType;

        protected DeviceDiscovery(DeviceDiscoveryMediaType mediaType, Type adapterType, INativeApi nativeApi)
        {
            // GetType() yields the concrete subclass, so Name is that subclass's name rather than
            // DeviceDiscovery.
            this._name = GetType().Name;

            this._mediaType = mediaType;
            this._adapterType = adapterType;

            this._nativeApi = nativeApi;
        }

        public void Start()
            => this.OnStart();

        public void Stop()
            => this.OnStop();

        /// <summary>
        /// The null-conditional invoke does nothing when nobody is subscribed; handlers run
        /// synchronously on the caller's thread.
        /// </summary>
        protected void SendDiscoveryEvent(Boolean isDiscovered, String deviceId, Object connectionData)
            => this.DiscoveryEvent?.Invoke(this, new DeviceDiscoveryEventArgs(isDiscovered, this.MediaType, GetType(), this.AdapterType, deviceId, connectionData));

        protected abstract void OnStart();

        protected abstract void OnStop();

        protected virtual void Dispose(Boolean disposing)
        {
            // The flag turns repeat Dispose calls into no-ops, so Stop runs at most once from
            // here.
            if (!this._disposed)
            {
                if (disposing)
                {
                    Stop();
                    this.DiscoveryEvent = null;
                }

                this._disposed = true;
            }
        }

        public void Dispose()
            => this.Dispose(true);
    }
}
