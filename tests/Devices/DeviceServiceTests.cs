namespace Zalbevan.Tests.Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using AppKit;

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

                    // A virtual plugin's adjustment with a parameter (Zoom) and a reset: its reset key reads the reset as listed, "Zoom" as key 1.
                    using var api = new ConfigApi.ConfigApiService(Int32.Parse(File.ReadAllText(global::EvteFen.ZalbevanWebSocketServer.GetPortFileName()).Trim()));
                    api.Call("installPluginFromFile", new { fileName = PluginJobs.PluginPackageFile.CreateVirtual(Helpers.GetZalbevanDataDirectory(), "ZbDevices") });
                    api.WaitUntil(() => !(Boolean)api.Send("getPluginActions", new { pluginName = "ZbDevices" })["Failed"], "the virtual plugin's actions are listed");
                    Assert.True(page.SetActionName(0, DeviceControlActionType.Button, global::EvteFen.ServiceHelpers.CreateAdjustmentAsCommandActionName("ZbDevices___DynamicAdjustment___Zoom")));
                    File.WriteAllText(Path.Combine(agentDirectory, "in", "press-1"), "");
                    Assert.True(SpinWait.SpinUntil(() => (faces = ScreenFaces(screenFile)) is [{ Width: > 30 } zoom, _, _, { } reset] && reset.Size == zoom.Size, TimeSpan.FromSeconds(10)), "the adjustment's keys show " + String.Join(" ", faces ?? []));
                    File.WriteAllText(Path.Combine(agentDirectory, "in", "press-5"), "");
                    Assert.True(SpinWait.SpinUntil(() => deviceState.ProfileState7 is not ProfileState70AdjustmentAsCommand, TimeSpan.FromSeconds(10)), "the page is not back");

                    // The generic actions on the keys. Key 1 (green) changes to a second page, whose key 1 (the previous page, blue) brings page 1 back.
                    void Press(Int32 key) => File.WriteAllText(Path.Combine(agentDirectory, "in", $"press-{key}"), "");
                    String Generic(String action, String parameter = null) => ActionString.ToString(GenericActions.PluginName, action, parameter);
                    var profileState = deviceState.ProfileState7;
                    var page2 = ((ProfileLayout7)deviceState.ApplicationProfile.Layout).CreatePage(profileState.ModeName, profileState.WorkspaceName, ProfileLayoutWorkspace7PageType.Touch, "Page 2");
                    foreach (var (key, onPage, color) in new[] { (Generic(GenericActions.PageChangeName, $"{profileState.ModeName}/{profileState.WorkspaceName}/{page2.Name}"), page, new BitmapColor(0, 255, 0)), (Generic(CommonStrings.GenericPageActionGoToPreviousPage), page2, new BitmapColor(0, 0, 255)) })
                    {
                        Assert.True(onPage.SetActionName(0, DeviceControlActionType.Button, key));
                        Assert.True(deviceState.ApplicationProfile.SetActionIcon(key, global::EvteFen.ActionIcon.Create("Go", new BitmapColor(255, 0, 0), color)));
                    }

                    foreach (var face in new[] { SkiaSharp.SKColors.Blue, SkiaSharp.SKColors.Lime })
                    {
                        Press(1);
                        Assert.True(SpinWait.SpinUntil(() => ScreenPixel(screenFile, 10, 10) == face, TimeSpan.FromSeconds(10)), $"the page of key 1 {face} is not shown");
                    }

                    // A macro of volume up, the offered pause of 300 ms and play: play is posted at least 300 ms after the press.
                    var macro = new global::EvteFen.ApplicationProfileMacroCommand { Actions = { "DefaultMac___volup", Generic(GenericActions.CommandPauseName, "300"), "DefaultMac___playpause" } };
                    deviceState.ApplicationProfile.InsertMacroAction(macro, "Macros");
                    Assert.True(page.SetActionName(1, DeviceControlActionType.Button, macro.GetActionName()));
                    var pressed = TimeSpan.Parse(DateTime.Now.ToString("HH:mm:ss.fff"));
                    Press(2);
                    Assert.NotNull(Plugins.DefaultPluginTests.WaitForNew(recorded, "CGEventPost", "data1=0x100A00"));
                    var played = File.ReadAllLines(Path.Combine(Helpers.GetZalbevanTempDirectory(), "MacHost.record")).Last(line => line.Contains("data1=0x100A00 "));
                    Assert.True(TimeSpan.Parse(played.Substring(0, 12)) - pressed >= TimeSpan.FromMilliseconds(300), "no pause");

                    // A multi-state macro's key shows its next state's image (red, blue) after each press.
                    var toggle = new global::EvteFen.ApplicationProfileMacroMultiCommand { DisplayName = "Toggle", States = { new() { Name = "one", Actions = { "DefaultMac___volup" } }, new() { Name = "two", Actions = { "DefaultMac___volup" } } } };
                    deviceState.ApplicationProfile.InsertMacroAction(toggle, "Macros");
                    var toggleKey = toggle.GetActionName();
                    Assert.True(page.SetActionName(1, DeviceControlActionType.Button, toggleKey));
                    foreach (var (state, color) in new[] { ("one", new BitmapColor(255, 0, 0)), ("two", new BitmapColor(0, 0, 255)) })
                    {
                        using var builder = new BitmapBuilder(90, 90);
                        builder.Clear(color);
                        Assert.True(deviceState.ApplicationProfile.SetActionImage(toggleKey, state, builder.ToImage()));
                    }

                    service.StateManager.RedrawDevices(DeviceType.Zalbevan70);
                    Assert.True(SpinWait.SpinUntil(() => ScreenPixel(screenFile, 130, 10) == SkiaSharp.SKColors.Red, TimeSpan.FromSeconds(10)), "the macro's key does not show its first state");
                    foreach (var face in new[] { SkiaSharp.SKColors.Blue, SkiaSharp.SKColors.Red })
                    {
                        Press(2);
                        Assert.True(SpinWait.SpinUntil(() => ScreenPixel(screenFile, 130, 10) == face, TimeSpan.FromSeconds(10)), $"the macro's key does not show {face}");
                    }

                    // The profile-mode key makes the mode current (the generic plugin given one here).
                    var generic = service.PluginManager.GetPlugin(GenericActions.PluginName);
                    generic.SetModes(new[] { new PluginMode(GenericActions.PluginName, "Other", "Other", null, false) });
                    Assert.True(page.SetActionName(1, DeviceControlActionType.Button, Generic(CommonStrings.GenericProfileModeAction, "Other")));
                    Press(2);
                    Assert.True(SpinWait.SpinUntil(() => generic.CurrentModeOrSubmode?.Name == "Other", TimeSpan.FromSeconds(10)), "the profile mode is not set");

                    // The lock/unlock key (2) locks the application, which Back (key 3) unlocks; locked again, an application
                    // brought to the front doesn't switch the device, and a second press unlocks, so that the device follows it.
                    api.Call("createNewApplicationProfile", new { deviceType = "Zalbevan70", processOrBundleName = "com.example.zb7.editor", applicationDisplayName = "Editor", profileDisplayName = "Editor" });
                    Assert.True(page.SetActionName(1, DeviceControlActionType.Button, Generic(CommonStrings.GenericLockUnlockActionName)));
                    Assert.True(page.SetActionName(2, DeviceControlActionType.Button, Generic(CommonStrings.GenericPageActionBack)));
                    var application = deviceState.Application.Name;
                    Press(2);
                    api.WaitUntil(() => (String)api.Call("getServiceState")["LockedApplications"]["Zalbevan70"] == application, "the application is not locked", 10);
                    Press(3);
                    api.WaitUntil(() => !api.Call("getServiceState")["LockedApplications"].HasValues, "Back does not unlock", 10);
                    Press(2);
                    api.WaitUntil(() => api.Call("getServiceState")["LockedApplications"].HasValues, "the application is not locked again", 10);
                    var editor = NSWorkspace.SharedWorkspace.LaunchApplication(4712, "com.example.zb7.editor", "Editor", "/Applications/Editor.app");
                    try
                    {
                        api.WaitUntil(() => (String)api.Call("getServiceState")["CurrentApplications"]["Zalbevan70"] == "com.example.zb7.editor", "the editor is not in front", 10);
                        Assert.Equal(application, deviceState.Application.Name);
                        Press(2);
                        Assert.True(SpinWait.SpinUntil(() => deviceState.Application.Name == "com.example.zb7.editor", TimeSpan.FromSeconds(10)), "not unlocked");
                    }
                    finally
                    {
                        editor.Terminate();
                    }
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
