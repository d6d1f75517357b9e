/*
 * Carries the media type of a single discovery that the manager has just started or stopped; the
 * value is read-only after construction.
 */
using System;

namespace EvteFen.Devices
{
    public class DeviceDiscoveryManagerEventArgs : EventArgs
    {
        private readonly DeviceDiscoveryMediaType _mediaType;
        public DeviceDiscoveryMediaType MediaType => this._mediaType;
        public DeviceDiscoveryManagerEventArgs(DeviceDiscoveryMediaType mediaType)
        {
            this._mediaType = mediaType;
        }
    }
}
