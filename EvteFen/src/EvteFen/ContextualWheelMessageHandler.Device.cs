namespace EvteFen
{
    using System;

    public partial class ContextualWheelMessageHandler
    {
        /// <summary>Clicks come only from a wheel device that announced itself (DeviceConnected).</summary>
        private void CheckDeviceIsValid()
        {
            if (!this.contextualWheel.IsExternalDeviceConnected)
            {
                throw new ZalbevanException("No contextual wheel device is connected.", ZalbevanErrorCodes.DeviceNotConnected, null);
            }
        }
    }
}
