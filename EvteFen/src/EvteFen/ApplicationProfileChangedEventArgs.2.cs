/*
 * Event payload for an application profile change, carrying the device type, application name and
 * profile name. All three are set once in the constructor and exposed read-only.
 */
namespace EvteFen
{
    using System;

    public class ApplicationProfileChangedEventArgs : EventArgs
    {
        private readonly DeviceType _deviceType;
        private readonly String _applicationName;
        private readonly String _profileName;

        public DeviceType DeviceType => this._deviceType;
        public String ApplicationName => this._applicationName;
        public String ProfileName => this._profileName;

        public ApplicationProfileChangedEventArgs(DeviceType deviceType, String applicationName, String profileName)
        {
            this._deviceType = deviceType;
            this._applicationName = applicationName;
            this._profileName = profileName;
        }
    }
}
