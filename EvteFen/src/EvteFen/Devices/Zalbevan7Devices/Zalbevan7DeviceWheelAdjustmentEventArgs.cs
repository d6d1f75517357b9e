/*
 * Immutable event payload describing a wheel adjustment for one application and mode, with the
 * adjustment given both as plain text and as a command string. The constructor sets all four
 * values once and they are read-only afterwards; none is checked for null.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;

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

        public Zalbevan7DeviceWheelAdjustmentEventArgs(String applicationName, String modeName, String wheelAdjustment, String wheelAdjustmentAsCommand)
        {
            this._applicationName = applicationName;
            this._modeName = modeName;
            this._wheelAdjustment = wheelAdjustment;
            this._wheelAdjustmentAsCommand = wheelAdjustmentAsCommand;
        }
    }
}
