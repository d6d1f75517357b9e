/*
 * A wheel tool whose image is always the embedded resource named Zalbevan.EvteFen.50x50_Blank.png,
 * built with nameof.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    public class WheelToolBlank : WheelTool
    {
        public WheelToolBlank() : base(Strings.GetString("0cf88104ab"), Strings.GetString("8b12a734fb")) { }

        protected override BitmapImage CreateImage()
            => EmbeddedResources.ReadImage($"{nameof(Zalbevan)}.{nameof(EvteFen)}.50x50_Blank.png");
    }
}
