// Stand-in for a remote plugin running in its plugin host process (the plugin runtime the service starts
// with the plugin's entry point). It speaks the service's duplex websocket message format to the /remote
// endpoint named by ZALBEVAN_SERVER_URL: it introduces itself with InitConnection (plugin name and the
// connection id the service handed over), answers the service's requests for its action list, runs its
// command and adjustment, answers their texts, and ends when the service confirms the plugin's stop.
// Its plugin has one command ("Count", counts its runs) and one adjustment ("Level", sums its ticks; its
// reset, the command "$Reset$Level", sets it back to 0); each run is written to actions.log in the plugin's folder.
namespace RemotePluginHost
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Newtonsoft.Json.Linq;

    public static class Program
    {
        private static readonly Object SendLock = new Object();
        private static readonly Dictionary<Int64, TaskCompletionSource<JObject>> PendingResponses = new Dictionary<Int64, TaskCompletionSource<JObject>>();
        private static ClientWebSocket _socket;
        private static Int64 _lastSequenceNumber;
        private static String _folderPath;
        private static Int32 _count;
        private static Int32 _level;

        public static Int32 Main(String[] args)
        {
            var serverUrl = Environment.GetEnvironmentVariable("ZALBEVAN_SERVER_URL");
            var connectionId = Environment.GetEnvironmentVariable("ZALBEVAN_CONNECTION_ID");
            var pluginName = Environment.GetEnvironmentVariable("ZALBEVAN_REMOTE_PLUGIN_NAME");
            _folderPath = Environment.GetEnvironmentVariable("ZALBEVAN_REMOTE_PLUGIN_FOLDER_PATH") ?? Directory.GetCurrentDirectory();
            if (String.IsNullOrEmpty(serverUrl) || String.IsNullOrEmpty(pluginName))
            {
                Console.Error.WriteLine("RemotePluginHost: ZALBEVAN_SERVER_URL and ZALBEVAN_REMOTE_PLUGIN_NAME must be set");
                return 2;
            }

            _socket = new ClientWebSocket();
            _socket.ConnectAsync(new Uri(serverUrl), CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine($"RemotePluginHost: {pluginName} connected to {serverUrl}");

            var receiving = Task.Run(ReceiveLoopAsync);

            var initResponse = SendRequest("InitConnection", new JObject { ["pluginName"] = pluginName, ["moduleId"] = connectionId ?? "" });
            if (initResponse == null || initResponse["Data"]?.Type != JTokenType.Boolean || !(Boolean)initResponse["Data"])
            {
                Console.Error.WriteLine($"RemotePluginHost: the service refused the connection: {initResponse}");
                return 1;
            }

            receiving.Wait();
            Console.WriteLine($"RemotePluginHost: {pluginName} stopped");
            return 0;
        }

        private static JObject SendRequest(String name, JObject parameters)
        {
            var sequenceNumber = Interlocked.Increment(ref _lastSequenceNumber);
            var completion = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (PendingResponses)
            {
                PendingResponses[sequenceNumber] = completion;
            }

            Send(new JObject { ["Type"] = "Request", ["Name"] = name, ["SequenceNumber"] = sequenceNumber, ["Parameters"] = parameters });
            // A request with no answer within 10 seconds gives null, which Main treats as a
            // refused connection. Its entry stays in PendingResponses.
            return completion.Task.Wait(TimeSpan.FromSeconds(10)) ? completion.Task.Result : null;
        }

        private static void Send(JObject message)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
            lock (SendLock)
            {
                _socket.SendAsync(new ArraySegment<Byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        private static async Task ReceiveLoopAsync()
        {
            var buffer = new Byte[64 * 1024];
            var frame = new MemoryStream();
            while (_socket.State == WebSocketState.Open)
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<Byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                frame.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                var message = JObject.Parse(Encoding.UTF8.GetString(frame.ToArray()));
                frame.SetLength(0);
                var type = (String)message["Type"] ?? "Request";
                if (type.Equals("Response", StringComparison.OrdinalIgnoreCase))
                {
                    TaskCompletionSource<JObject> completion;
                    lock (PendingResponses)
                    {
                        PendingResponses.Remove((Int64)message["SequenceNumber"], out completion);
                    }

                    completion?.TrySetResult(message);
                }
                else if (type.Equals("Event", StringComparison.OrdinalIgnoreCase))
                {
                    if ("stopPluginConfirmed".Equals((String)message["Name"], StringComparison.OrdinalIgnoreCase))
                    {
                        await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "stopped", CancellationToken.None);
                        return;
                    }
                }
                else
                {
                    // Requests are answered off the reading loop, in the order they came.
                    var request = message;
                    _ = Task.Run(() => Answer(request));
                }
            }
        }

        private static void Answer(JObject request)
        {
            var name = (String)request["Name"];
            var parameters = request["Parameters"] as JObject ?? new JObject();
            var response = new JObject { ["Type"] = "Response", ["Name"] = name, ["SequenceNumber"] = request["SequenceNumber"], ["ErrorCode"] = "Success" };
            switch (name)
            {
                case "getActionList":
                    response["Data"] = new JObject
                    {
                        ["Commands"] = new JArray(new JObject { ["Name"] = "Count", ["DisplayName"] = "Count", ["Description"] = "Counts its runs", ["GroupName"] = "Remote" }),
                        ["Adjustments"] = new JArray(new JObject { ["Name"] = "Level", ["DisplayName"] = "Level", ["Description"] = "Sums its ticks", ["GroupName"] = "Remote", ["HasReset"] = true }),
                    };
                    break;
                // The reset case comes before the general executeCommand case, so $Reset$Level
                // sets the level to 0 without counting as a run of Count.
                case "executeCommand" when "$Reset$Level".Equals((String)parameters["actionId"]):
                    _level = 0;
                    Log($"executeCommand $Reset$Level {(String)parameters["actionParameter"]} level={_level}");
                    response["Data"] = true;
                    break;
                case "executeCommand":
                    _count++;
                    Log($"executeCommand {(String)parameters["actionId"]} {(String)parameters["actionParameter"]} count={_count}");
                    response["Data"] = true;
                    break;
                case "executeAdjustment":
                    // Ticks arrive as a string, and a missing value counts as 0, which leaves the
                    // level unchanged.
                    _level += Int32.Parse((String)parameters["ticks"] ?? "0");
                    Log($"executeAdjustment {(String)parameters["adjustmentId"]} {(String)parameters["actionParameter"]} level={_level}");
                    response["Data"] = true;
                    break;
                case "getActionText":
                    // Every action id other than Level gets the Count total. For example, after
                    // two Count runs and adjustments of 3 and -1 ticks, both texts are "2".
                    response["Data"] = new JObject { ["Text"] = "Level".Equals((String)parameters["actionId"]) ? _level.ToString() : _count.ToString() };
                    break;
                case "getActionImage":
                    // No action has an image here: Image is always null.
                    response["Data"] = new JObject { ["Image"] = null };
                    break;
                default:
                    response["ErrorCode"] = "NotSupported";
                    response["ErrorMessage"] = $"Unknown method '{name}'";
                    break;
            }

            Send(response);
        }

        private static void Log(String line)
        {
            Console.WriteLine("RemotePluginHost: " + line);
            File.AppendAllText(Path.Combine(_folderPath, "actions.log"), line + Environment.NewLine);
        }
    }
}
