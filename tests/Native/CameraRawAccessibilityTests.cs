namespace Zalbevan.Tests.Native
{
    using System;
    using System.Linq;
    using System.Threading;

    using AppKit;

    using MacFrameworks;

    using Xunit;

    using Zalbevan.PhotoshopPlugin;

    /// <summary>
    /// Accessibility reading and writing: the Photoshop plugin example adjusts a Camera Raw slider of a
    /// Photoshop whose dialog the accessibility stand-in holds.
    /// </summary>
    [Collection("Native layer")]
    public class CameraRawAccessibilityTests
    {
        private readonly INativeApi _nativeApi;

        public CameraRawAccessibilityTests(NativeAppMacFixture fixture) => this._nativeApi = fixture.NativeApi;

        [Fact]
        public void CameraRawSliderIsReadAndWrittenThroughAccessibility()
        {
            const Int32 PhotoshopProcessId = 7301;
            var sliders = Enumerable.Range(0, 13)
                .Select(i => new AXElement("AXTextField", identifier: "check_box_3")
                    .Set("AXValue", i == 2 ? "+0,50" : "0", settable: true)
                    .Set("AXFocused", false, settable: true))
                .ToArray();
            foreach (var slider in sliders)
            {
                slider.Actions = new[] { "AXConfirm" };
            }

            var dialog = new AXElement("AXWindow", "Camera Raw")
                .Add(new AXElement("AXScrollArea", identifier: "AXScrollArea").Set("AXEnabled", true))
                .Add(new AXElement("AXColorWell", identifier: "AXColorWell").Set("AXEnabled", true));
            foreach (var slider in sliders)
            {
                dialog.Add(slider);
            }

            MacAccessibility.AddApplication(PhotoshopProcessId, new AXElement("AXApplication", "Adobe Photoshop").Add(dialog));

            var plugin = (PhotoshopExamplePlugin)PluginLoader.CreatePlugin(typeof(PhotoshopExamplePlugin).Assembly, this._nativeApi);
            Assert.True(plugin.TryLoad());
            var photoshop = NSWorkspace.SharedWorkspace.LaunchApplication(PhotoshopProcessId, "com.adobe.Photoshop", "Adobe Photoshop", "/Applications/Adobe Photoshop.app");
            try
            {
                for (var i = 0; i < 100 && !plugin.CameraRaw.IsOpen(); i++)
                {
                    Thread.Sleep(50);
                }

                Assert.True(plugin.CameraRaw.IsOpen());
                Assert.Equal(0.5f, plugin.CameraRaw.GetValue("Exposure"));

                plugin.CameraRaw.SetValue("Exposure", 1.25f, 2, true);
                Assert.Equal("+1,25", sliders[2].Get("AXValue"));
                Assert.NotNull(MacHost.WaitFor("AXUIElementPerformAction", "AXConfirm"));
                Assert.NotNull(MacHost.WaitFor("CGEventPost", "KeyDown keycode=36"));
            }
            finally
            {
                photoshop.Terminate();
                plugin.Unload();
            }
        }
    }
}
