// The missing Photoshop plugin's Camera Raw actions, as the example plays them: an adjustment that moves a named
// Camera Raw slider through CameraRawMac, and a command that selects a panel of the Camera Raw dialog by its
// keyboard shortcut (Command-Option-1 .. 8), sent to Photoshop while the dialog is open.
namespace Zalbevan.PhotoshopPlugin
{
    using System;

    public class CameraRawSliderAdjustment : PluginDynamicAdjustment
    {
        private static readonly String[] Sliders = { "Temperature", "Tint", "Exposure", "Contrast", "Highlights", "Shadows", "Whites", "Blacks", "Texture", "Clarity", "Dehaze", "Vibrance", "Saturation" };

        public CameraRawSliderAdjustment()
            : base("Camera Raw Slider", "Moves a Camera Raw slider", "Camera Raw", false)
        {
            foreach (var slider in Sliders)
            {
                this.AddParameter(slider, slider, "Camera Raw");
            }
        }

        // While the dialog is open, a step moves Exposure by 0.05 (two decimals, -5 to +5), the other sliders by 1 (-100 to +100).
        protected override void ApplyAdjustment(String actionParameter, Int32 diff)
        {
            var exposure = actionParameter == "Exposure";
            var cameraRaw = ((PhotoshopExamplePlugin)this.Plugin).CameraRaw;
            if (cameraRaw.IsOpen())
            {
                cameraRaw.ChangeValue(actionParameter, exposure ? diff * 0.05f : diff, exposure ? -5 : -100, exposure ? 5 : 100, exposure ? 2 : 0, true);
            }
        }
    }

    public class CameraRawPanelCommand : PluginDynamicCommand
    {
        private static readonly String[] Panels = { "Basic", "ToneCurve", "Detail", "HSL", "SplitToning", "LensCorrections", "Effects", "Calibration" };

        public CameraRawPanelCommand()
            : base("Camera Raw Panel", "Selects a panel of the Camera Raw dialog", "Camera Raw")
        {
            foreach (var panel in Panels)
            {
                this.AddParameter(panel, panel, "Camera Raw");
            }
        }

        protected override void RunCommand(String actionParameter)
        {
            var panel = Array.IndexOf(Panels, actionParameter);
            if (panel >= 0 && ((PhotoshopExamplePlugin)this.Plugin).CameraRaw.IsOpen())
            {
                this.Plugin.KeyboardApi.SendShortcut(new[] { new KeyboardKey(VirtualKeyCode.One + panel, ModifierKey.Command | ModifierKey.Option) }, 1);
            }
        }
    }
}
