/*
 * Carries one text line from the firmware updater to subscribers of its Log event.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    public class FirmwareUpdaterLogEventArgs
    {
        private readonly string _message;

        public string Message => _message;
        
        public FirmwareUpdaterLogEventArgs(string message)
        {
            _message = message;
        }
    }
}
