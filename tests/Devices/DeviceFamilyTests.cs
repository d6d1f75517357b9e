namespace Zalbevan.Tests.Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using MacFrameworks;

    using NativeInteropMac.IOKit;

    using Newtonsoft.Json.Linq;

    using WebSocketSharp;

    using Xunit;

    using global::EvteFen.Devices;
    using global::EvteFen.Devices.Zalbevan1Devices;
    using global::EvteFen.Devices.Zalbevan3Devices;

    /// <summary>
    /// The device families other than the extended one, as the running service finds them: the
    /// Block family (Zalbevan3), whose page connects to the multi-server on /block (the test plays
    /// the Block page), and the original family (Zalbevan1), found by its USB serial device and its
    /// MIDI ports (the native layer's stand-ins).
    /// </summary>
    [Collection(nameof(Zalbevan.Tests.Service.ServiceStartTests))]
    public class DeviceFamilyTests
    {
        [Fact]
        public void TheBlockPageStartsItsDeviceAndAPressReachesTheFamilysManager()
        {
            Service.ServiceStartTests.RunService(service =>
            {
                var presses = new BlockingCollection<DeviceButtonEventArgs>();
                service.Zalbevan3DeviceManager.ButtonEvent += (_, e) => presses.Add(e);

                using (var page = new Cloud.CloudServiceTests.EndpointClient(Helpers.GetZalbevanTempDirectory(), BlockMessageHandler.RootPath))
                {
                    // A model the service doesn't support is refused; a supported one is connected with its serial number.
                    Assert.False((Boolean)page.Call("StartDevice", new JObject { ["deviceId"] = "block-0", ["ProductId"] = "Toaster", ["SerialNumber"] = "S0", ["FirmwareVersion"] = "1.0" }));
                    Assert.True((Boolean)page.Call("StartDevice", new JObject { ["deviceId"] = "block-1", ["ProductId"] = "Zalbevan Live", ["SerialNumber"] = "S1", ["FirmwareVersion"] = "1.2" }));
                    var device = service.Zalbevan3DeviceManager.GetDevices().Single();
                    Assert.Equal(("block-1", "S1", "1.2"), (device.DeviceId, device.SerialNumberString, device.FirmwareVersionString));

                    Assert.True((Boolean)page.Call("ButtonEvent", new JObject { ["deviceId"] = "block-1", ["controlId"] = 4, ["eventType"] = "press" }));
                    Assert.True(presses.TryTake(out var press, TimeSpan.FromSeconds(5)), "no button event");
                    Assert.Equal(("block-1", 4), (press.DeviceId, press.ControlId));
                }

                // The page closed: its device goes.
                Assert.True(SpinWait.SpinUntil(() => !service.Zalbevan3DeviceManager.HasDevices(), TimeSpan.FromSeconds(10)), "device not disconnected");
            });
        }

        [Fact]
        public void ASecondPageStartingTheSameBlockDeviceLeavesItsEventsWithTheFirstPage()
        {
            Service.ServiceStartTests.RunService(service =>
            {
                using var first = new Cloud.CloudServiceTests.EndpointClient(Helpers.GetZalbevanTempDirectory(), BlockMessageHandler.RootPath);
                using var second = new Cloud.CloudServiceTests.EndpointClient(Helpers.GetZalbevanTempDirectory(), BlockMessageHandler.RootPath);
                var start = new JObject { ["deviceId"] = "block-1", ["ProductId"] = "Zalbevan Live", ["SerialNumber"] = "S1", ["FirmwareVersion"] = "1.2" };
                Assert.True((Boolean)first.Call("StartDevice", start));
                Assert.NotEqual(true, (Boolean?)second.Call("StartDevice", start));

                // The device's adjustment events still go to the page that started it.
                Assert.True((Boolean)first.Call("StartAdjustment", new JObject { ["deviceId"] = "block-1", ["controlId"] = 1 }));
                JObject started;
                do
                {
                    Assert.True(first.Events.TryTake(out started, TimeSpan.FromSeconds(10)), "no adjustmentStarted event");
                }
                while (started.Value<String>("Name") != "adjustmentStarted");
                Assert.Single(service.Zalbevan3DeviceManager.GetDevices());
            });
        }

        [Fact]
        public void APressOnABlockKeyRunsTheActionThePageAssignedToIt()
        {
            var recorded = new BlockingCollection<MacHostEntry>();
            Action<MacHostEntry> record = recorded.Add;
            MacHost.Recorded += record;
            try
            {
                Service.ServiceStartTests.RunService(service =>
                {
                    var port = File.ReadAllText(Path.Combine(Helpers.GetZalbevanTempDirectory(), global::EvteFen.WebSocketMultiServer.PortFileName)).Trim();
                    var answers = new BlockingCollection<JObject>();
                    using var page = new WebSocket($"ws://127.0.0.1:{port}{BlockMessageHandler.RootPath}");
                    page.OnMessage += (_, e) =>
                    {
                        var message = JObject.Parse(e.Data);
                        if (message.Value<String>("Type") != "Event")
                        {
                            answers.Add(message);
                        }
                    };
                    page.Connect();
                    Thread.Sleep(500);
                    JToken Call(String name, JObject parameters)
                    {
                        parameters["deviceId"] = "block-1";
                        page.Send(new JObject { ["Name"] = name, ["SequenceNumber"] = 1, ["Parameters"] = parameters }.ToString());
                        Assert.True(answers.TryTake(out var answer, TimeSpan.FromSeconds(10)), name + " not answered");
                        return answer["Data"];
                    }

                    Assert.True((Boolean)Call("StartDevice", new JObject { ["ProductId"] = "Zalbevan Live", ["SerialNumber"] = "S1", ["FirmwareVersion"] = "1.2" }));
                    // Key 2 has no action: its press runs nothing. Key 1 gets the play/pause command, and its press runs it.
                    Assert.True((Boolean)Call("ButtonEvent", new JObject { ["controlId"] = 2, ["eventType"] = "press" }));
                    Assert.True((Boolean)Call("AssignControlAction", new JObject { ["controlId"] = 1, ["actionType"] = "Press", ["actionName"] = "DefaultMac___playpause" }));
                    Assert.True((Boolean)Call("ButtonEvent", new JObject { ["controlId"] = 1, ["eventType"] = "press" }));

                    // The first key event posted is the play key's (NX_KEYTYPE_PLAY, 16) press, as a system-defined media key event.
                    MacHostEntry posted;
                    do
                    {
                        Assert.True(recorded.TryTake(out posted, TimeSpan.FromSeconds(10)), "the key's action did not run");
                    }
                    while (posted.Kind != "CGEventPost");
                    Assert.Contains("data1=0x100A00", posted.Detail);

                    // The service state answers while the page runs: the Block device is listed, and so is its state.
                    using (var api = new ConfigApi.ConfigApiService(Int32.Parse(File.ReadAllText(global::EvteFen.ZalbevanWebSocketServer.GetPortFileName()).Trim())))
                    {
                        var state = api.Call("getServiceState");
                        Assert.Contains(state["ConnectedDevices"], device => (String)device["DeviceId"] == "block-1" && (String)device["SerialNumber"] == "S1");
                        Assert.Contains(state["DeviceStates"], device => (String)device["DeviceId"] == "block-1" && (String)device["ProfileName"] != null);
                    }

                    // Anything else the page assigns becomes a command of the generic plugin, made on the profile: a
                    // character is sent as its key (A: key code 0, with the left Shift), a text is typed as is, and an
                    // existing folder is opened.
                    var folder = Directory.CreateTempSubdirectory("zb-block-").FullName;
                    try
                    {
                        Assert.True((Boolean)Call("AssignControlAction", new JObject { ["controlId"] = 1, ["actionType"] = "Press", ["actionName"] = "A" }));
                        Assert.True((Boolean)Call("ButtonEvent", new JObject { ["controlId"] = 1, ["eventType"] = "press" }));
                        Assert.NotNull(Plugins.DefaultPluginTests.WaitForNew(recorded, "CGEventPost", "KeyDown keycode=0 flags=0x20002"));

                        Assert.True((Boolean)Call("AssignControlAction", new JObject { ["controlId"] = 2, ["actionType"] = "Press", ["actionName"] = "hello world" }));
                        Assert.True((Boolean)Call("ButtonEvent", new JObject { ["controlId"] = 2, ["eventType"] = "press" }));
                        var typed = "";
                        while (typed != "hello world" && Plugins.DefaultPluginTests.WaitForNew(recorded, "CGEventPost", " text=") is { } keyDown)
                        {
                            typed += keyDown.Detail.Substring(keyDown.Detail.IndexOf(" text=") + 6, 1);
                        }

                        Assert.Equal("hello world", typed);

                        Assert.True((Boolean)Call("AssignControlAction", new JObject { ["controlId"] = 3, ["actionType"] = "Press", ["actionName"] = folder }));
                        Assert.True((Boolean)Call("ButtonEvent", new JObject { ["controlId"] = 3, ["eventType"] = "press" }));
                        Assert.NotNull(Plugins.DefaultPluginTests.WaitForNew(recorded, "NSTask.Launch", "/usr/bin/open " + folder));
                    }
                    finally
                    {
                        Directory.Delete(folder);
                    }

                    // The page's command (a path, above) did not take the place of the macros' Command.
                    Assert.Equal("Runs a command of the profile", service.PluginManager.GetPluginAction(GenericActions.PluginName, GenericActions.CommandName).Description);
                });
            }
            finally
            {
                MacHost.Recorded -= record;
            }
        }

        /// <summary>
        /// The original family's console (its USB serial port and its MIDI device) is plugged in while the service runs;
        /// the test runs once the service has the console's device state.
        /// </summary>
        private static void WithTheOriginalFamilysConsole(Action<Zalbevan.EvteFen, CoreMidi.MidiDevice, DeviceState10> test)
        {
            var portTarget = Path.GetTempFileName();
            SerialPortIOKit.Plug("zb-ld1", DeviceHelpers.ZalbevanVendorId, 0x0001, "/dev/cu.usbmodemZBLD1", portTarget);
            var midi = CoreMidi.Midi.AddDevice("Zalbevan Live");
            try
            {
                Service.ServiceStartTests.RunService(service =>
                {
                    DeviceState10 deviceState = null;
                    Assert.True(SpinWait.SpinUntil(() => (deviceState = service.StateManager.GetDeviceStates().OfType<DeviceState10>().FirstOrDefault())?.ProfileState != null, TimeSpan.FromSeconds(20)), "no device state");
                    test(service, midi, deviceState);
                });
            }
            finally
            {
                CoreMidi.Midi.RemoveDevice(midi);
                SerialPortIOKit.Unplug("zb-ld1");
                File.Delete(portTarget);
            }
        }

        [Fact]
        public void TheOriginalFamilysDeviceIsFoundOverMidiAndAPressRunsTheKeysAction()
        {
            WithTheOriginalFamilysConsole((service, midi, deviceState) =>
                {
                    var presses = new BlockingCollection<DeviceButtonEventArgs>();
                    service.EvteFen1.DeviceManager.ButtonEvent += (_, e) => presses.Add(e);
                    Assert.Equal(DeviceType.Zalbevan1, service.EvteFen1.DeviceManager.GetDevices().Single().Type);
                    // The service asks for its firmware version, and its device state sets the mode LEDs (custom mode: LED 1).
                    Assert.NotNull(MacHost.WaitFor("MIDISend", "Zalbevan Live: DD-76-8C"));
                    Assert.NotNull(MacHost.WaitFor("MIDISend", "Zalbevan Live: DD-01-"));

                    // The Clock key gets the play/pause command; the device presses it (0xDA). The first message after an
                    // unanswered request only ends that request's wait, so the press is repeated until the service has it.
                    var profileState = (ProfileState10)deviceState.ProfileState;
                    Assert.True(((ProfileLayoutMode10)profileState.LayoutMode).TryGetWorkspace(ProfileState10.GetWorkspaceIndex(false, profileState.CustomMode), out var workspace));
                    workspace.SetPressActionName(DeviceControlCode.Clock, "DefaultMac___playpause");
                    var recorded = new BlockingCollection<MacHostEntry>();
                    Action<MacHostEntry> record = recorded.Add;
                    MacHost.Recorded += record;
                    try
                    {
                        for (var i = 0; i < 3 && presses.Count == 0; i++)
                        {
                            midi.Source.Receive(new Byte[] { 0xDA, (Byte)DeviceControlCode.Clock, 0x7F });
                            Thread.Sleep(300);
                        }

                        Assert.True(presses.TryTake(out var press, TimeSpan.FromSeconds(5)), "no button event");
                        Assert.Equal((DeviceType.Zalbevan1, (Int32)DeviceControlCode.Clock), (press.DeviceType, press.ControlId));
                        // The play key (NX_KEYTYPE_PLAY, 16) posted as a system-defined media key event.
                        Assert.NotNull(Plugins.DefaultPluginTests.WaitForNew(recorded, "CGEventPost", "data1=0x10"));
                    }
                    finally
                    {
                        MacHost.Recorded -= record;
                    }
                });
        }

        [Fact]
        public void InKeyboardModeTheOriginalFamilysCustomKeyIsTheDownArrow()
        {
            WithTheOriginalFamilysConsole((service, midi, deviceState) =>
                {
                    Assert.NotNull(MacHost.WaitFor("MIDISend", "Zalbevan Live: DD-01-"));
                    var profileState = (ProfileState10)deviceState.ProfileState;
                    var customMode = profileState.CustomMode;
                    deviceState.KeyboardMode = true;

                    var recorded = new BlockingCollection<MacHostEntry>();
                    Action<MacHostEntry> record = recorded.Add;
                    MacHost.Recorded += record;
                    try
                    {
                        // A reply status first: it ends the wait of the unanswered firmware request and is no key.
                        midi.Source.Receive(new Byte[] { 0xDE, 0x00, 0x00 });
                        midi.Source.Receive(new Byte[] { 0xDA, (Byte)DeviceControlCode.Custom, 0x7F });
                        Assert.NotNull(Plugins.DefaultPluginTests.WaitForNew(recorded, "CGEventPost", "KeyDown keycode=125"));
                        Assert.Equal(customMode, profileState.CustomMode);
                        midi.Source.Receive(new Byte[] { 0x6D, (Byte)DeviceControlCode.Custom, 0x00 });
                        Assert.NotNull(Plugins.DefaultPluginTests.WaitForNew(recorded, "CGEventPost", "KeyUp keycode=125"));
                    }
                    finally
                    {
                        MacHost.Recorded -= record;
                    }
                });
        }
    }
}
