/*
 * Carries one setting change from Zalbevan7DeviceSettings to its listeners. ControlId is -1 for
 * brightness and scale factor and the dial index otherwise. SettingValue is the newly stored
 * value, which for reverse clicks is -1 or the DialType.Wheel value.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;

    /// <summary>
    /// Immutable payload for Zalbevan7DeviceSettings.SettingChanged. It is built once per change and
    /// has no setters.
    /// </summary>
    public class Zalbevan7DeviceSettingChangedEventArgs : EventArgs
    {
        private readonly Zalbevan7DeviceSettingName _settingName;
        private readonly Int32 _controlId;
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
