/*
 * Base class for device discovery sources. A subclass sets its media type and adapter type through
 * the constructor, implements OnStart and OnStop, and calls SendDiscoveryEvent to raise
 * DiscoveryEvent with those values attached. Start and Stop only forward to the subclass hooks.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace EvteFen.Devices
{
    public abstract class DeviceDiscovery : IDisposable
    {
        public event EventHandler<DeviceDiscoveryEventArgs> DiscoveryEvent;
        public String Name
        {
            get;
            private set;
        }
        public DeviceDiscoveryMediaType MediaType
        {
            get;
            private set;
        }
        public Type AdapterType
        {
            get;
            private set;
        }
        protected readonly INativeApi _nativeApi;
        private Boolean isDisposed;
        protected DeviceDiscovery(DeviceDiscoveryMediaType mediaType, Type adapterType, INativeApi nativeApi)
        {
            // Name is the runtime name of the concrete subclass, not of this base type.
            Name = GetType().Name;
            MediaType = mediaType;
            AdapterType = adapterType;
            _nativeApi = nativeApi;
        }
        public void Start()
        {
            OnStart();
        }
        public void Stop()
        {
            OnStop();
        }
        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// The runtime subclass type is passed as the discovery type; with no subscribers the call
        /// does nothing.
        /// </summary>
        protected void SendDiscoveryEvent(Boolean isDiscovered, String deviceId, Object connectionData)
        {
            var e = new DeviceDiscoveryEventArgs(isDiscovered, MediaType, GetType(), AdapterType, deviceId, connectionData);

            DiscoveryEvent?.Invoke(this, e);
        }
        protected abstract void OnStart();
        protected abstract void OnStop();
        /// <summary>
        /// Disposing calls Stop, so OnStop runs here too. The manager stops a discovery before
        /// disposing it, so OnStop must tolerate a second call. Later Dispose calls return early.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (isDisposed)
            {
                return;
            }

            if (disposing)
            {
                Stop();

                DiscoveryEvent = null;
            }
            isDisposed = true;
        }
    }
}
