namespace Zalbevan.Tests.ConfigApi
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Xunit;

    /// <summary>
    /// The tests that start the service run alone: the service holds the machine-wide message-server
    /// and control-bus names that other tests listen on themselves.
    /// </summary>
    [CollectionDefinition("ConfigApi", DisableParallelization = true)]
    public sealed class ConfigApiCollection
    {
    }

    /// <summary>
    /// The service as the README starts it (ServiceHost, the service's start program), with the
    /// directories Helpers reads (data, temp, common data) in a folder of its own, and a websocket
    /// client of its configuration API at /api/v1 on the port the service writes to its port file.
    /// </summary>
    public sealed class ConfigApiService : IDisposable
    {
        private readonly ConcurrentDictionary<Int32, TaskCompletionSource<JObject>> _pending = new ConcurrentDictionary<Int32, TaskCompletionSource<JObject>>();
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly StringBuilder _output = new StringBuilder();
        private readonly Process _process;
        private Int32 _lastId;

        public ConfigApiService()
            : this(Path.Combine(Path.GetTempPath(), "zb-configapi-" + Guid.NewGuid().ToString("N").Substring(0, 8)))
        {
        }

        /// <summary>A service on the data an earlier one left in that folder (it keeps the folder), with these environment variables of its own.</summary>
        internal ConfigApiService(String rootDirectory, IReadOnlyDictionary<String, String> environment = null)
        {
            this.KeepFiles = Directory.Exists(rootDirectory);
            this.RootDirectory = rootDirectory;
            this.DataDirectory = Path.Combine(this.RootDirectory, "data");
            this.TempDirectory = Path.Combine(this.RootDirectory, "temp");
            Directory.CreateDirectory(this.DataDirectory);
            Directory.CreateDirectory(this.TempDirectory);
            Directory.CreateDirectory(Path.Combine(this.RootDirectory, "common"));

            var portFile = Path.Combine(this.TempDirectory, "port.txt");
            File.Delete(portFile);

            var hostDirectory = FindHostDirectory();
            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = hostDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            startInfo.ArgumentList.Add(Path.Combine(hostDirectory, "ZalbevanService.dll"));
            startInfo.Environment[Tracer.DataDirectoryVariable] = this.DataDirectory;
            startInfo.Environment[Helpers.TempDirectoryVariable] = this.TempDirectory;
            startInfo.Environment[Helpers.CommonDataDirectoryVariable] = Path.Combine(this.RootDirectory, "common");
            startInfo.Environment[global::BeldaZo.Native.NativeServiceWebSocketMessageHandler.PortVariable] = FreePort().ToString();
            foreach (var variable in environment ?? new Dictionary<String, String>())
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }

            this._process = Process.Start(startInfo);
            this._process.OutputDataReceived += (sender, e) => this.AddOutput(e.Data);
            this._process.ErrorDataReceived += (sender, e) => this.AddOutput(e.Data);
            this._process.BeginOutputReadLine();
            this._process.BeginErrorReadLine();

            // The service writes its port once the API listens.
            var stopwatch = Stopwatch.StartNew();
            while (!File.Exists(portFile) || String.IsNullOrWhiteSpace(File.ReadAllText(portFile)))
            {
                if (this._process.HasExited || stopwatch.Elapsed > TimeSpan.FromSeconds(90))
                {
                    var output = this.Output;
                    this.Dispose();
                    throw new InvalidOperationException($"The service wrote no port file. Output:\n{output}");
                }

                Thread.Sleep(100);
            }

            this.Port = Int32.Parse(File.ReadAllText(portFile).Trim());
            this.Connect();
        }

        /// <summary>A client of the API of a service started in this process (tests/Service's RunService), on the port it wrote.</summary>
        internal ConfigApiService(Int32 port)
        {
            this.Port = port;
            this.Connect();
        }

        public String RootDirectory { get; }

        /// <summary>Leaves the folder in place when the service stops (for a service started on it again).</summary>
        public Boolean KeepFiles { get; set; }

        public String DataDirectory { get; }

        public String TempDirectory { get; }

        public Int32 Port { get; }

        /// <summary>Events the service pushed (id 0), in arrival order.</summary>
        public BlockingCollection<JObject> Events { get; } = new BlockingCollection<JObject>();

        public String Output
        {
            get
            {
                lock (this._output)
                {
                    return this._output.ToString();
                }
            }
        }

        /// <summary>Sends one request and answers the service's response to it (its id).</summary>
        public JObject Send(String name, Object parameters = null, Object data = null)
        {
            var id = Interlocked.Increment(ref this._lastId);
            var completion = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            this._pending[id] = completion;

            var request = new JObject { ["id"] = id, ["name"] = name };
            if (parameters != null)
            {
                request["parameters"] = new JObject(JObject.FromObject(parameters).Properties().Select(p => new JProperty(p.Name, p.Value.Type == JTokenType.Boolean ? ((Boolean)p.Value ? "true" : "false") : p.Value.ToString())));
            }

            if (data != null)
            {
                request["data"] = JToken.FromObject(data);
            }

            var bytes = Encoding.UTF8.GetBytes(request.ToString(Formatting.None));
            lock (this._socket)
            {
                this._socket.SendAsync(new ArraySegment<Byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }

            Assert.True(completion.Task.Wait(TimeSpan.FromSeconds(30)), $"no response to {name} within 30 s. Output:\n{this.Output}");
            return completion.Task.Result;
        }

        /// <summary>Sends one request that must succeed and answers its data.</summary>
        public JToken Call(String name, Object parameters = null, Object data = null)
        {
            var response = this.Send(name, parameters, data);
            Assert.False((Boolean)response["Failed"], $"{name} failed: {response["ErrorCode"]} {response["ErrorMessage"]}");
            return response["Data"];
        }

        /// <summary>Waits for the next pushed event of that name.</summary>
        public JObject NextEvent(String name, Int32 timeoutMilliseconds = 10000)
        {
            var stopwatch = Stopwatch.StartNew();
            while (this.Events.TryTake(out var item, Math.Max(0, timeoutMilliseconds - (Int32)stopwatch.ElapsedMilliseconds)))
            {
                if (name.Equals((String)item["Name"], StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            throw new TimeoutException($"no event '{name}' within {timeoutMilliseconds} ms");
        }

        /// <summary>Waits until the condition holds, asking every 200 ms, at most the seconds given.</summary>
        public void WaitUntil(Func<Boolean> condition, String what, Int32 seconds = 30)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(seconds), $"not within {seconds} s: {what}. Output:\n{this.Output}");
                Thread.Sleep(200);
            }
        }

        /// <summary>Every file under the service's data directory whose name matches the pattern.</summary>
        public String[] DataFiles(String pattern) => Directory.GetFiles(this.DataDirectory, pattern, SearchOption.AllDirectories);

        public void Dispose()
        {
            try
            {
                this._socket.Abort();
            }
            catch (Exception)
            {
            }

            if (this._process != null && !this._process.HasExited)
            {
                // SIGTERM: the start program stops the service as it does for a system stop.
                Process.Start("kill", $"-TERM {this._process.Id}")?.WaitForExit();
                if (!this._process.WaitForExit(20000))
                {
                    this._process.Kill(true);
                }
            }

            this._process?.Dispose();
            try
            {
                if (!this.KeepFiles && this.RootDirectory != null)
                {
                    Directory.Delete(this.RootDirectory, true);
                }
            }
            catch (Exception)
            {
            }
        }

        private void Connect()
        {
            this._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{this.Port}/api/v1"), CancellationToken.None).Wait(TimeSpan.FromSeconds(20));
            // websocket-sharp's server drops a connection whose first message comes in while it opens the
            // session (it hands that message to Delegate.BeginInvoke, which .NET does not support).
            Thread.Sleep(500);
            Task.Run(this.ReceiveLoopAsync);
        }

        private async Task ReceiveLoopAsync()
        {
            var buffer = new Byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (this._socket.State == WebSocketState.Open)
                {
                    var result = await this._socket.ReceiveAsync(new ArraySegment<Byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }

                    var json = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);

                    var id = (Int32)json["Id"];
                    if (id > 0 && this._pending.TryRemove(id, out var completion))
                    {
                        completion.TrySetResult(json);
                    }
                    else if (id == 0)
                    {
                        this.Events.Add(json);
                    }
                }
            }
            catch (Exception ex)
            {
                this.AddOutput("client: " + ex.Message);
            }
        }

        private void AddOutput(String line)
        {
            if (line != null)
            {
                lock (this._output)
                {
                    this._output.AppendLine(line);
                }
            }
        }

        internal static Int32 FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The start program's output folder (beside the tests' with ZB_OUT, or ServiceHost/bin).</summary>
        private static String FindHostDirectory()
        {
            var testDirectory = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var framework = testDirectory.Name;
            var configuration = testDirectory.Parent.Name;
            var candidates = new[]
            {
                Path.Combine(testDirectory.Parent.Parent.Parent.FullName, "ServiceHost", configuration, framework),
                Path.Combine(testDirectory.Parent.Parent.Parent.Parent.FullName, "ServiceHost", "bin", configuration, framework),
            };

            return candidates.FirstOrDefault(directory => File.Exists(Path.Combine(directory, "ZalbevanService.dll")))
                ?? throw new InvalidOperationException("ServiceHost is not built: " + String.Join(", ", candidates));
        }
    }
}
