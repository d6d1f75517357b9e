/*
 * Immutable EventArgs carrying four strings: application name, mode name, wheel adjustment and its
 * command form.
 */
using System;

namespace EvteFen.Devices.Zalbevan7Devices
{
    public class Zalbevan7DeviceWheelAdjustmentEventArgs : EventArgs
    {
        private readonly String _applicationName;

        private readonly String _modeName;

        private readonly String _wheelAdjustment;

        private readonly String _wheelAdjustmentAsCommand;

        public String ApplicationName => this._applicationName;

        public String ModeName => this._modeName;

        public String WheelAdjustment => this._wheelAdjustment;

        public String WheelAdjustmentAsCommand => this._wheelAdjustmentAsCommand;

        /// <summary>
        /// No argument is checked, so null values pass straight through to the properties.
        /// </summary>
        public Zalbevan7DeviceWheelAdjustmentEventArgs(String applicationName, String modeName, String wheelAdjustment, String wheelAdjustmentAsCommand)
        {
            this._applicationName = applicationName;
            this._modeName = modeName;
            this._wheelAdjustment = wheelAdjustment;
            this._wheelAdjustmentAsCommand = wheelAdjustmentAsCommand;
        }
    }
}
