/*
 * Checks edge cases of the same shared native layer: how incoming MIDI bytes are split and which
 * are dropped, that releasing all modifiers lets a modifier be pressed again, the sound player's
 * pause, resume, stop and replace states, and how Camera Raw reading behaves on other panels or
 * without accessibility trust. Camera Raw cases run through
 * CameraRawAccessibilityTests.WithCameraRaw with AXElement lists built in the test, and the trust
 * flag changed on MacHost is put back in a finally block.
 */
namespace Zalbevan.Tests.Native
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using MacFrameworks;

    using Xunit;

    /// <summary>
    /// The rules and error paths the native layer's jobs rest on.
    /// </summary>
    [Collection("Native layer")]
    public class NativeLayerRuleTests
    {
        /// <summary>
        /// The same NativeAppMac as the job tests; sharing the collection keeps these tests from
        /// running alongside them.
        /// </summary>
        private readonly INativeApi _nativeApi;

        public NativeLayerRuleTests(NativeAppMacFixture fixture) => this._nativeApi = fixture.NativeApi;

        [Fact]
        public void MidiPacketIsSplitIntoShortMessagesAndBrokenSysExIsDropped()
        {
            var device = CoreMidi.Midi.AddDevice("Zalbevan CT");
            try
            {
                var index = this._nativeApi.GetZalbevanMidiDevices().GetFirstInputDeviceIndex();
                using (var midiDevice = this._nativeApi.GetMidiDevice())
                {
                    var received = new BlockingCollection<String>();
                    midiDevice.ShortMessageReceived += (sender, e) => received.Add(BitConverter.ToString(e.Data));
                    midiDevice.LongMessageReceived += (sender, e) => received.Add("sysex " + BitConverter.ToString(e.Data));
                    midiDevice.Open(index, index);

                    // Two short messages and a stray byte in one packet; then a SysEx without its end.
                    device.Source.Receive(new Byte[] { 0x90, 0x3C, 0x7F, 0x80, 0x3C, 0x00, 0x01 });
                    // Four bytes starting F0 with no F7 never finish a SysEx message, so nothing
                    // is raised for them.
                    device.Source.Receive(new Byte[] { 0xF0, 0x00, 0x01, 0x02 });
                    // Sent last, so the empty 200 ms wait after taking it covers the stray byte
                    // and the broken SysEx.
                    device.Source.Receive(new Byte[] { 0xB0, 0x07, 0x40 });

                    // The first packet's seven bytes give 90-3C-7F and 80-3C-00; the seventh, 01,
                    // makes no full message and is dropped.
                    Assert.Equal("90-3C-7F", NativeAppMacFixture.Next(received));
                    Assert.Equal("80-3C-00", NativeAppMacFixture.Next(received));
                    Assert.Equal("B0-07-40", NativeAppMacFixture.Next(received));
                    Assert.False(received.TryTake(out _, 200));
                }
            }
            finally
            {
                CoreMidi.Midi.RemoveDevice(device);
            }
        }

        [Fact]
        public void ModifierReleasedWithAllOthersCanBePressedAgain()
        {
            // Cast to the Mac class to call SendKeyboardEvent and ReleaseAllModKeyPresses
            // directly.
            var nativeMethods = (BeldaZo.Native.NativeMethodsMac)this._nativeApi.GetNativeMethods();
            const String OptionDown = "tell application \"System Events\" to key option down";
            // Counts option-down scripts already logged, since the log holds entries from earlier
            // tests.
            var before = MacHost.Find("NSAppleScript.Execute").Count(e => e.Detail == OptionDown);

            // Press, release all, press again: if the release did not clear the held state, the
            // second press would send no script and the count would rise by one instead of two.
            nativeMethods.SendKeyboardEvent(true, VirtualKeyCode.RightMenu);
            nativeMethods.ReleaseAllModKeyPresses();
            nativeMethods.SendKeyboardEvent(true, VirtualKeyCode.RightMenu);
            nativeMethods.SendKeyboardEvent(false, VirtualKeyCode.RightMenu);

            Assert.Equal(before + 2, MacHost.Find("NSAppleScript.Execute").Count(e => e.Detail == OptionDown));
        }

        [Fact]
        public void PausedSoundResumesAndStoppedSoundReportsNoEnd()
        {
            var wavePath = Path.Combine(Path.GetTempPath(), $"zb-sound-{Guid.NewGuid():N}.wav");
            // One second long, so a pause after 50 ms catches it mid-play and the 1200 ms wait
            // below outlasts it.
            NativeLayerJobTests.WriteWave(wavePath, 1);
            try
            {
                using (var player = this._nativeApi.CreateNativeSoundPlayer())
                {
                    var stopped = new BlockingCollection<Object>();
                    player.PlaybackStopped += (sender, e) => stopped.Add(e.Tag);
                    // Pause fails with nothing loaded.
                    Assert.False(player.Pause());
                    Assert.True(player.Load(wavePath));
                    Assert.True(player.Play());
                    Thread.Sleep(50);

                    Assert.True(player.Pause());
                    Assert.Equal(NativeSoundPlayerPlaybackState.Paused, player.GetPlaybackState());
                    // A second Pause on a paused player returns false.
                    Assert.False(player.Pause());
                    Assert.True(player.Resume());
                    Assert.Equal(NativeSoundPlayerPlaybackState.Playing, player.GetPlaybackState());

                    // Stop ends playback without a PlaybackStopped event; the final wait checks
                    // that.
                    Assert.True(player.Stop());
                    Assert.Equal(NativeSoundPlayerPlaybackState.Stopped, player.GetPlaybackState());

                    // A sound loaded while one plays replaces it: the first one stops and reports no end either.
                    Assert.True(player.Play());
                    Assert.True(player.Load(wavePath));
                    Assert.Equal(NativeSoundPlayerPlaybackState.Stopped, player.GetPlaybackState());
                    // 1200 ms is longer than the one-second sound, so a natural end of either play
                    // would have been reported by now.
                    Assert.False(stopped.TryTake(out _, 1200));
                }
            }
            finally
            {
                File.Delete(wavePath);
            }
        }

        [Fact]
        public void CameraRawOffItsBasicPanelOrUntrustedGivesNoValueAndTellsTheUser()
        {
            // The dialog shows another panel: fewer slider fields than the basic panel's 13.
            var fields = Enumerable.Range(0, 5)
                .Select(i => new AXElement("AXTextField", identifier: "check_box_3").Set("AXValue", "10", settable: true))
                .Append(new AXElement("AXButton", identifier: "done_button"));
            try
            {
                // The same fields last in the dialog.
                CameraRawAccessibilityTests.WithCameraRaw(this._nativeApi, 7304, fields.SkipLast(1), plugin => Assert.Equal(0f, plugin.CameraRaw.GetValue("Exposure")));

                // The full list ends in the done button; five text fields instead of the basic
                // panel's 13 make Exposure read 0 and notify the user to go to the Basic panel.
                CameraRawAccessibilityTests.WithCameraRaw(this._nativeApi, 7302, fields, plugin =>
                {
                    Assert.Equal(0f, plugin.CameraRaw.GetValue("Exposure"));
                    Assert.NotNull(MacHost.WaitFor("NSUserNotificationCenter.Deliver", "ID_NavigateToCameraRawBasic_Title"));

                    // The user takes the service's accessibility trust away.
                    MacHost.AccessibilityTrusted = false;
                    // With trust withdrawn, IsOpen is false and a not-supported notification is
                    // delivered.
                    Assert.False(plugin.CameraRaw.IsOpen());
                    Assert.NotNull(MacHost.WaitFor("NSUserNotificationCenter.Deliver", "ID_AXNotSupported_Title"));
                });
            }
            finally
            {
                // Trust is restored even on failure, because MacHost is shared with later tests.
                MacHost.AccessibilityTrusted = true;
            }
        }

        [Fact]
        public void CameraRawDetailPanelSlidersAreItsTenFieldsInOrder()
        {
            // The Detail panel: four sharpening and six noise-reduction fields, each showing its place.
            var fields = Enumerable.Range(0, 10)
                .Select(i => new AXElement("AXTextField", identifier: "check_box_3").Set("AXValue", i.ToString(), settable: true))
                .Append(new AXElement("AXButton", identifier: "done_button"));
            // Ten fields valued 0 to 9 make each value its index: SharpeningMasking reads the
            // fourth field (3), NoiseReductionLuminance the fifth (4), NoiseReductionColorContrast
            // the last (9).
            CameraRawAccessibilityTests.WithCameraRaw(this._nativeApi, 7303, fields, plugin =>
            {
                Assert.Equal(3f, plugin.CameraRaw.GetValue("SharpeningMasking"));
                Assert.Equal(4f, plugin.CameraRaw.GetValue("NoiseReductionLuminance"));
                Assert.Equal(9f, plugin.CameraRaw.GetValue("NoiseReductionColorContrast"));
            });
        }
    }
}
