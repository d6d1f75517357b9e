namespace EvteFen.Devices
{
    using System;

    public partial class DeviceDiscoveryEventArgs
    {
        /// <summary>
        /// A device found (or lost) by a discovery: its id, the media and discovery that saw it,
        /// the adapter type that talks to it and what the adapter needs to connect (an endpoint,
        /// a port name ...). The kind of device is not known yet.
        /// </summary>
        public DeviceDiscoveryEventArgs(Boolean isDiscovered, DeviceDiscoveryMediaType mediaType, Type discoveryType, Type adapterType, String deviceId, Object connectionData)
            : base(0, DeviceType.None, deviceId)
        {
            this.isDiscovered = isDiscovered;
            this.mediaType = mediaType;
            this.discoveryType = discoveryType;
            this.adapterType = adapterType;
            this.connectionData = connectionData;
        }
    }
}
