namespace Zalbevan.Tests.Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using MacFrameworks;

    using Xunit;

    using global::EvteFen.Devices.Zalbevan7Devices;

    /// <summary>
    /// A device as the running service drives it: the extended family's stand-in device (Agent3) is
    /// found and gets a device state, a key given an action is rendered to the device's screen, and
    /// a press on that key runs the action down to the native layer.
    /// </summary>
    [Collection(nameof(Zalbevan.Tests.Service.ServiceStartTests))]
    public class DeviceServiceTests
    {
        [Fact]
        public void TheServiceRendersTheDevicesPageAndAPressRunsTheKeysAction()
        {
            var agentDirectory = Path.Combine(Helpers.GetZalbevanTempDirectory(), "Zalbevan7Agent");
            var imagesFile = Path.Combine(agentDirectory, "out", "images");
            IoHelpers.DeleteFile(imagesFile);
            var recorded = new BlockingCollection<MacHostEntry>();
            Action<MacHostEntry> record = recorded.Add;
            MacHost.Recorded += record;
            try
            {
                Service.ServiceStartTests.RunService(service =>
                {
                    DeviceState70 deviceState = null;
                    Assert.True(SpinWait.SpinUntil(() => (deviceState = service.StateManager.GetDeviceStates().OfType<DeviceState70>().FirstOrDefault()) != null, TimeSpan.FromSeconds(20)), "no device state");
                    var device = service.Zalbevan7DeviceManager.GetDevices().OfType<Zalbevan70Device>().Single();
                    Assert.True(SpinWait.SpinUntil(() => deviceState.ProfileState7 != null && device.IsStreaming(), TimeSpan.FromSeconds(10)), "device not streaming");

                    // With nothing assigned, the keys are drawn with the no-mapping image.
                    Assert.True(deviceState.ProfileState7.TryGetPage(ProfileLayoutWorkspace7PageType.Touch, out var page));
                    Assert.True(page.SetActionName(0, DeviceControlActionType.Button, null));
                    var imagesBefore = File.Exists(imagesFile) ? Int32.Parse(File.ReadAllText(imagesFile)) : 0;
                    service.StateManager.RedrawDevices(DeviceType.Zalbevan70);
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(imagesFile) && Int32.Parse(File.ReadAllText(imagesFile)) > imagesBefore, TimeSpan.FromSeconds(10)), "no image of the unassigned keys sent");

                    // Key 1 (control 0) gets the play/pause command; its image reaches the device.
                    imagesBefore = Int32.Parse(File.ReadAllText(imagesFile));
                    Assert.True(page.SetActionName(0, DeviceControlActionType.Button, "DefaultMac___playpause"));
                    service.StateManager.RedrawDevices(DeviceType.Zalbevan70);
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(imagesFile) && Int32.Parse(File.ReadAllText(imagesFile)) > imagesBefore, TimeSpan.FromSeconds(10)), "no image sent");

                    // A new icon of the key's action, green with a red "Play", is shown on the key (x 2..118 of the screen) without a press.
                    Assert.True(deviceState.ApplicationProfile.SetActionIcon("DefaultMac___playpause", global::EvteFen.ActionIcon.Create("Play", new BitmapColor(255, 0, 0), new BitmapColor(0, 255, 0))));
                    Assert.True(SpinWait.SpinUntil(() => ScreenPixel(Path.Combine(agentDirectory, "out", "screen.png"), 10, 10) == SkiaSharp.SKColors.Lime, TimeSpan.FromSeconds(10)), "the new icon is not shown");

                    File.WriteAllText(Path.Combine(agentDirectory, "in", "press-1"), "");
                    // The play key (NX_KEYTYPE_PLAY, 16) posted as a system-defined media key event.
                    Assert.NotNull(Plugins.DefaultPluginTests.WaitForNew(recorded, "CGEventPost", "data1=0x10"));

                    // Key 1 as the volume adjustment used as a command: its press opens the adjustment's keys on the device.
                    Assert.True(page.SetActionName(0, DeviceControlActionType.Button, global::EvteFen.ServiceHelpers.CreateAdjustmentAsCommandActionName("DefaultMac___volume")));
                    File.WriteAllText(Path.Combine(agentDirectory, "in", "press-1"), "");
                    Assert.True(SpinWait.SpinUntil(() => deviceState.ProfileState7 is ProfileState70AdjustmentAsCommand, TimeSpan.FromSeconds(10)), "the adjustment's keys are not shown");
                    // They are drawn as what they do: the adjustment's name, '-' (flat), '+' (as wide as high) and, volume having no reset, an empty key.
                    var screenFile = Path.Combine(agentDirectory, "out", "screen.png");
                    SkiaSharp.SKRectI[] faces = null;
                    Assert.True(SpinWait.SpinUntil(() => (faces = ScreenFaces(screenFile)) is [{ Width: > 30 }, { Width: > 3, Height: < 5 }, { Width: > 3 } plus, { IsEmpty: true }] && Math.Abs(plus.Width - plus.Height) < 3, TimeSpan.FromSeconds(10)), "the adjustment's keys show " + String.Join(" ", faces ?? []));

                    // Its step-forward key (3) turns the volume up (NX_KEYTYPE_SOUND_UP, 0), its step-back key (2) down (NX_KEYTYPE_SOUND_DOWN, 1),
                    // and its exit key (5) brings the page back.
                    File.WriteAllText(Path.Combine(agentDirectory, "in", "press-3"), "");
                    Assert.NotNull(Plugins.DefaultPluginTests.WaitForNew(recorded, "CGEventPost", "data1=0xA00"));
                    File.WriteAllText(Path.Combine(agentDirectory, "in", "press-2"), "");
                    Assert.NotNull(Plugins.DefaultPluginTests.WaitForNew(recorded, "CGEventPost", "data1=0x10A00"));
                    File.WriteAllText(Path.Combine(agentDirectory, "in", "press-5"), "");
                    Assert.True(SpinWait.SpinUntil(() => deviceState.ProfileState7 is not ProfileState70AdjustmentAsCommand, TimeSpan.FromSeconds(10)), "the page is not back");
                    // The page comes back with the adjustment's name on its key.
                    Assert.True(SpinWait.SpinUntil(() => (faces = ScreenFaces(screenFile)) is [{ Width: > 30 }, { IsEmpty: true }, { IsEmpty: true }, { IsEmpty: true }], TimeSpan.FromSeconds(10)), "the page's keys show " + String.Join(" ", faces ?? []));
                });
            }
            finally
            {
                MacHost.Recorded -= record;
            }
        }

        /// <summary>The colour of a pixel of the device's screen as the stand-in wrote it last (none while it writes it).</summary>
        private static SkiaSharp.SKColor? ScreenPixel(String screenFile, Int32 x, Int32 y)
        {
            using (var screen = File.Exists(screenFile) ? SkiaSharp.SKBitmap.Decode(screenFile) : null)
            {
                return screen?.GetPixel(x, y);
            }
        }

        /// <summary>The bounds of the white of each of the four screen keys (120 pixels wide) as the stand-in wrote the screen last (none while it writes it).</summary>
        private static SkiaSharp.SKRectI[] ScreenFaces(String screenFile)
        {
            using (var screen = File.Exists(screenFile) ? SkiaSharp.SKBitmap.Decode(screenFile) : null)
            {
                return screen == null ? null : Enumerable.Range(0, 4).Select(key =>
                {
                    var white = (from x in Enumerable.Range(key * 120, 120) from y in Enumerable.Range(0, screen.Height) where screen.GetPixel(x, y).Red > 128 && screen.GetPixel(x, y).Blue > 128 select (x, y)).ToList();
                    return white.Count == 0 ? SkiaSharp.SKRectI.Empty : new SkiaSharp.SKRectI(white.Min(p => p.x), white.Min(p => p.y), white.Max(p => p.x) + 1, white.Max(p => p.y) + 1);
                }).ToArray();
            }
        }

        /// <summary>
        /// A device that comes up in its firmware-update (DFU) mode, as an interrupted update leaves
        /// it, is taken out of that mode by the service's device state, and then streams (the
        /// stand-in streams nothing while in DFU mode).
        /// </summary>
        [Fact]
        public void ADeviceFoundInItsFirmwareUpdateModeIsTakenOutOfItAndStreams()
        {
            var dfuFile = Path.Combine(Helpers.GetZalbevanTempDirectory(), "Zalbevan7Agent", "in", "dfu");
            Directory.CreateDirectory(Path.GetDirectoryName(dfuFile));
            File.WriteAllText(dfuFile, "");
            try
            {
                Service.ServiceStartTests.RunService(service =>
                {
                    Assert.True(SpinWait.SpinUntil(() => service.StateManager.GetDeviceStates().OfType<DeviceState70>().Any(), TimeSpan.FromSeconds(20)), "no device state");
                    Assert.False(File.Exists(dfuFile), "the device did not come up in DFU mode");
                    var device = service.Zalbevan7DeviceManager.GetDevices().OfType<Zalbevan70Device>().Single();
                    Assert.True(SpinWait.SpinUntil(device.IsStreaming, TimeSpan.FromSeconds(10)), $"device not streaming: {device.DeviceState}");
                });
            }
            finally
            {
                IoHelpers.DeleteFile(dfuFile);
            }
        }
    }
}
