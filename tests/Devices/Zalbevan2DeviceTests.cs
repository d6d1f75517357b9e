namespace Zalbevan.Tests.Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Threading;

    using global::EvteFen;
    using global::EvteFen.Devices.Zalbevan2Devices;

    using Xunit;

    using Zalbevan2Simulator;

    /// <summary>
    /// The touch console family (Zalbevan2) as the running service finds it on its emulator path: the
    /// stand-in device's runtime port file is found, the service connects to its websocket and its
    /// loopback is answered; the authentication that follows needs the device's secret salt, a hidden
    /// value, so the device is refused and not listed.
    /// </summary>
    [Collection(nameof(Zalbevan.Tests.Service.ServiceStartTests))]
    public class Zalbevan2DeviceTests
    {
        [Fact]
        public void ADeviceOnTheEmulatorPathIsConnectedButNotListedWithoutPassingItsAuthentication()
        {
            var received = new BlockingCollection<(Byte Command, Boolean Answered)>();
            var rawInput = 0;
            Service.ServiceStartTests.RunService(service =>
            {
                service.EvteFen2.DeviceManager.InputMessageEvent += (_, _) => Interlocked.Increment(ref rawInput);

                using (var device = new SimulatedDevice(Path.Combine(Helpers.GetZalbevanDataDirectory(), Constants.ZalbevanEmulatorFolder)))
                {
                    device.Received += (message, answered) => received.Add((message[1], answered));

                    // Loopback answered (its reply reaches the device's input), then the challenge, left unanswered.
                    Assert.True(received.TryTake(out var first, TimeSpan.FromSeconds(20)), "the service did not connect");
                    Assert.Equal((SimulatedDevice.LoopbackCommand, true), first);
                    Assert.True(received.TryTake(out var second, TimeSpan.FromSeconds(10)), "no authentication challenge");
                    Assert.Equal((SimulatedDevice.AuthenticationCommand, false), second);
                    // (The first connection may be another in-process service's, an earlier test's whose discovery still watches the folder.)
                    Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref rawInput) > 0, TimeSpan.FromSeconds(10)), "the loopback reply did not reach the device");

                    // The refused device is tried again while its port file is there, and never listed.
                    Assert.True(SpinWait.SpinUntil(() => received.Count >= 2, TimeSpan.FromSeconds(10)), "not tried again");
                    Assert.False(service.EvteFen2.DeviceManager.HasDevices());
                }
            });
        }

        [Fact]
        public void TheTouchPageOfALiveIsTheGridOfItsTouchButtonsBetweenTheSideStrips()
        {
            using var builder = new ImageBuilder(DeviceType.ZalbevanLive.GetTouchDisplayType(), DeviceType.ZalbevanLive);

            Assert.Equal(SupportedDevices.GetNumberOfTouchButtons(DeviceType.ZalbevanLive), builder.ButtonCount);
            // The one 480-pixel-wide touch display: left strip, the touch page, right strip.
            Assert.Equal(480, Zalbevan2DeviceDisplayType.Left.GetWidth() + builder.Width + Zalbevan2DeviceDisplayType.Right.GetWidth());
        }
    }
}
