namespace Zalbevan.Tests.Messaging
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Threading;

    using global::EvteFen;
    using Newtonsoft.Json.Linq;
    using WebSocketSharp;
    using Xunit;

    public class DuplexWebSocketServerTests
    {
        private class GreetingHandler : DuplexWebSocketServerMessageHandler
        {
            private Object Greet(DuplexWebSocketRequest request) => "Hello " + request.GetRequiredParameterString("name");
        }

        [Fact]
        public void ClientRequestIsAnsweredByTheMethodOfItsNameAndServerRequestByTheClient()
        {
            var server = new DuplexWebSocketServer();
            var handler = new GreetingHandler();
            server.AddEndpoint(handler, "Greeting", "/greeting");
            var portFileName = "zb-test-" + Guid.NewGuid().ToString("N") + ".port";
            Assert.True(server.Start(0, portFileName));
            var answers = new BlockingCollection<JObject>();
            using var client = new WebSocket($"ws://127.0.0.1:{File.ReadAllText(Path.Combine(Helpers.GetZalbevanTempDirectory(), portFileName))}/greeting");
            try
            {
                client.OnMessage += (sender, e) =>
                {
                    var message = JObject.Parse(e.Data);
                    if (message.Value<String>("Type") == "Request")
                    {
                        client.Send(new JObject { ["Type"] = "Response", ["Name"] = message["Name"], ["SequenceNumber"] = message["SequenceNumber"], ["Data"] = 42 }.ToString());
                    }
                    else
                    {
                        answers.Add(message);
                    }
                };
                client.Connect();
                // websocket-sharp's server drops a connection whose first message comes in while it opens the
                // session (it hands that message to Delegate.BeginInvoke, which .NET does not support).
                Thread.Sleep(500);

                client.Send("{\"Name\":\"Greet\",\"SequenceNumber\":1,\"Parameters\":{\"name\":\"Ada\"}}");
                Assert.True(answers.TryTake(out var greeting, TimeSpan.FromSeconds(10)));
                Assert.Equal("Hello Ada", greeting.Value<String>("Data"));

                client.Send("{\"Name\":\"Unknown\",\"SequenceNumber\":2}");
                Assert.True(answers.TryTake(out var unknown, TimeSpan.FromSeconds(10)));
                Assert.Equal(nameof(ZalbevanErrorCodes.NotSupported), unknown.Value<String>("ErrorCode"));

                Assert.Equal(42, handler.SendRequest(new DuplexWebSocketRequest("Answer")).GetDataAsObject<Int32>());
            }
            finally
            {
                server.Stop();
            }

            Assert.False(File.Exists(Path.Combine(Helpers.GetZalbevanTempDirectory(), portFileName)));
        }
    }
}
