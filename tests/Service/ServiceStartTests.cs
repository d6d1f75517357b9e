namespace Zalbevan.Tests.Service
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;

    using BeldaZo.Native;
    using NativeMac.Native;

    using Xunit;

    // The service owns the machine's message server names: its tests run alone, after the parallel ones.
    [CollectionDefinition(nameof(ServiceStartTests), DisableParallelization = true)]
    public class ServiceStartTestsCollection
    {
    }

    [Collection(nameof(ServiceStartTests))]
    public class ServiceStartTests
    {
        /// <summary>
        /// The services, stand-ins and clients of the tests keep their data in a folder of the test run, not in
        /// the data directory of whoever runs them; it is set when the test assembly loads, before any test runs.
        /// </summary>
        [ModuleInitializer]
        internal static void UseADataDirectoryOfTheTestRun()
            => Environment.SetEnvironmentVariable(Tracer.DataDirectoryVariable, Directory.CreateTempSubdirectory("zb-data-").FullName);

        /// <summary>
        /// The start program's path: native layer, service, Start; then a client of the control bus
        /// pings the running service and stops it, and the service reports it stopped.
        /// </summary>
        [Fact]
        public void TheServiceStartsAnswersPingOnTheControlBusAndStopsWhenAskedTo()
        {
            RunService(service =>
            {
                using var stopped = new ManualResetEventSlim(false);
                service.Stopped += (sender, e) => stopped.Set();
                Assert.True(service.IsStarted);

                using var client = new ZalbevanMessageSimpleClient { ChannelName = "ControlBus", MessageTimeout = 10 };
                Assert.True(client.Connect(global::EvteFen.ControlBus.GetServerName(), "service test"));

                var ping = new ZalbevanMessageRequest("Ping");
                ping.Parameters[global::EvteFen.MessageCommands.CommandParameterDelay] = "150";
                Assert.True(client.SendAndReceiveMessage(ping, out var pong));
                Assert.Equal(300, pong.GetDataAsObject<Int32>());
                // A request the control bus has no method for is answered with the error that says so.
                Assert.False(client.SendAndReceiveMessage(new ZalbevanMessageRequest("NoSuchCommand"), out var unknown));
                Assert.Equal(ZalbevanErrorCodes.NotSupported, unknown.ErrorCode);

                Assert.True(client.SendAndReceiveMessage(new ZalbevanMessageRequest("StopService"), out _));
                Assert.True(stopped.Wait(TimeSpan.FromSeconds(30)));
                Assert.False(service.IsStarted);
            });
        }

        /// <summary>
        /// The start program as the README starts it (ConfigApiService starts ServiceHost): it logs the
        /// service's components started, and SIGTERM stops the service and ends the program.
        /// </summary>
        [Fact]
        public void TheStartProgramRunsTheServiceUntilSigterm()
        {
            var root = Directory.CreateTempSubdirectory("zb-servicehost-").FullName;
            var log = Path.Combine(root, "data", "ZalbevanService.log");
            String ReadLog()
            {
                using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                return reader.ReadToEnd();
            }

            try
            {
                Directory.CreateDirectory(Path.Combine(root, "data"));
                File.WriteAllText(Path.Combine(root, "data", "EnableLogging"), "");
                using (new ConfigApi.ConfigApiService(root))
                {
                    Assert.True(SpinWait.SpinUntil(() => ReadLog().Contains("Evtefen started"), TimeSpan.FromSeconds(30)));
                    Assert.Contains("Zalbevan service host: the service is running", ReadLog());
                }

                var text = ReadLog();
                Assert.Contains("Evtefen has stopped", text);
                Assert.Contains("Zalbevan service host: stopped", text);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// The screen lock and unlock the native layer reports reach the running service.
        /// </summary>
        [Fact]
        public void ScreenLockAndUnlockFromTheNativeLayerReachTheService()
        {
            RunService(service =>
            {
                Assert.False(service.IsSystemLocked);

                Foundation.NSDistributedNotificationCenter.DefaultCenter.PostNotificationName("com.apple.screenIsLocked");
                Assert.True(SpinWait.SpinUntil(() => service.IsSystemLocked, TimeSpan.FromSeconds(10)));

                Foundation.NSDistributedNotificationCenter.DefaultCenter.PostNotificationName("com.apple.screenIsUnlocked");
                Assert.True(SpinWait.SpinUntil(() => !service.IsSystemLocked, TimeSpan.FromSeconds(10)));
            });
        }

        /// <summary>
        /// The system sleep and wake the native layer reports reach the running service: its device
        /// discovery stops on sleep and resumes on wake with the media it ran with.
        /// </summary>
        [Fact]
        public void SleepAndWakeFromTheNativeLayerReachTheService()
        {
            RunService(service =>
            {
                var discovery = service.EvteFen2.DeviceManager.DiscoveryManager;
                var mediaTypes = discovery.GetMediaTypes();
                Assert.NotEqual(global::EvteFen.Devices.DeviceDiscoveryMediaType.None, mediaTypes);

                AppKit.NSWorkspace.Notifications.Post(AppKit.NSWorkspace.Notifications.WillSleepName);
                Assert.True(SpinWait.SpinUntil(() => discovery.GetMediaTypes() == global::EvteFen.Devices.DeviceDiscoveryMediaType.None, TimeSpan.FromSeconds(10)));

                AppKit.NSWorkspace.Notifications.Post(AppKit.NSWorkspace.Notifications.DidWakeName);
                Assert.True(SpinWait.SpinUntil(() => discovery.GetMediaTypes() == mediaTypes, TimeSpan.FromSeconds(10)));
            });
        }

        private class ServiceStatus
        {
            public Int64 Uptime { get; set; }
        }

        /// <summary>
        /// A client of the service's message server reads the service state on the core channel: the time the
        /// service has run, which grows while it runs.
        /// </summary>
        [Fact]
        public void TheServiceStateIsReadOverTheMessageServer()
        {
            RunService(service =>
            {
                using var client = new ZalbevanMessageSimpleClient { ChannelName = global::EvteFen.MessageChannelNames.Core, MessageTimeout = 10 };
                Assert.True(client.Connect(global::EvteFen.ServiceStrings.MessageServerName, "service test"));
                Int64 Uptime()
                {
                    Assert.True(client.SendAndReceiveMessage(new ZalbevanMessageRequest("GetServiceStatus"), out var answer));
                    return answer.GetDataAsObject<ServiceStatus>().Uptime;
                }

                var first = Uptime();
                Thread.Sleep(1100);
                Assert.True(Uptime() > first, "the uptime did not grow");
                client.Disconnect();
            });
        }

        /// <summary>
        /// The device list a client gives on the EasySwitch channel is the one the service's EasySwitch manager then
        /// holds (nothing else in the service reads it); a request without a list is refused.
        /// </summary>
        [Fact]
        public void EasySwitchTakesTheDeviceListOfItsChannel()
        {
            RunService(service =>
            {
                using var client = new ZalbevanMessageSimpleClient { ChannelName = "EasySwitch", MessageTimeout = 10 };
                Assert.True(client.Connect(global::EvteFen.ServiceStrings.MessageServerName, "service test"));
                var update = new ZalbevanMessageRequest("UpdateEasySwitch")
                {
                    Data = new { Devices = new[] { new { DeviceId = "keyboard-1", DisplayName = "Keyboard", Channel = 1, Channels = new[] { new { Channel = 1, DisplayName = "Laptop" }, new { Channel = 2, DisplayName = "Desktop" } } } } },
                };
                Assert.True(client.SendAndReceiveMessage(update, out _));
                Assert.True(service.EasySwitchManager.TryGetDevice("keyboard-1", out var keyboard));
                Assert.Equal(("Keyboard", 1, "Laptop, Desktop"), (keyboard.DisplayName, keyboard.Channel, String.Join(", ", keyboard.Channels.Select(channel => channel.DisplayName))));

                Assert.False(client.SendAndReceiveMessage(new ZalbevanMessageRequest("UpdateEasySwitch") { Data = new { } }, out _));
            });
        }

        /// <summary>
        /// The start program's path in this process: the primary plugins deployed, the native layer and the
        /// service started; the test runs on the started service, which then stops, and the native layer with it.
        /// </summary>
        internal static void RunService(Action<EvteFen> test)
        {
            DeployPrimaryPlugins();
            var nativeApi = new NativeAppMac(new NativeGui());
            nativeApi.Start();
            try
            {
                using var service = new EvteFen(nativeApi);
                Assert.True(service.Start());
                test(service);
            }
            finally
            {
                nativeApi.Stop();
            }
        }

        /// <summary>
        /// The primary plugins where the service loads them, as the start program's build puts them
        /// (ServiceHost/deploy-plugins.targets): PluginsDefault/name/bin/mac and its metadata.
        /// </summary>
        internal static void DeployPrimaryPlugins([CallerFilePath] String sourceFilePath = "")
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
