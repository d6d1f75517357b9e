/*
 * Clears the device display once, then blocks the screen saver's thread until its cancellation
 * token is signalled, so the screen stays blank.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System;
    using System.Threading;

    public class BlankScreenSaver : ScreenSaver
    {
        public override String GetDisplayName() => "Black screen";

        protected override void SaveScreen(CancellationToken cancellationToken)
        {
            this.Device.ClearDevice();
            cancellationToken.WaitHandle.WaitOne();
        }
    }
}
