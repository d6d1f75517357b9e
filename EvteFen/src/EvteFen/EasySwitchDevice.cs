/*
 * Plain data holder for one device: its id, display name, a channel number, and an array of
 * channel entries, each with its own number and name.
 */
namespace EvteFen
{
    public class EasySwitchDevice
    {
        private string _deviceId;
        private string _displayName;
        private int _channel;
        private EasySwitchChannel[] _channels;

        public string DeviceId
        {
            get => this._deviceId;
            set => this._deviceId = value;
        }

        public string DisplayName
        {
            get => this._displayName;
            set => this._displayName = value;
        }

        public int Channel
        {
            get => this._channel;
            set => this._channel = value;
        }

        public EasySwitchChannel[] Channels
        {
            get => this._channels;
            set => this._channels = value;
        }
    }
}
