/*
 * Carries one log text line, set at construction and read-only afterwards, for the updater's Log
 * event.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public class FirmwareUpdaterLogEventArgs
    {
        private readonly String _message;

        public String Message => this._message;

        public FirmwareUpdaterLogEventArgs(String message)
        {
            this._message = message;
        }
    }
}
