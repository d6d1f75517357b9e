/*
 * Supplies a wheel tool whose image is read from the embedded transparent.png resource each time
 * one is created.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using global::EvteFen.Devices.Zalbevan2Devices;

    public class WheelToolBlank : WheelTool
    {
        public WheelToolBlank()
            : base("Blank", "Blank")
        {
        }

        protected override BitmapImage CreateImage() => EmbeddedResources.ReadImage("transparent.png");
    }
}
