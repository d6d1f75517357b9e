namespace Zalbevan.Tests.Native
{
    using System;
    using System.Collections.Generic;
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
        /// <summary>
        /// Comes from the shared native-layer fixture of the "Native layer" collection.
        /// </summary>
        private readonly INativeApi _nativeApi;

        public CameraRawAccessibilityTests(NativeAppMacFixture fixture) => this._nativeApi = fixture.NativeApi;

        [Fact]
        public void CameraRawSliderIsReadAndWrittenThroughAccessibility()
        {
            const Int32 PhotoshopProcessId = 7301;
            var sliders = Enumerable.Range(0, 13)
                .Select(i => new AXElement("AXTextField", identifier: "check_box_3")
                    .Set("AXValue", i == 2 ? "+0,50" : i == 3 ? "\u221220" : "0", settable: true)
                    .Set("AXFocused", false, settable: true))
                .ToArray();
            foreach (var slider in sliders)
            {
                // Each field offers AXConfirm, which the plugin performs after writing.
                slider.Actions = new[] { "AXConfirm" };
            }

            WithCameraRaw(this._nativeApi, PhotoshopProcessId, sliders, plugin =>
            {
                Assert.True(plugin.CameraRaw.IsOpen());
                Assert.Equal(0.5f, plugin.CameraRaw.GetValue("Exposure"));
                Assert.Equal(-20f, plugin.CameraRaw.GetValue("Contrast"));

                // 1.25 with 2 decimals is written back in the read format as "+1,25". A confirm
                // action and a key-down event follow.
                plugin.CameraRaw.SetValue("Exposure", 1.25f, 2, true);
                Assert.Equal("+1,25", sliders[2].Get("AXValue"));
                Assert.NotNull(MacHost.WaitFor("AXUIElementPerformAction", "AXConfirm"));
                Assert.NotNull(MacHost.WaitFor("CGEventPost", "KeyDown keycode=36"));
            });
        }

        [Fact]
        public void ToneCurveSliderIsNotFoundOnAPanelWithoutItsRun()
        {
            // A panel with three sliders: the run of four tone curve sliders is not there.
            const Int32 PhotoshopProcessId = 7302;
            // Only three fields, too few for the run of four the tone curve needs.
            var sliders = Enumerable.Range(0, 3)
                .Select(i => new AXElement("AXTextField", identifier: "check_box_3")
                    .Set("AXValue", "+0,50", settable: true)
                    .Set("AXFocused", false, settable: true))
                .ToArray();

            WithCameraRaw(this._nativeApi, PhotoshopProcessId, sliders, plugin =>
            {
                Assert.True(plugin.CameraRaw.IsOpen());
                Assert.Equal(0f, plugin.CameraRaw.GetValue("ToneCurveShadows"));

                // With no matching field, GetValue gives 0 and the write touches no field.
                plugin.CameraRaw.SetValue("ToneCurveShadows", 1.25f, 2, true);
                Assert.All(sliders, slider => Assert.Equal("+0,50", slider.Get("AXValue")));
            });
        }

        [Fact]
        public void CameraRawDialogWhoseFirstChildHasOneAttributeIsAdjusted()
        {
            // The dialog's first child, a title text, reports its identifier but no AXEnabled.
            const Int32 PhotoshopProcessId = 7321;
            // No AXFocused attribute here, unlike the first test's fields.
            var sliders = Enumerable.Range(0, 13)
                .Select(i => new AXElement("AXTextField", identifier: "check_box_3").Set("AXValue", "+0,50", settable: true))
                .ToArray();

            WithCameraRaw(this._nativeApi, PhotoshopProcessId, sliders, plugin =>
            {
                Assert.Equal(0.5f, plugin.CameraRaw.GetValue("Exposure"));
                // 0.5 + 0.25 = 0.75, within −5..5, written with 2 decimals as "+0,75".
                plugin.CameraRaw.ChangeValue("Exposure", 0.25f, -5, 5, 2, true);
                Assert.Equal("+0,75", sliders[2].Get("AXValue"));
            }, new AXElement("AXStaticText", identifier: "title_text"));
        }

        [Fact]
        public void CameraRawDeltaStartsFromAPercentValueAndLeavesAnUnreadableOne()
        {
            const Int32 PhotoshopProcessId = 7322;
            var sliders = Enumerable.Range(0, 13)
                .Select(i => new AXElement("AXTextField", identifier: "check_box_3")
                    .Set("AXValue", i == 3 ? "+20%" : i == 4 ? "" : "0", settable: true))
                .ToArray();

            WithCameraRaw(this._nativeApi, PhotoshopProcessId, sliders, plugin =>
            {
                // Contrast is shown as a percentage; Highlights shows no number that can be read.
                Assert.Equal(20f, plugin.CameraRaw.GetValue("Contrast"));
                // 20 read from "+20%", plus 1 is 21, written with 0 decimals as "+21" without the
                // percent sign.
                plugin.CameraRaw.ChangeValue("Contrast", 1, -100, 100, 0, true);
                Assert.Equal("+21", sliders[3].Get("AXValue"));

                plugin.CameraRaw.ChangeValue("Highlights", 1, -100, 100, 0, true);
                // An unreadable value is left as it was rather than overwritten.
                Assert.Equal("", sliders[4].Get("AXValue"));
            });
        }

        /// <summary>
        /// Photoshop runs with a Camera Raw dialog of these fields, and the Photoshop plugin example is loaded;
        /// the test runs on the plugin once it finds the dialog open (or has waited 5 s). A first child given
        /// comes before all the others.
        /// </summary>
        internal static void WithCameraRaw(INativeApi nativeApi, Int32 processId, IEnumerable<AXElement> fields, Action<PhotoshopExamplePlugin> test, AXElement firstChild = null)
        {
            var dialog = new AXElement("AXWindow", "Camera Raw");
            // A given first child comes before the scroll area and colour well, which come before
            // the fields.
            if (firstChild != null)
            {
                dialog.Add(firstChild);
            }

            dialog.Add(new AXElement("AXScrollArea", identifier: "AXScrollArea").Set("AXEnabled", true))
                .Add(new AXElement("AXColorWell", identifier: "AXColorWell").Set("AXEnabled", true));
            foreach (var field in fields)
            {
                dialog.Add(field);
            }

            MacAccessibility.AddApplication(processId, new AXElement("AXApplication", "Adobe Photoshop").Add(dialog));

            var plugin = (PhotoshopExamplePlugin)PluginLoader.CreatePlugin(typeof(PhotoshopExamplePlugin).Assembly, nativeApi);
            // Loading must succeed before the application is launched.
            Assert.True(plugin.TryLoad());
            var photoshop = NSWorkspace.SharedWorkspace.LaunchApplication(processId, "com.adobe.Photoshop", "Adobe Photoshop", "/Applications/Adobe Photoshop.app");
            try
            {
                // Up to 100 checks 50 ms apart, about 5 s. The body runs even if the dialog was
                // never seen open.
                for (var i = 0; i < 100 && !plugin.CameraRaw.IsOpen(); i++)
                {
                    Thread.Sleep(50);
                }

                test(plugin);
            }
            finally
            {
                // Runs whether the body passed or failed, so the next test starts without this
                // application or plugin.
                photoshop.Terminate();
                plugin.Unload();
            }
        }
    }
}
