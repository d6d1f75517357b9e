namespace Zalbevan.Tests.Devices
{
    using System;
    using System.IO;
    using System.Threading;

    using Xunit;

    using global::EvteFen.Devices;
    using global::EvteFen.Devices.Zalbevan7Devices;

    /// <summary>
    /// The extended family's devices as the service finds them: its device manager starts the device
    /// wrapper (the Agent3 stand-in) once the message server runs, the wrapper's device is connected
    /// and listed, and a key pressed on it arrives as a button event of the manager.
    /// </summary>
    [CollectionDefinition(nameof(Zalbevan7DeviceTests), DisableParallelization = true)]
    [Collection(nameof(Zalbevan7DeviceTests))]
    public class Zalbevan7DeviceTests
    {
        [Fact]
        public void WrapperDeviceIsConnectedAndItsKeyPressesArrive()
        {
            using var connected = new ManualResetEventSlim();
            using var pressed = new ManualResetEventSlim();
            var pressedControl = -1;
            var server = new ZalbevanMessageServer();
            var manager = new Zalbevan7DeviceManager(new BeldaZo.Native.NativeAppMac(new NativeMac.Native.NativeGui()), server);
            manager.DeviceConnected += (_, _) => connected.Set();
            manager.ButtonEvent += (_, e) =>
            {
                if (e.EventType == DeviceButtonEventType.Press)
                {
                    pressedControl = e.ControlId;
                    pressed.Set();
                }
            };

            manager.Start();
            try
            {
                Assert.True(server.Start(global::EvteFen.ServiceStrings.MessageServerName));
                Assert.True(connected.Wait(TimeSpan.FromSeconds(20)), "no device connected");
                var device = Assert.Single(manager.GetDevices());
                Assert.Equal(DeviceType.Zalbevan70, device.Type);

                // The device takes key presses only while it streams (the device state sets it).
                Assert.True(((Zalbevan70Device)device).SetDeviceState(Zalbevan70DeviceState.Streaming));
                SpinWait.SpinUntil(() => ((Zalbevan70Device)device).IsStreaming(), TimeSpan.FromSeconds(5));
                File.WriteAllText(Path.Combine(Helpers.GetZalbevanTempDirectory(), "Zalbevan7Agent", "in", "press-3"), "");

                Assert.True(pressed.Wait(TimeSpan.FromSeconds(10)), "no key press");
                Assert.Equal(2, pressedControl);
            }
            finally
            {
                manager.Stop();
                server.Stop();
            }
        }
    }
}
