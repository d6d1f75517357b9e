/*
 * Exercises the jobs of the macOS native layer through the NativeAppMac the collection fixture
 * started. Each test drives the MacFrameworks types (MacHost, NSWorkspace, CoreMidi,
 * SerialPortIOKit, NSEvent) or the helper's keys file, then reads back raised events, calls logged
 * by MacHost, or files written. Events are gathered in BlockingCollection queues and taken with
 * NativeAppMacFixture.Next, so a missing event fails after a timeout instead of hanging. The
 * Unicode recording and the system and USB listeners are stopped or disposed in finally blocks,
 * because the same started layer serves the rest of the collection. WriteWave, MakePng and
 * BigEndian build the sound, image and icns inputs in place.
 */
namespace Zalbevan.Tests.Native
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using AppKit;

    using MacFrameworks;

    using NativeInteropMac.IOKit;

    using Xunit;

    using Zalbevan.Midi;

    /// <summary>
    /// One job of the macOS native layer a test, through NativeAppMac as the service calls it; the
    /// effect is read from what the framework stand-ins kept, or from the files written.
    /// </summary>
    [Collection("Native layer")]
    public class NativeLayerJobTests
    {
        /// <summary>
        /// The one NativeAppMac the collection fixture started, shared with the rule tests; xUnit
        /// runs the tests of one collection one after another, so state left on it or on MacHost
        /// carries over to later tests.
        /// </summary>
        private readonly INativeApi _nativeApi;

        public NativeLayerJobTests(NativeAppMacFixture fixture) => this._nativeApi = fixture.NativeApi;

        [Fact]
        public void KeyMouseAndMediaKeysArePostedAsQuartzEvents()
        {
            var nativeMethods = this._nativeApi.GetNativeMethods();

            // Expected to post a key-down and a key-up for C, both carrying the Command flag; each
            // NotNull fails if no matching CGEventPost entry is logged.
            nativeMethods.SendKeyboardShortcut(VirtualKeyCode.C, ModifierKey.Command);
            Assert.NotNull(MacHost.WaitFor("CGEventPost", "KeyDown keycode=8 flags=0x100008"));
            Assert.NotNull(MacHost.WaitFor("CGEventPost", "KeyUp keycode=8 flags=0x100008"));

            // Gives the relative move a known start: 100 + 10 and 200 − 5 give the 110,195 in the
            // expected event.
            MacHost.MouseX = 100;
            MacHost.MouseY = 200;
            nativeMethods.MouseMove(10, -5);
            Assert.NotNull(MacHost.WaitFor("CGEventPost", "MouseMoved at 110,195"));
            // The double click happens where the pointer now is, so it relies on the move above
            // having been applied; only the up event with click count 2 is checked.
            nativeMethods.MouseDoubleClick(MouseButton.Right);
            Assert.NotNull(MacHost.WaitFor("CGEventPost", "RightMouseUp at 110,195 button=Right clicks=2"));

            // One media key is expected as two SystemDefined events that differ only in data1.
            nativeMethods.MediaPlayPause();
            Assert.NotNull(MacHost.WaitFor("CGEventPost", "SystemDefined subtype=8 data1=0x100A00"));
            Assert.NotNull(MacHost.WaitFor("CGEventPost", "SystemDefined subtype=8 data1=0x100B00"));
        }

        [Fact]
        public void ShortcutTypedWhileRecordingIsReportedWithItsName()
        {
            var keyboard = this._nativeApi.GetNativeKeyboard();
            var recorded = new BlockingCollection<NativeKeyboardShortcutEventArgs>();
            // Handlers add to a BlockingCollection so an event raised later, on whatever thread,
            // can be waited for with a timeout.
            keyboard.KeyboardShortcutRecorded += (sender, e) => recorded.Add(e);

            // Started before the key line is written, so the helper is watching the keyboard when
            // it reads the line.
            Assert.True(keyboard.StartKeyboardShortcutRecording());
            // The helper watches the keyboard now; the user presses C (macOS key code 8).
            NativeAppMacFixture.UserTypesKey(8, 0, "c", "U.S.");

            // Next waits up to 10 seconds and fails with the type's name if nothing arrives.
            var shortcut = NativeAppMacFixture.Next(recorded);
            Assert.Equal(VirtualKeyCode.C, shortcut.KeyboardKey.VirtualKeyCode);
            Assert.Equal("C", shortcut.DisplayName);
            // The layout name typed with the key, "U.S.", is expected back as the numeric id
            // 0x409, on the event and as the keyboard's active layout.
            Assert.Equal((UInt32)0x409, shortcut.KeyboardLayoutId);
            Assert.Equal(0x409, keyboard.GetActiveKeyboardLayout());
        }

        [Fact]
        public void CharacterTypedWhileRecordingIsReportedAndShortcutRecordingWaits()
        {
            var keyboard = this._nativeApi.GetNativeKeyboard();
            var characters = new BlockingCollection<Char>();
            keyboard.UnicodeCharacterRecorded += (sender, e) => characters.Add(e.UnicodeChar);

            // The finally block stops this recording so later tests on the shared layer can start
            // one.
            Assert.True(keyboard.StartUnicodeCharacterRecording());
            try
            {
                // One recording at a time.
                Assert.False(keyboard.StartKeyboardShortcutRecording());

                // Key code 9 with "v" should come back as the character itself.
                NativeAppMacFixture.UserTypesKey(9, 0, "v", "U.S.");
                Assert.Equal('v', NativeAppMacFixture.Next(characters));

                // The letter O and a plain period are text too.
                NativeAppMacFixture.UserTypesKey(31, 0, "o", "U.S.");
                // Both keys are written before either is taken, so the queue must keep their
                // order: 'o' first, then '.'.
                NativeAppMacFixture.UserTypesKey(47, 0, ".", "U.S.");
                Assert.Equal('o', NativeAppMacFixture.Next(characters));
                Assert.Equal('.', NativeAppMacFixture.Next(characters));
            }
            finally
            {
                // Stopping reports true here because a recording was running.
                Assert.True(keyboard.StopUnicodeCharacterRecording());
            }
        }

        [Fact]
        public void ApplicationLaunchActivationAndExitAreReported()
        {
            var processEvents = this._nativeApi.GetNativeProcessEvents();
            var events = new BlockingCollection<String>();
            processEvents.ProcessStarted += (sender, e) => events.Add($"started {e.Status} {e.ProcessName}");
            processEvents.ProcessActivated += (sender, e) => events.Add($"activated {e.Status} {e.ProcessName}");
            processEvents.ProcessExited += (sender, e) => events.Add($"exited {e.Status} {e.ProcessName}");

            // Launching is expected to raise both a start and an activation whose process name is
            // the bundle identifier, not the display name "Editor".
            var application = NSWorkspace.SharedWorkspace.LaunchApplication(4242, "com.example.editor", "Editor", "/Applications/Editor.app");
            // Both events are taken before checking, and checked with Contains, so they may arrive
            // in either order.
            var launched = new[] { NativeAppMacFixture.Next(events), NativeAppMacFixture.Next(events) };
            Assert.Contains("started Started com.example.editor", launched);
            Assert.Contains("activated Activated com.example.editor", launched);
            // The launched app must now also be the active process and be listed among running
            // applications with its display name.
            Assert.Equal("com.example.editor", this._nativeApi.GetNativeMethods().GetActiveProcessName());
            Assert.Contains(this._nativeApi.GetNativeMethods().GetRunningApplications(), a => a.BundleName == "com.example.editor" && a.DisplayName == "Editor");

            // It quits: the Finder comes to the front again.
            application.Terminate();
            // Again two events in either order: the exit and the Finder's activation.
            var quit = new[] { NativeAppMacFixture.Next(events), NativeAppMacFixture.Next(events) };
            Assert.Contains("exited Exited com.example.editor", quit);
            Assert.Contains("activated Activated com.apple.finder", quit);
        }

        [Fact]
        public void ApplicationIsDescribedFromItsBundleWithItsIcon()
        {
            // A fresh GUID in the identifier keeps this bundle id apart from any other used in the
            // run.
            var bundleId = "com.example.painter" + Guid.NewGuid().ToString("N");
            // The bundle sits in a temp folder of its own, which the finally block deletes with
            // both bundles in it.
            var bundlePath = Path.Combine(Path.GetTempPath(), $"zb-apps-{Guid.NewGuid():N}", "Painter.app");
            Directory.CreateDirectory(Path.Combine(bundlePath, "Contents", "Resources"));
            File.WriteAllText(Path.Combine(bundlePath, "Contents", "Info.plist"),
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict>" +
                $"<key>CFBundleIdentifier</key><string>{bundleId}</string><key>CFBundleShortVersionString</key><string>2.1</string>" +
                "<key>CFBundleName</key><string>Painter</string><key>CFBundleDisplayName</key><string>Painter</string><key>CFBundleIconFile</key><string>AppIcon</string></dict></plist>");
            // The icon is a 128-pixel green PNG wrapped in a minimal icns file: the "icns" header
            // with the big-endian total length, then one "ic07" entry with its own length and the
            // PNG bytes.
            var png = MakePng(SkiaSharp.SKColors.Green, 128);
            var icns = new List<Byte>();
            icns.AddRange("icns"u8.ToArray());
            // Both lengths count their 8-byte headers: for a 1000-byte PNG the file length is 8 +
            // 8 + 1000 = 1016 (00 00 03 F8) and the entry length 1008.
            icns.AddRange(BigEndian(8 + 8 + png.Length));
            icns.AddRange("ic07"u8.ToArray());
            icns.AddRange(BigEndian(8 + png.Length));
            icns.AddRange(png);
            File.WriteAllBytes(Path.Combine(bundlePath, "Contents", "Resources", "AppIcon.icns"), icns.ToArray());
            try
            {
                // Described from the bundle path alone: name and id from Info.plist, the icon from
                // the resource CFBundleIconFile names.
                var application = this._nativeApi.GetNativeMethods().GetNativeApplication(bundlePath);

                Assert.Equal("Painter", application.DisplayName);
                Assert.Equal(bundleId, application.GetProcessOrBundleName());
                Assert.Equal(bundlePath, application.ExecutablePath);
                // The icon comes back as image bytes with the PNG's 128-pixel width, and an
                // iconutil conversion to an iconset is expected to be launched on the way.
                Assert.True(BitmapImage.TryCreateFromArray(application.Icon, out var icon));
                Assert.Equal(128, icon.Width);
                Assert.NotNull(MacHost.WaitFor("NSTask.Launch", "iconutil -c iconset"));

                // A bundle without a display name goes by its name, not its version.
                var sculptorPath = Path.Combine(Path.GetDirectoryName(bundlePath), "Sculptor.app");
                Directory.CreateDirectory(Path.Combine(sculptorPath, "Contents"));
                File.WriteAllText(Path.Combine(sculptorPath, "Contents", "Info.plist"),
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict>" +
                    "<key>CFBundleIdentifier</key><string>com.example.sculptor</string><key>CFBundleShortVersionString</key><string>3.0</string>" +
                    "<key>CFBundleName</key><string>Sculptor</string></dict></plist>");
                // Only CFBundleName and CFBundleShortVersionString are set here, so "Sculptor"
                // rather than "3.0" shows which key the name falls back to.
                Assert.Equal("Sculptor", this._nativeApi.GetNativeMethods().GetNativeApplication(sculptorPath).DisplayName);
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(bundlePath), true);
            }
        }

        [Fact]
        public void ConfigurationWindowOpensTheConfigAppBundle()
        {
            // Opening the window is expected to launch a shell command, which the NSTask log
            // records.
            this._nativeApi.GetNativeGui().OpenConfigurationWindow();

            var launch = MacHost.WaitFor("NSTask.Launch", "Config.app");
            Assert.NotNull(launch);
            // Everything after " -c " in the logged detail is the command string; splitting it
            // into words checks that the space in the bundle name is quoted, giving open, the
            // relative bundle path and --args.
            var command = launch.Detail.Substring(launch.Detail.IndexOf(" -c ") + 4);
            Assert.Equal(new[] { "open", "./Zalbevan Config.app", "--args" }, IconUtil.SplitShellWords(command));
        }

        [Fact]
        public void ClipboardTextGoesThroughThePasteboard()
        {
            var nativeMethods = this._nativeApi.GetNativeMethods();

            // Set text must reach MacHost's pasteboard and read back; after a clear, reading gives
            // null.
            nativeMethods.ClipboardSetText("copied text");
            Assert.Equal("copied text", MacHost.PasteboardString);
            Assert.Equal("copied text", nativeMethods.ClipboardGetText());

            nativeMethods.ClipboardClear();
            Assert.Null(nativeMethods.ClipboardGetText());
        }

        [Fact]
        public void HostIdIsTheHashOfTheMachinesPlatformId()
        {
            // Expected id: SHA-256 over the ASCII bytes of MacHost.SystemId, as 64 lowercase hex
            // characters.
            var expected = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(MacHost.SystemId))).ToLowerInvariant();
            Assert.Equal(expected, this._nativeApi.GetNativeMethods().GetHostId());
            Assert.Equal(new Version(14, 5, 0), this._nativeApi.GetNativeMethods().GetOperatingSystemVersion());
        }

        [Fact]
        public void SleepWakeAndScreenLockAreReported()
        {
            var systemEvents = this._nativeApi.GetNativeSystemEvents();
            var events = new BlockingCollection<String>();
            // Power events map to suspended or resumed by IsSystemResumed, lock events to locked
            // or unlocked.
            systemEvents.SystemPowerModeChanged += (sender, e) => events.Add(e.IsSystemResumed ? "resumed" : "suspended");
            systemEvents.SystemLockChanged += (sender, e) => events.Add(e.IsSystemLocked ? "locked" : "unlocked");
            systemEvents.StartListening();
            try
            {
                NSWorkspace.Notifications.Post(NSWorkspace.Notifications.WillSleepName);
                Assert.Equal("suspended", NativeAppMacFixture.Next(events));
                NSWorkspace.Notifications.Post(NSWorkspace.Notifications.DidWakeName);
                Assert.Equal("resumed", NativeAppMacFixture.Next(events));
                // Screen lock arrives through the distributed notification centre, not the
                // workspace notifications used for sleep and wake.
                Foundation.NSDistributedNotificationCenter.DefaultCenter.PostNotificationName("com.apple.screenIsLocked");
                Assert.Equal("locked", NativeAppMacFixture.Next(events));

                // The service stops listening: nothing more is reported.
                systemEvents.StopListening();
                NSWorkspace.Notifications.Post(NSWorkspace.Notifications.WillSleepName);
                // Nothing taken within 300 ms shows no event fires after StopListening.
                Assert.False(events.TryTake(out _, 300));
            }
            finally
            {
                ((IDisposable)systemEvents).Dispose();
            }
        }

        [Fact]
        public void SystemEventsThatNeverListenedAreDisposed()
        {
            // Dispose on an instance that never listened must not throw; there is no other check.
            var systemEvents = this._nativeApi.GetNativeSystemEvents();
            ((IDisposable)systemEvents).Dispose();
        }

        [Fact]
        public void UsbSerialDevicePluggedInAndOutIsReported()
        {
            var usbEvents = this._nativeApi.GetNativeUsbEvents();
            var events = new BlockingCollection<String>();
            // Vendor and product ids print as four hex digits, so 0x046D and 0xC232 give
            // 046D:C232.
            usbEvents.DeviceConnected += (deviceId, vid, pid) => events.Add($"connected {deviceId} {vid:X4}:{pid:X4}");
            usbEvents.DeviceDisconnected += (deviceId, vid, pid) => events.Add($"disconnected {deviceId}");
            usbEvents.StartListening();
            // Plug is given this temp file as the target of the port path; the finally block
            // deletes it.
            var portTarget = Path.GetTempFileName();
            try
            {
                SerialPortIOKit.Plug("zb-test-serial", 0x046D, 0xC232, "/dev/cu.usbmodemZBTEST1", portTarget);
                Assert.Equal("connected zb-test-serial 046D:C232", NativeAppMacFixture.Next(events));
                // While plugged in, the device is also listed with its port name and product id.
                Assert.Contains(usbEvents.GetSerialUsbDevices(), d => d.SerialPortName == "/dev/cu.usbmodemZBTEST1" && d.Pid == 0xC232);

                SerialPortIOKit.Unplug("zb-test-serial");
                Assert.Equal("disconnected zb-test-serial", NativeAppMacFixture.Next(events));
            }
            finally
            {
                usbEvents.Dispose();
                File.Delete(portTarget);
            }
        }

        [Fact]
        public void MidiDeviceIsFoundAndExchangesShortAndSysExMessages()
        {
            // The finally block removes this device so it doesn't linger for later MIDI tests.
            var device = CoreMidi.Midi.AddDevice("Zalbevan Live");
            try
            {
                var devices = this._nativeApi.GetZalbevanMidiDevices();
                // The only device added is expected at the same index for input and output, and
                // that index opens both directions.
                var index = devices.GetFirstInputDeviceIndex();
                Assert.Equal(index, devices.GetFirstOutputDeviceIndex());
                Assert.Contains("Zalbevan Live", devices.GetInputDeviceNames());

                using (var midiDevice = this._nativeApi.GetMidiDevice())
                {
                    var received = new BlockingCollection<String>();
                    // Short and SysEx messages come through separate events; a prefix keeps them
                    // apart in one queue.
                    midiDevice.ShortMessageReceived += (sender, e) => received.Add("short " + BitConverter.ToString(e.Data));
                    midiDevice.LongMessageReceived += (sender, e) => received.Add("sysex " + BitConverter.ToString(e.Data));
                    midiDevice.Open(index, index);

                    // Sent bytes are expected unchanged in the MIDISend log for the device,
                    // written as dash-separated hex.
                    midiDevice.SendShortMessage(new Byte[] { 0xE7, 0xEB, 0x01 });
                    Assert.NotNull(MacHost.WaitFor("MIDISend", "Zalbevan Live: E7-EB-01"));

                    // Receive feeds bytes in as if the device sent them: three bytes come out as
                    // one short message, an F0…F7 block as one SysEx message with both framing
                    // bytes kept.
                    device.Source.Receive(new Byte[] { 0x90, 0x3C, 0x7F });
                    Assert.Equal("short 90-3C-7F", NativeAppMacFixture.Next(received));
                    device.Source.Receive(new Byte[] { 0xF0, 0x00, 0x01, 0xF7 });
                    Assert.Equal("sysex F0-00-01-F7", NativeAppMacFixture.Next(received));
                }
            }
            finally
            {
                CoreMidi.Midi.RemoveDevice(device);
            }
        }

        [Fact]
        public void OverlayIsShownPaintedAndHidden()
        {
            var overlay = this._nativeApi.GetNativeOverlay();
            Assert.NotNull(overlay);
            var icon = MakePng(SkiaSharp.SKColors.Red);
            // Create takes a list of PNG images, here one blue square; the red PNG is the icon
            // passed to Show.
            overlay.Create(new List<Byte[]> { MakePng(SkiaSharp.SKColors.Blue) }, null);

            overlay.Show("Volume", icon, "50 %", 0);
            // Centred near the bottom of the 1440x900 point screen, its 320x72 points painted at the screen's scale 2.
            Assert.NotNull(MacHost.WaitFor("NSWindow.OrderFront", "OverlayPanel at 560,144 size 320x72"));
            // x = (1440 − 320) / 2 = 560 centres the window; the painted size doubles the point
            // size, 320 × 2 by 72 × 2 = 640x144.
            Assert.NotNull(MacHost.WaitFor("SKCanvasView.Paint", "640x144"));

            overlay.Hide();
            Assert.NotNull(MacHost.WaitFor("NSWindow.OrderOut", "OverlayPanel"));
        }

        [Fact]
        public void SoundIsPlayedAndItsEndReported()
        {
            var wavePath = Path.Combine(Path.GetTempPath(), $"zb-sound-{Guid.NewGuid():N}.wav");
            // 0.2 seconds ends well inside Next's 10-second wait, so the natural end can be
            // awaited.
            WriteWave(wavePath, 0.2);
            try
            {
                using (var player = this._nativeApi.CreateNativeSoundPlayer())
                {
                    var stopped = new BlockingCollection<Object>();
                    // The Tag set here is what PlaybackStopped hands back, so receiving "beep"
                    // ties the event to this player.
                    player.Tag = "beep";
                    player.PlaybackStopped += (sender, e) => stopped.Add(e.Tag);
                    Assert.True(player.Load(wavePath));

                    Assert.True(player.Play(0.5f, null));
                    // Right after Play the state is Playing; after the end is reported it must be
                    // Stopped.
                    Assert.Equal(NativeSoundPlayerPlaybackState.Playing, player.GetPlaybackState());
                    Assert.NotNull(MacHost.WaitFor("AVAudioPlayer.Play", Path.GetFileName(wavePath)));
                    Assert.Equal("beep", NativeAppMacFixture.Next(stopped));
                    Assert.Equal(NativeSoundPlayerPlaybackState.Stopped, player.GetPlaybackState());
                }
            }
            finally
            {
                File.Delete(wavePath);
            }
        }

        /// <summary>
        /// Through the service's configuration API, on a service whose user has a home folder of the test's own (the
        /// launch agent goes into the home's Library/LaunchAgents).
        /// </summary>
        [Fact]
        public void AutostartWritesAndRemovesTheLaunchAgent()
        {
            // Eight hex characters of a GUID make the folder unique; the service gets it as its
            // root and a HOME inside it, so the launch agent is written under the test's own home.
            var root = Path.Combine(Path.GetTempPath(), "zb-autostart-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var plistPath = Path.Combine(root, "home", "Library", "LaunchAgents", "com.garlanix.pluginservice.launch.plist");
            Directory.CreateDirectory(Path.Combine(root, "home"));
            using (var service = new ConfigApi.ConfigApiService(root, new Dictionary<String, String> { ["HOME"] = Path.Combine(root, "home") }) { KeepFiles = false })
            {
                // Off at first, in a home where no plist has been written yet.
                Assert.False((Boolean)service.Call("getServiceState")["ServiceAutoStartupEnabled"]);

                service.Call("enableServiceAutoStartup", new { enable = true });
                Assert.True((Boolean)service.Call("getServiceState")["ServiceAutoStartupEnabled"]);
                // The written plist must name the service app bundle and have its placeholder path
                // replaced.
                var plist = File.ReadAllText(plistPath);
                Assert.Contains(Path.Combine("Zalbevan Service", "Zalbevan Service.app"), plist);
                Assert.DoesNotContain("##TARGET-PROCESS-PATH##", plist);

                service.Call("enableServiceAutoStartup", new { enable = false });
                // Disabling removes the plist file itself.
                Assert.False(File.Exists(plistPath));
            }
        }

        [Fact]
        public void BlockAdjustmentFollowsTheDraggedPointer()
        {
            var block = this._nativeApi.GetNativeBlock();
            var events = new BlockingCollection<String>();
            block.AdjustmentStarted += (sender, e) => events.Add($"started {e.DeviceId} {e.ControlId}");
            block.AdjustmentChanged += (sender, e) => events.Add($"changed {e.DY}");
            block.AdjustmentStopped += (sender, e) => events.Add($"stopped {e.ControlId}");

            // Starting reports the device and control ids back; the drag's vertical offset arrives
            // as DY, and release ends it with the same control id.
            block.StartAdjustment("block-1", 3);
            Assert.Equal("started block-1 3", NativeAppMacFixture.Next(events));
            NSEvent.UserDragsMouse(-4);
            Assert.Equal("changed -4", NativeAppMacFixture.Next(events));
            NSEvent.UserReleasesMouse();
            Assert.Equal("stopped 3", NativeAppMacFixture.Next(events));
        }

        /// <summary>
        /// Four bytes, most significant first: 1016 gives 00 00 03 F8.
        /// </summary>
        private static Byte[] BigEndian(Int32 value) => new[] { (Byte)(value >> 24), (Byte)(value >> 16), (Byte)(value >> 8), (Byte)value };

        /// <summary>
        /// Encodes a solid square of the given colour and size as PNG at quality 100 and returns
        /// its bytes.
        /// </summary>
        private static Byte[] MakePng(SkiaSharp.SKColor color, Int32 size = 16)
        {
            using (var bitmap = new SkiaSharp.SKBitmap(size, size))
            {
                bitmap.Erase(color);
                using (var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                {
                    return data.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes a WAV with a 44-byte header: 8000 Hz, mono, 8-bit PCM, with zero bytes as
        /// samples.
        /// </summary>
        internal static void WriteWave(String path, Double seconds)
        {
            const Int32 SampleRate = 8000;
            // One byte per sample: 0.2 s gives 1600 samples and 1600 data bytes.
            var samples = (Int32)(SampleRate * seconds);
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write("RIFF"u8.ToArray());
                // The RIFF size is the file length minus 8: 36 header bytes after it plus the
                // data, 36 + 1600 = 1636 for 0.2 s.
                writer.Write(36 + samples);
                writer.Write("WAVEfmt "u8.ToArray());
                // A 16-byte fmt chunk: format 1 (PCM), 1 channel, the sample rate, then the byte
                // rate, equal to the sample rate at one byte per frame.
                writer.Write(16);
                writer.Write((Int16)1);
                writer.Write((Int16)1);
                writer.Write(SampleRate);
                writer.Write(SampleRate);
                // Block align 1 and 8 bits per sample match one mono byte per frame.
                writer.Write((Int16)1);
                writer.Write((Int16)8);
                writer.Write("data"u8.ToArray());
                writer.Write(samples);
                writer.Write(new Byte[samples]);
            }
        }
    }
}
