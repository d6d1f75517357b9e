/*
 * Holds a device type, an application name and a profile name. Any code can read them, but the
 * internal setters limit changes to the same assembly.
 */
namespace EvteFen
{
    public class ConfigurationWindowState
    {
        private DeviceType _deviceType;
        /// <summary>
        /// No constructor assigns these, so both names stay null until set.
        /// </summary>
        private string _applicationName;
        private string _profileName;

        public DeviceType DeviceType
        {
            get => this._deviceType;
            internal set => this._deviceType = value;
        }

        public string ApplicationName
        {
            get => this._applicationName;
            internal set => this._applicationName = value;
        }

        public string ProfileName
        {
            get => this._profileName;
            internal set => this._profileName = value;
        }
    }
}
