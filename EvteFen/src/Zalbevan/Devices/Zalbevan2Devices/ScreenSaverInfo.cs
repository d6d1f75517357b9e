/*
 * Immutable pair of a screen saver's type name and its display name, both set once in the
 * constructor.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    public class ScreenSaverInfo
    {
        private readonly string _name;
        private readonly string _displayName;

        public string Name => this._name;
        public string DisplayName => this._displayName;

        public ScreenSaverInfo(string name, string displayName)
        {
            this._name = name;
            this._displayName = displayName;
        }
    }
}
