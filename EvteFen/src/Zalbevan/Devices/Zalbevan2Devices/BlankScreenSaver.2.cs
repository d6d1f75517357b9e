/*
 * Clears the device once, then blocks the calling thread until the cancellation token is
 * signalled, leaving the screen blank.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System;
    using System.Threading;

    public class BlankScreenSaver : ScreenSaver
    {
        public override String GetDisplayName() => "Blank Screen Saver";

        protected override void SaveScreen(CancellationToken cancellationToken)
        {
            this.Device.ClearDevice();
            cancellationToken.WaitHandle.WaitOne();
        }
    }
}
