namespace Zalbevan.Tests.PluginJobs
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using AppKit;

    using Newtonsoft.Json.Linq;

    using Xunit;

    /// <summary>
    /// The check for applications to close before a plugin is installed (startPluginApplicationsCheck of the
    /// configuration API), from the service's start in this process as tests/Service start it: the applications
    /// that run are those of the stand-in of Apple's frameworks in this process, which a service in a process of
    /// its own doesn't see.
    /// </summary>
    [Collection(nameof(Zalbevan.Tests.Service.ServiceStartTests))]
    public class PluginApplicationsCheckTests
    {
        [Fact]
        public void RunningApplicationOfAPackageThatNeedsItClosed_IsListed_AndItsQuitIsToldToTheClient()
        {
            var directory = Directory.CreateTempSubdirectory("zb-apps-check-").FullName;
            var package = PluginPackageFile.CreateVirtual(directory, "ZbJobsCloseApp", moreYaml: "requireApplicationCloseOnInstall: true\napplicationBundleNames:\n  - com.example.zbjobs.editor\n");
            try
            {
                Service.ServiceStartTests.RunService(service =>
                {
                    var editor = NSWorkspace.SharedWorkspace.LaunchApplication(4711, "com.example.zbjobs.editor", "ZbJobs Editor", "/Applications/ZbJobs Editor.app");
                    using var client = new ApiClient(Int32.Parse(File.ReadAllText(global::EvteFen.ZalbevanWebSocketServer.GetPortFileName()).Trim()));

                    // The check reads the package file that the plugin name parameter names.
                    var applications = client.Call("startPluginApplicationsCheck", new JObject { ["pluginName"] = package });
                    Assert.Equal("com.example.zbjobs.editor", (String)applications.Single()["BundleName"]);

                    editor.Terminate();
                    var changed = client.NextEvent(global::EvteFen.ServiceStrings.OnPluginApplicationsToCloseListChanged);
                    Assert.Empty(changed["Data"]["Applications"]);
                });
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        /// <summary>A client of the configuration API (websocket /api/v1): answers by id, events (id 0) apart.</summary>
        private sealed class ApiClient : IDisposable
        {
            private readonly ClientWebSocket _socket = new ClientWebSocket();
            private readonly BlockingCollection<JObject> _answers = new BlockingCollection<JObject>();
            private readonly BlockingCollection<JObject> _events = new BlockingCollection<JObject>();
            private Int32 _lastId;

            public ApiClient(Int32 port)
            {
                Assert.True(this._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/api/v1"), CancellationToken.None).Wait(TimeSpan.FromSeconds(20)));
                // websocket-sharp's server drops a connection whose first message comes in while it opens the
                // session (it hands that message to Delegate.BeginInvoke, which .NET does not support).
                Thread.Sleep(500);
                Task.Run(this.ReceiveAsync);
            }

            public JToken Call(String name, JObject parameters)
            {
                var id = ++this._lastId;
                var request = Encoding.UTF8.GetBytes(new JObject { ["id"] = id, ["name"] = name, ["parameters"] = parameters }.ToString());
                this._socket.SendAsync(request, WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                while (this._answers.TryTake(out var answer, TimeSpan.FromSeconds(30)))
                {
                    if ((Int32)answer["Id"] == id)
                    {
                        Assert.False((Boolean)answer["Failed"], $"{name} failed: {answer["ErrorMessage"]}");
                        return answer["Data"];
                    }
                }

                throw new TimeoutException($"no answer to {name}");
            }

            public JObject NextEvent(String name)
            {
                while (this._events.TryTake(out var item, TimeSpan.FromSeconds(20)))
                {
                    if (name.Equals((String)item["Name"], StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }

                throw new TimeoutException($"no event {name}");
            }

            public void Dispose() => this._socket.Abort();

            private async Task ReceiveAsync()
            {
                var buffer = new Byte[1 << 20];
                var message = new MemoryStream();
                while (this._socket.State == WebSocketState.Open)
                {
                    var received = await this._socket.ReceiveAsync(new ArraySegment<Byte>(buffer), CancellationToken.None);
                    message.Write(buffer, 0, received.Count);
                    if (received.EndOfMessage)
                    {
                        var json = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                        ((Int32)json["Id"] == 0 ? this._events : this._answers).Add(json);
                    }
                }
            }
        }
    }
}
