/*
 * Plain data holder pairing a channel number with the name to display for it.
 */
namespace EvteFen
{
    public class EasySwitchChannel
    {
        private int _channel;
        private string _displayName;

        public int Channel
        {
            get => this._channel;
            set => this._channel = value;
        }

        public string DisplayName
        {
            get => this._displayName;
            set => this._displayName = value;
        }
    }
}
