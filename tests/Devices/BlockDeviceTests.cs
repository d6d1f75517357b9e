namespace Zalbevan.Tests.Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;

    using BeldaZo.Native;

    using NativeMac.Native;

    using Newtonsoft.Json.Linq;

    using WebSocketSharp;

    using Xunit;

    using global::EvteFen.Devices;
    using global::EvteFen.Devices.Zalbevan3Devices;

    /// <summary>
    /// The Block family (Zalbevan3): its page connects to the running service's multi-server on
    /// /block, where the family's device manager finds the page's device by its model and takes
    /// its button input. (The test plays the Block page.)
    /// </summary>
    [Collection(nameof(Zalbevan.Tests.Service.ServiceStartTests))]
    public class BlockDeviceTests
    {
        [Fact]
        public void TheBlockPageStartsItsDeviceAndAPressReachesTheFamilysManager()
        {
            DeployPrimaryPlugins();
            var nativeApi = new NativeAppMac(new NativeGui());
            nativeApi.Start();
            try
            {
                using var service = new EvteFen(nativeApi);
                Assert.True(service.Start());
                var presses = new BlockingCollection<DeviceButtonEventArgs>();
                service.Zalbevan3DeviceManager.ButtonEvent += (_, e) => presses.Add(e);

                var port = File.ReadAllText(Path.Combine(Helpers.GetZalbevanTempDirectory(), global::EvteFen.WebSocketMultiServer.PortFileName)).Trim();
                var answers = new BlockingCollection<JObject>();
                using (var page = new WebSocket($"ws://127.0.0.1:{port}{BlockMessageHandler.RootPath}"))
                {
                    page.OnMessage += (_, e) =>
                    {
                        var message = JObject.Parse(e.Data);
                        if (message.Value<String>("Type") != "Event")
                        {
                            answers.Add(message);
                        }
                    };
                    page.Connect();
                    // The server drops a connection whose first message comes while it opens the session (see CloudServiceTests).
                    Thread.Sleep(500);
                    JToken Call(String name, JObject parameters)
                    {
                        page.Send(new JObject { ["Name"] = name, ["SequenceNumber"] = 1, ["Parameters"] = parameters }.ToString());
                        Assert.True(answers.TryTake(out var answer, TimeSpan.FromSeconds(10)), name + " not answered");
                        return answer["Data"];
                    }

                    // A model the service doesn't support is refused; a supported one is connected with its serial number.
                    Assert.False((Boolean)Call("StartDevice", new JObject { ["deviceId"] = "block-0", ["ProductId"] = "Toaster", ["SerialNumber"] = "S0", ["FirmwareVersion"] = "1.0" }));
                    Assert.True((Boolean)Call("StartDevice", new JObject { ["deviceId"] = "block-1", ["ProductId"] = "Zalbevan Live", ["SerialNumber"] = "S1", ["FirmwareVersion"] = "1.2" }));
                    var device = service.Zalbevan3DeviceManager.GetDevices().Single();
                    Assert.Equal(("block-1", "S1", "1.2"), (device.DeviceId, device.SerialNumberString, device.FirmwareVersionString));

                    Assert.True((Boolean)Call("ButtonEvent", new JObject { ["deviceId"] = "block-1", ["controlId"] = 4, ["eventType"] = "press" }));
                    Assert.True(presses.TryTake(out var press, TimeSpan.FromSeconds(5)), "no button event");
                    Assert.Equal(("block-1", 4), (press.DeviceId, press.ControlId));
                }

                // The page closed: its device goes.
                Assert.True(SpinWait.SpinUntil(() => !service.Zalbevan3DeviceManager.HasDevices(), TimeSpan.FromSeconds(10)), "device not disconnected");
            }
            finally
            {
                nativeApi.Stop();
            }
        }

        /// <summary>The primary plugins where the service loads them (as DeviceServiceTests puts them).</summary>
        private static void DeployPrimaryPlugins([CallerFilePath] String sourceFilePath = "")
        {
            var hostDirectory = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourceFilePath), "..", "..", "ServiceHost"));
            foreach (var (name, assembly) in new[] { ("Generic", "GenericPlugin.dll"), ("DefaultMac", "DefaultMacPlugin.dll") })
            {
                var packageDirectory = Path.Combine(AppContext.BaseDirectory, "PluginsDefault", name);
                Directory.CreateDirectory(Path.Combine(packageDirectory, "bin", "mac"));
                Directory.CreateDirectory(Path.Combine(packageDirectory, "metadata"));
                File.Copy(Path.Combine(AppContext.BaseDirectory, assembly), Path.Combine(packageDirectory, "bin", "mac", assembly), true);
                File.Copy(Path.Combine(hostDirectory, "Plugins", name, "metadata", "LibraryPackage.yaml"), Path.Combine(packageDirectory, "metadata", "LibraryPackage.yaml"), true);
            }
        }
    }
}
