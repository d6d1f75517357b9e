/*
 * Immutable payload for Zalbevan7DeviceSettings.SettingChanged, carrying which setting changed,
 * the control it applies to and the new value.
 */
using System;

namespace EvteFen.Devices.Zalbevan7Devices
{
    public class Zalbevan7DeviceSettingChangedEventArgs : EventArgs
    {
        private readonly Zalbevan7DeviceSettingName _settingName;

        /// <summary>
        /// The settings class passes -1 here for device-wide settings such as brightness and scale
        /// factor, and 0 to 8 for per-control ones.
        /// </summary>
        private readonly Int32 _controlId;

        /// <summary>
        /// For ReverseClicks this is -1 when reversed and +1 otherwise, not a boolean.
        /// </summary>
        private readonly Int32 _settingValue;

        public Zalbevan7DeviceSettingName SettingName => this._settingName;

        public Int32 ControlId => this._controlId;

        public Int32 SettingValue => this._settingValue;

        public Zalbevan7DeviceSettingChangedEventArgs(Zalbevan7DeviceSettingName settingName, Int32 controlId, Int32 settingValue)
        {
            this._settingName = settingName;
            this._controlId = controlId;
            this._settingValue = settingValue;
        }
    }
}
