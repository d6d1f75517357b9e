namespace EvteFen
{
    using System;

    public partial class ContextualWheel
    {
        /// <summary>True between an external wheel device's DeviceConnected and DeviceDisconnected.</summary>
        public Boolean IsExternalDeviceConnected => this._isExternalDeviceConnected;
    }
}
