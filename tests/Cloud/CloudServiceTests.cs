/*
 * Tests of the service's cloud features, run against one service that the CloudService fixture
 * prepares: a local cloud server with an inbox folder, a sign-in authority, and a data directory
 * holding settings, the ChromeExtension plugin and a ZbEvents plugin with its own event source.
 * CloudServiceTests reach that service through its configuration API, the websocket endpoints of
 * its multi-server, message-server channels and the control bus. Two nested clients,
 * EndpointClient and ChannelMessages, queue whatever arrives so that a test takes answers and
 * events by waiting on them. Every test of the class shares that one service, so state left by one
 * test can be seen by the next. TelemetryTests start a service and cloud of their own, because
 * they must stop the service to check what it sends.
 */
namespace Zalbevan.Tests.Cloud
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using Newtonsoft.Json.Linq;

    using WebSocketSharp;

    using Xunit;

    using Zalbevan.Stubs.Cloud;
    using Zalbevan.Stubs.SignIn;
    using Zalbevan.Tests.ConfigApi;

    /// <summary>
    /// The service as the README starts it, with its cloud and sign-in pointed at the stand-ins (stubs/Cloud,
    /// stubs/SignIn, and the browser stand-in signin/xdg-open on its PATH), reached through its configuration API.
    /// </summary>
    public sealed class CloudService : IDisposable
    {
        /// <summary>
        /// The cloud and sign-in servers start first, and the service is created last. By then the
        /// cloud's URL is in the environment and the data directory is filled, so the service finds
        /// both when it starts.
        /// </summary>
        public CloudService()
        {
            // A fresh inbox for the cloud server's second argument. The telemetry test reads the
            // bodies this server received from an inbox folder like this one, under its telemetry
            // subfolder.
            this.InboxDirectory = Directory.CreateTempSubdirectory("zb-cloud-inbox-").FullName;
            this.Cloud = new CloudServer(Path.Combine(AppContext.BaseDirectory, "cloud-data"), this.InboxDirectory);
            // The port is chosen before Start, and BaseUrl is read only after it, for the
            // environment variable below.
            this.Cloud.Start(ConfigApiService.FreePort());
            // A constructor cannot await, so .Result blocks until the sign-in authority is
            // running.
            this.SignIn = CloudSignInTests.StartAuthority().Result;

            // The service's process inherits these (ConfigApiService starts it with this process's environment).
            Environment.SetEnvironmentVariable(global::EvteFen.ServiceHelpers.CloudBaseUrlVariable, this.Cloud.BaseUrl);
            // The installed software's version (the setting that stands for the installed application's own), so
            // that the service looks for an update of it.
            var rootDirectory = Path.Combine(Path.GetTempPath(), "zb-cloud-service-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // CreateDirectory also creates the missing parents, so rootDirectory itself is made
            // here.
            Directory.CreateDirectory(Path.Combine(rootDirectory, "data"));
            // The test network host resolves to this machine: the configuration API's test requests (RunPluginAction) are open.
            File.WriteAllText(Path.Combine(rootDirectory, "data", "Settings.json"), "{ \"EvteFenVersion\": { \"Updates\": \"6.0.0\" }, \"Service\": { \"InsideNetworkHostName\": \"localhost\" } }");
            // The browser extension's plugin (stubs/WebExtension) in the service's Plugins folder, as its package installs it.
            var pluginDirectory = Path.Combine(rootDirectory, "data", "Plugins", "ChromeExtension");
            // The plugin's layout is metadata/LibraryPackage.yaml plus the assembly in bin/mac.
            Directory.CreateDirectory(Path.Combine(pluginDirectory, "metadata"));
            // bin/mac must exist before the assembly is copied into it.
            Directory.CreateDirectory(Path.Combine(pluginDirectory, "bin", "mac"));
            // Both files are copied from the test's output folder. File.Copy fails on an existing
            // destination, but the random suffix of rootDirectory keeps every run in new folders.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ChromeExtension", "metadata", "LibraryPackage.yaml"), Path.Combine(pluginDirectory, "metadata", "LibraryPackage.yaml"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ChromeExtensionPlugin.dll"), Path.Combine(pluginDirectory, "bin", "mac", "ChromeExtensionPlugin.dll"));
            // A plugin with an event source of its own in its package's events folder.
            Directory.Move(Path.ChangeExtension(Tests.PluginJobs.PluginPackageFile.CreateVirtual(rootDirectory, "ZbEvents"), null), Path.Combine(rootDirectory, "data", "Plugins", "ZbEvents"));
            // After the move, Plugins/ZbEvents holds what CreateVirtual produced (the path it
            // answers, with its extension dropped). The events folder is then added inside it.
            Directory.CreateDirectory(Path.Combine(rootDirectory, "data", "Plugins", "ZbEvents", "events"));
            // One event, JobFinished. PluginEventSourceIsListedAndDepartsWithItsPlugin expects
            // exactly this list under the source name ZbEvents.EventSource.Default.
            File.WriteAllText(Path.Combine(rootDirectory, "data", "Plugins", "ZbEvents", "events", "DefaultEventSource.yaml"), "displayName: Jobs\nevents:\n  - name: JobFinished\n    displayName: Job finished\n");
            // KeepFiles is false here. The telemetry test sets it true because it still reads the
            // data directory after its service is disposed.
            this.Service = new ConfigApiService(rootDirectory) { KeepFiles = false };
        }

        public CloudServer Cloud { get; }

        public SignInServer SignIn { get; }

        /// <summary>
        /// The folder the cloud server was given at construction.
        /// </summary>
        public String InboxDirectory { get; }

        public ConfigApiService Service { get; }

        /// <summary>
        /// Teardown runs in the reverse order of creation, so the service goes before the servers
        /// it calls.
        /// </summary>
        public void Dispose()
        {
            this.Service.Dispose();
            // Dispose is synchronous, so the asynchronous disposal is waited on.
            this.SignIn.DisposeAsync().AsTask().Wait();
            this.Cloud.Dispose();
        }
    }

    /// <summary>
    /// The collection keeps these tests from running in parallel with the other ConfigApi tests.
    /// The class fixture gives all tests here one CloudService.
    /// </summary>
    [Collection("ConfigApi")]
    public class CloudServiceTests : IClassFixture<CloudService>
    {
        private readonly ConfigApiService _service;

        /// <summary>
        /// xUnit passes the shared fixture to each test instance; only its service is kept.
        /// </summary>
        public CloudServiceTests(CloudService cloud) => this._service = cloud.Service;

        [Fact]
        public void AccountUrlsSignTheUserInAndOutThroughTheCloudSignIn()
        {
            // The account URL starts the sign-in through the sign-in authority.
            this._service.Call("processZalbevanUrl", new { url = "zalbevan://account/login" });
            // While nobody is signed in, the cast yields null, so the comparison is false instead
            // of throwing. The limit passed is 60.
            this._service.WaitUntil(() => (this._service.Call("getUserInfo") as JObject)?.Value<String>("Id") == "5b0c3f52-8d0e-4c55-9a4e-2f6a1c7d9e10", "signed in", 60);
            Assert.Equal("Sample User", this._service.Call("getUserInfo").Value<String>("DisplayName"));

            this._service.Call("processZalbevanUrl", new { url = "zalbevan://account/logout" });
            // Signed out is when getUserInfo no longer answers an object.
            this._service.WaitUntil(() => (this._service.Call("getUserInfo") as JObject) == null, "signed out");
        }

        [Fact]
        public void SoftwareUpdateNewerThanTheInstalledVersionIsFoundInTheCloud()
        {
            // The installed version is the setting's 6.0.0; the cloud has 6.2.0 (the service only looks the software
            // update up: the installer downloads it).
            this._service.WaitUntil(() => this._service.Call("getServiceState")["SoftwareUpdateInfo"]?.Type == JTokenType.Object, "update found");
            // The version found must be the cloud's 6.2.0 from its data, not the 6.0.0 installed.
            Assert.Equal("6.2.0", this._service.Call("getServiceState")["SoftwareUpdateInfo"].Value<String>("Version"));
        }

        [Fact]
        public void MarketplacePackageIsInstalledFromTheCloud()
        {
            // Installing from the marketplace needs a signed-in user.
            this._service.Call("loginUser");
            // Earlier tests may already have signed the user in; any object counts as signed in.
            this._service.WaitUntil(() => this._service.Call("getUserInfo") is JObject, "signed in", 60);

            // True only says the install was accepted. The files appear later, so the test waits
            // for the package's metadata file.
            Assert.True((Boolean)this._service.Call("installLibraryPackageFromMarketplace", new { packageUrl = "SamplePlugin" }));
            this._service.WaitUntil(() => File.Exists(Path.Combine(this._service.DataDirectory, "Plugins", "SamplePlugin", "metadata", "LibraryPackage.yaml")), "package installed", 60);
        }

        [Fact]
        public void MarketplacePluginIsInstalledByItsCloudIdAndItsEndToldToTheClient()
        {
            this._service.Call("loginUser");
            this._service.WaitUntil(() => this._service.Call("getUserInfo") is JObject, "signed in", 60);

            // Success of the call is checked first, then the end of the installation, which
            // arrives as an event.
            Assert.True((Boolean)this._service.Call("installPluginFromMarketplace", new { cloudPluginId = "SamplePlugin" }));
            JObject finished;
            do
            {
                // Each call takes the next event of that name, waiting at most 60000. Events for
                // other plugins are skipped until SamplePlugin's arrives.
                finished = this._service.NextEvent(global::EvteFen.ServiceStrings.OnPluginInstallationFinished, 60000);
            }
            while ((String)finished["Data"]["PluginName"] != "SamplePlugin");
            // An error code of 0 together with the package name and version from the cloud's
            // description.
            Assert.Equal((0, "SamplePlugin", "1.0.0"), ((Int32)finished["Data"]["ErrorCode"], (String)finished["Data"]["PackageName"], (String)finished["Data"]["PluginVersion"]));
            // Once installed, the plugin is listed for the ZalbevanCt device type.
            Assert.Contains(this._service.Call("getPlugins", new { deviceType = "ZalbevanCt" }), plugin => (String)plugin["Name"] == "SamplePlugin");
        }

        /// <summary>A client of one endpoint of the multi-server of the service of that temporary directory: answers and events apart.</summary>
        internal sealed class EndpointClient : IDisposable
        {
            /// <summary>
            /// Answers and events are split by the Type field of each message.
            /// </summary>
            private readonly WebSocket _socket;

            public EndpointClient(String temporaryDirectory, String path)
            {
                // The multi-server writes its port into a file in the service's temporary
                // directory; the trimmed content becomes the port of the URL.
                var port = File.ReadAllText(Path.Combine(temporaryDirectory, global::EvteFen.WebSocketMultiServer.PortFileName)).Trim();
                this._socket = new WebSocket($"ws://127.0.0.1:{port}{path}");
                this._socket.OnMessage += (sender, e) =>
                {
                    // Anything whose Type is not Event, answers included, goes to Answers.
                    var message = JObject.Parse(e.Data);
                    (message.Value<String>("Type") == "Event" ? this.Events : this.Answers).Add(message);
                };
                this._socket.Connect();
                // websocket-sharp's server drops a connection whose first message comes in while it opens the
                // session (it hands that message to Delegate.BeginInvoke, which .NET does not support).
                Thread.Sleep(500);
            }

            public BlockingCollection<JObject> Answers { get; } = new BlockingCollection<JObject>();

            public BlockingCollection<JObject> Events { get; } = new BlockingCollection<JObject>();

            public JToken Call(String name, JObject parameters = null)
            {
                // Every request carries sequence number 1, and Call takes the next queued answer.
                // So a client can have only one request outstanding, or answers would be matched
                // to the wrong calls.
                this._socket.Send(new JObject { ["Name"] = name, ["SequenceNumber"] = 1, ["Parameters"] = parameters ?? new JObject() }.ToString());
                Assert.True(this.Answers.TryTake(out var answer, TimeSpan.FromSeconds(60)), name + " not answered");
                // Only the Data part of the answer is returned.
                return answer["Data"];
            }

            public void Dispose() => this._socket.Close();
        }

        [Fact]
        public void SynapseReportsItsLoginAndIsAskedForItWhenALoginStarts()
        {
            using var synapse = new EndpointClient(this._service.TempDirectory, global::EvteFen.WebSocketMultiServer.SynapseHandlerPath);
            // Parameters are sent as strings, "true" included; the handler answers true.
            Assert.True((Boolean)synapse.Call("LoginStatus", new JObject { ["enabled"] = "true", ["extCode"] = "partner-code" }));

            this._service.Call("loginUser");
            // Starting a login makes the service send the Synapse client a LoginStatusRequested
            // event within ten seconds.
            Assert.True(synapse.Events.TryTake(out var requested, TimeSpan.FromSeconds(10)), "no LoginStatusRequested");
            Assert.Equal("LoginStatusRequested", requested.Value<String>("Name"));
        }

        private static ZalbevanMessageSimpleClient ConnectToChannel(String channelName)
        {
            // Each channel client gets a MessageTimeout of 10 and connects to the service's
            // message server under the client type "cloud test".
            var client = new ZalbevanMessageSimpleClient { ChannelName = channelName, MessageTimeout = 10 };
            Assert.True(client.Connect(global::EvteFen.ServiceStrings.MessageServerName, "cloud test"));
            return client;
        }

        [Fact]
        public void EventTracingIsSwitchedOnOverItsChannel()
        {
            using var client = ConnectToChannel("event-tracing");
            ZalbevanMessageResponse Switch(Boolean enabled)
            {
                var request = new ZalbevanMessageRequest("EnableEventTracing");
                // The flag travels as the string "true" or "false".
                request.Parameters["enabled"] = enabled ? "true" : "false";
                Assert.True(client.SendAndReceiveMessage(request, out var answer));
                return answer;
            }

            // The answer's data holds tracingEnabled, which must be true after switching on.
            Assert.True(Switch(true).GetDataAsObject<JObject>().Value<Boolean>("tracingEnabled"));
            try
            {
                // An action run while tracing is on is traced, and the channel gives the events it keeps.
                var actionName = this._service.Call("getPluginActions", new { pluginName = "ChromeExtension" })["PluginActionModels"].Single().Value<String>("Name");
                Assert.True((Boolean)this._service.Call("runPluginAction", new { actionName }));
                // GetTraceEvents answers a JSON array inside a string; the wait ends once it holds
                // at least one event.
                this._service.WaitUntil(() => client.SendAndReceiveMessage(new ZalbevanMessageRequest("GetTraceEvents"), out var events) && JArray.Parse(events.GetDataAsObject<String>()).Count > 0, "the action traced");
            }
            finally
            {
                // Tracing is switched off even on failure, so later tests on the shared service do
                // not run traced.
                Switch(false);
            }
        }

        /// <summary>A raw client of one message-server channel: every message the service sends it, in arrival order.</summary>
        internal sealed class ChannelMessages : IDisposable
        {
            /// <summary>
            /// Raw client: it receives every message the service sends, not only answers.
            /// </summary>
            private readonly Garlanix.LocalConnection.GarlanixConnectionRawClient _client = new Garlanix.LocalConnection.GarlanixConnectionRawClient();

            private readonly String _channelName;
            /// <summary>
            /// Starts at 0, so the first request sent is number 1.
            /// </summary>
            private Int64 _sequenceNumber;

            public ChannelMessages(String channelName)
            {
                this._channelName = channelName;
                this._client.MessageReceived += (sender, e) =>
                {
                    // Messages that do not deserialize are dropped.
                    if (ZalbevanMessageSerializer.TryDeserialize(e.Message, out var message))
                    {
                        this.Messages.Add(message);
                    }
                };
                Assert.True(this._client.Connect(global::EvteFen.ServiceStrings.MessageServerName));
            }

            public BlockingCollection<ZalbevanMessageBase> Messages { get; } = new BlockingCollection<ZalbevanMessageBase>();

            /// <summary>
            /// Non-matching messages are consumed and lost to later calls. The 20 second limit
            /// applies per message, so a steady stream of other messages can extend the wait beyond
            /// 20 seconds.
            /// </summary>
            public ZalbevanMessageBase Take(Func<ZalbevanMessageBase, Boolean> match, String what)
            {
                while (this.Messages.TryTake(out var message, TimeSpan.FromSeconds(20)))
                {
                    if (match(message))
                    {
                        return message;
                    }
                }

                // Assert.Fail throws. The return is there only for the compiler.
                Assert.Fail(what + " not received");
                return null;
            }

            /// <summary>Sends the request and answers its response's data.</summary>
            public Object Call(String requestName)
            {
                var sequenceNumber = this.Send(requestName);
                // The answer is found by its sequence number; events arriving first are discarded
                // by Take.
                return this.Take(message => message is ZalbevanMessageResponse && message.SequenceNumber == sequenceNumber, requestName + " answer").Data;
            }

            /// <summary>Sends the request (the first one attaches the client to the channel) and answers its sequence number.</summary>
            public Int64 Send(String requestName, Object data = null)
            {
                // The number is incremented before the request is built, so the request and the
                // return value carry the same number.
                this._client.SendMessageAsync(ZalbevanMessageSerializer.Serialize(new ZalbevanMessageRequest(requestName) { ChannelName = this._channelName, ClientType = "cloud test", SequenceNumber = ++this._sequenceNumber, Data = data }));
                return this._sequenceNumber;
            }

            public void Dispose() => this._client.Disconnect();
        }

        /// <summary>The event source of that name once the event-sources channel lists it (the service registers its sources last at start).</summary>
        private JToken ListedEventSource(ChannelMessages eventSources, String name)
        {
            JToken source = null;
            // The lambda stores each lookup in source, so source holds the match once the wait
            // ends.
            this._service.WaitUntil(() => (source = ((JObject)eventSources.Call("GetEventSources"))["EventSources"].FirstOrDefault(item => item.Value<String>("Name") == name)) != null, name + " listed");
            return source;
        }

        [Fact]
        public void BrowserFramesReachTheWebExtensionPluginAndItsMessageComesBack()
        {
            using var eventSources = new ChannelMessages(global::EvteFen.ServiceStrings.EventSourcesChannelName);
            // The names of that source's events, kept for the checks below.
            var webExtensionEvents = ListedEventSource(eventSources, "WebExtension___Default")["Events"].Select(item => item.Value<String>("Name")).ToArray();

            // The browser starts the 004 host, which attaches to the service's channel of the Chrome extension.
            using var host = Tests.NativeMessagingHost.NativeMessagingHostTests.StartHost();
            try
            {
                var browser = host.StandardInput.BaseStream;
                // Frames are written to the host's standard input, as a browser would.
                Tests.NativeMessagingHost.NativeMessagingHostTests.WriteFrame(browser, "{\"Name\":\"TabActivated\",\"Parameters\":{\"pageUrl\":\"https://example.test/\",\"pageTitle\":\"Example\"}}");
                // The cursor value Zoom-In is expected to come back as the event
                // Tab_Cursor_zoomIn.
                Tests.NativeMessagingHost.NativeMessagingHostTests.WriteFrame(browser, "{\"Name\":\"CursorChanged\",\"Parameters\":{\"cursor\":\"Zoom-In\"}}");
                Tests.NativeMessagingHost.NativeMessagingHostTests.WriteFrame(browser, "{\"Name\":\"TabUrlChanged\",\"Parameters\":{\"pageUrl\":\"https://example.test/next\",\"pageTitle\":\"Next\"}}");
                // PageLoaded has no event; it goes to the plugin instead.
                Tests.NativeMessagingHost.NativeMessagingHostTests.WriteFrame(browser, "{\"Name\":\"PageLoaded\",\"Parameters\":{\"tabId\":\"7\"}}");

                // Each frame raises its event of the web extension's event source, which lists it.
                foreach (var eventName in new[] { "TabActivated", "Tab_Cursor_zoomIn", "TabUrlChanged" })
                {
                    // Take goes through the queue in order, so the three events must arrive in the
                    // order listed. Other event-source messages in between are skipped.
                    var raised = eventSources.Take(message => message.Name == global::EvteFen.ServiceStrings.EventSourcesEventRaisedEvent, eventName);
                    Assert.Equal(eventName, ((JObject)raised.Data)["Event"].Value<String>("EventName"));
                    Assert.Contains(eventName, webExtensionEvents);
                }

                // A request no handler method takes is passed to the extension's plugin, which logs it.
                var pluginLog = Path.Combine(this._service.DataDirectory, "Logs", "Plugins", "ChromeExtension.log");
                // The plugin writes the request as its name followed by its parameters as
                // key-value pairs.
                this._service.WaitUntil(() => File.Exists(pluginLog) && File.ReadAllText(pluginLog).Contains("Browser message PageLoaded: [tabId, 7]"), "request passed to the plugin");

                // The plugin's message goes back to the browser as a frame.
                var actionName = this._service.Call("getPluginActions", new { pluginName = "ChromeExtension" })["PluginActionModels"].Single().Value<String>("Name");
                Assert.True((Boolean)this._service.Call("runPluginAction", new { actionName }));
                // Reading on a task lets a missing frame fail after 20 seconds instead of blocking
                // the test.
                var frame = System.Threading.Tasks.Task.Run(() => Tests.NativeMessagingHost.NativeMessagingHostTests.ReadFrame(host.StandardOutput.BaseStream));
                Assert.True(frame.Wait(TimeSpan.FromSeconds(20)), "no frame to the browser");
                Assert.Equal("ReloadTab", JObject.Parse(frame.Result).Value<String>("Name"));
            }
            finally
            {
                // The host process is killed even when an assertion fails, before the using
                // disposes it.
                host.Kill();
            }
        }

        [Fact]
        public void PluginEventSourceIsListedAndDepartsWithItsPlugin()
        {
            using var eventSources = new ChannelMessages(global::EvteFen.ServiceStrings.EventSourcesChannelName);
            // Exactly the one event declared in the plugin's DefaultEventSource.yaml.
            Assert.Equal(new[] { "JobFinished" }, ListedEventSource(eventSources, "ZbEvents.EventSource.Default")["Events"].Select(item => item.Value<String>("Name")));

            // Unloading the plugin through its URL must make its event source depart.
            Assert.True((Boolean)this._service.Call("processZalbevanUrl", new { url = "zalbevan://plugin/ZbEvents/unload" }));
            var departed = eventSources.Take(message => message.Name == global::EvteFen.ServiceStrings.EventSourcesEventSourceDepartedEvent, "event source departed");
            Assert.Equal("ZbEvents.EventSource.Default", ((JObject)departed.Data)["EventSource"].Value<String>("EventSourceName"));
        }

        [Fact]
        public void UrlsReachTheServiceThroughTheControlBusAndTheCoreChannel()
        {
            using var controlBus = new ZalbevanMessageSimpleClient { ChannelName = "ControlBus", MessageTimeout = 10 };
            // The control bus has its own server name, separate from the message server used by
            // the other channels.
            Assert.True(controlBus.Connect(global::EvteFen.ControlBus.GetServerName(), "cloud test"));

            // An install link asks the configuration window to install the marketplace plugin the cloud describes.
            var install = new ZalbevanMessageRequest("ExecuteUrl");
            // The version parameter names the cloud plugin SamplePlugin.
            install.Parameters[global::EvteFen.MessageCommands.Url] = "zalbevan://install/package:plugin?version=SamplePlugin";
            Assert.True(controlBus.SendAndReceiveMessage(install, out _));
            // The request event sent to the configuration client mentions the plugin's display
            // name from the cloud.
            Assert.Contains("Sample Plugin", this._service.NextEvent(global::EvteFen.ServiceStrings.OnInstallPluginFromMarketplaceRequest, 60000).ToString());

            // A test link the service doesn't know ends with the arguments' error; a developer link that runs ends with success.
            Int32 ExecuteUrl(String url)
            {
                var request = new ZalbevanMessageRequest("ExecuteUrl");
                request.Parameters[global::EvteFen.MessageCommands.Url] = url;
                Assert.True(controlBus.SendAndReceiveMessage(request, out _));
                // Earlier URLs also end with this event, so events are taken until one mentions
                // this URL.
                var finished = this._service.NextEvent("urlProtocolHandlerFinished");
                while (!finished.ToString().Contains(url))
                {
                    finished = this._service.NextEvent("urlProtocolHandlerFinished");
                }

                // Its error code is the result compared below.
                return finished["Data"].Value<Int32>("ErrorCode");
            }

            // An unknown test link fails with UrlArgumentsNotValid.
            Assert.Equal((Int32)ZalbevanErrorCodes.UrlArgumentsNotValid, ExecuteUrl("zalbevan://test/nothing"));
            // profile-on leaves developer mode on until the core channel switches it off below.
            Assert.Equal((Int32)ZalbevanErrorCodes.Success, ExecuteUrl("zalbevan://developer/profile-on"));

            // A deep link of the core channel switches the developer profile on and off.
            using var core = ConnectToChannel(global::EvteFen.MessageChannelNames.Core);
            // On first, then off, so the shared service ends with developer mode off.
            foreach (var (url, on) in new[] { ("zalbevan://developer/profile-on", true), ("zalbevan://developer/profile-off", false) })
            {
                var deepLink = new ZalbevanMessageRequest("ProcessDeepLink");
                deepLink.Parameters[global::EvteFen.MessageCommands.DeepLinkUrl] = url;
                Assert.True(core.SendAndReceiveMessage(deepLink, out _));
                // Each deep link is checked by waiting for the service state to show the expected
                // IsDeveloperMode.
                this._service.WaitUntil(() => this._service.Call("getServiceState").Value<Boolean>("IsDeveloperMode") == on, url);
            }
        }

        [Fact]
        public void ContextualWheelTakesClicksOnlyFromAnAnnouncedActiveDevice()
        {
            using var client = ConnectToChannel("ContextualWheel");
            var clicks = new ZalbevanMessageRequest("SendClicks");
            clicks.Parameters["clicks"] = "1";
            // Before any DeviceConnected, clicks are refused with DeviceNotConnected.
            Assert.False(client.SendAndReceiveMessage(clicks, out var refused));
            Assert.Equal(ZalbevanErrorCodes.DeviceNotConnected, refused.ErrorCode);

            Assert.True(client.SendAndReceiveMessage(new ZalbevanMessageRequest("DeviceConnected"), out _));
            // Once a device is announced but not active, the refusal becomes InvalidState.
            Assert.False(client.SendAndReceiveMessage(clicks, out var inactive));
            Assert.Equal(ZalbevanErrorCodes.InvalidState, inactive.ErrorCode);
            // The device is announced gone, so the channel is left as the test found it.
            Assert.True(client.SendAndReceiveMessage(new ZalbevanMessageRequest("DeviceDisconnected"), out _));
        }
    }

    /// <summary>The telemetry of a service of its own, sent to the telemetry address (a setting pointed at the cloud stand-in).</summary>
    [Collection("ConfigApi")]
    public class TelemetryTests
    {
        /// <summary>
        /// Needs its own service and cloud because the service has to be stopped to send telemetry.
        /// </summary>
        [Fact]
        public void TelemetryFilesAreSentToTheTelemetryAddressWhenTheServiceStops()
        {
            var rootDirectory = Path.Combine(Path.GetTempPath(), "zb-telemetry-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(rootDirectory, "data"));
            using var cloud = new CloudServer(Path.Combine(AppContext.BaseDirectory, "cloud-data"), Path.Combine(rootDirectory, "inbox"));
            cloud.Start(ConfigApiService.FreePort());
            // Doubled braces give literal JSON braces in the interpolated string; sending is
            // switched on and aimed at this cloud.
            File.WriteAllText(Path.Combine(rootDirectory, "data", "Settings.json"), $"{{ \"Telemetry\": {{ \"SendToScarif\": true }}, \"Service\": {{ \"TelemetryBaseUrl\": \"{cloud.BaseUrl}\" }} }}");
            var telemetryDirectory = Path.Combine(rootDirectory, "data", "Telemetry");
            // Leaving this block disposes the service and so stops it; KeepFiles true keeps the
            // data directory for the checks after.
            using (var service = new ConfigApiService(rootDirectory) { KeepFiles = true })
            {
                // The service's start writes what it reports (overlay, autostart) into a telemetry file.
                service.WaitUntil(() => Directory.Exists(telemetryDirectory) && Directory.GetFiles(telemetryDirectory, "*.scarif").Length > 0, "telemetry file written");
            }

            // Each request body the cloud received under inbox/telemetry is read as text.
            var batches = Directory.GetFiles(Path.Combine(rootDirectory, "inbox", "telemetry"), "*.body").Select(File.ReadAllText).ToArray();
            // At least one batch carries the AutoStartup report written at start.
            Assert.Contains(batches, batch => batch.Contains("\"AutoStartup\""));
            // Sent files are kept apart from those still to send.
            Assert.Empty(Directory.GetFiles(telemetryDirectory, "*.scarif"));
            // Deleted here because KeepFiles kept it.
            Directory.Delete(rootDirectory, true);
        }
    }
}
