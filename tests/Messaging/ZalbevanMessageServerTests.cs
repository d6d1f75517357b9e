namespace Zalbevan.Tests.Messaging
{
    using System;
    using System.Threading;

    using Xunit;

    public class ZalbevanMessageServerTests
    {
        private class CalculatorHandler : ZalbevanMessageHandler
        {
            public CalculatorHandler() => this.ChannelName = "calculator";

            public ManualResetEventSlim Disconnected { get; } = new ManualResetEventSlim();

            private Object Add(ZalbevanMessageRequest request)
                => request.GetRequiredParameterInt32("a") + request.GetRequiredParameterInt32("b");

            // A helper of the handler's own: no request reaches it.
            private Int32 Operand(ZalbevanMessageRequest request) => request.GetRequiredParameterInt32("a");

            protected override void OnClientDisconnected(String clientId) => this.Disconnected.Set();
        }

        private class EchoClient : ZalbevanMessageSimpleClient
        {
            protected override Boolean TryPreProcessRequest(ZalbevanMessageRequest request, out Object response)
            {
                response = request.GetParameterString("text") + "!";
                return request.Name == "Echo";
            }
        }

        private static String NewServerName() => "zb-test-" + Guid.NewGuid().ToString("N");

        [Fact]
        public void RequestReachesTheMethodOfItsNameAndErrorsComeBack()
        {
            var server = new ZalbevanMessageServer();
            var handler = new CalculatorHandler();
            server.AddChannel(handler);
            var serverName = NewServerName();
            Assert.True(server.Start(serverName));
            using var client = new ZalbevanMessageSimpleClient { ChannelName = "calculator", MessageTimeout = 10 };
            try
            {
                Assert.True(client.Connect(serverName, "test client"));

                var add = new ZalbevanMessageRequest("Add");
                add.Parameters["a"] = "2";
                add.Parameters["b"] = "40";
                Assert.True(client.SendAndReceiveMessage(add, out var answer));
                Assert.Equal(42, answer.GetDataAsObject<Int32>());

                Assert.False(client.SendAndReceiveMessage(new ZalbevanMessageRequest("Multiply"), out var unknown));
                Assert.Equal(ZalbevanErrorCodes.NotSupported, unknown.ErrorCode);
                Assert.False(client.SendAndReceiveMessage(new ZalbevanMessageRequest("Operand"), out var helper));
                Assert.Equal(ZalbevanErrorCodes.NotSupported, helper.ErrorCode);

                var missing = new ZalbevanMessageRequest("Add");
                missing.Parameters["a"] = "2";
                Assert.False(client.SendAndReceiveMessage(missing, out var invalid));
                Assert.Equal(ZalbevanErrorCodes.InvalidParameter, invalid.ErrorCode);

                client.Disconnect();
                Assert.True(handler.Disconnected.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ServerRequestIsAnsweredByTheClient()
        {
            var server = new ZalbevanMessageServer();
            var handler = new CalculatorHandler();
            server.AddChannel(handler);
            var serverName = NewServerName();
            Assert.True(server.Start(serverName));
            using var client = new EchoClient { ChannelName = "calculator" };
            try
            {
                Assert.True(client.Connect(serverName, "echo"));
                SpinWait.SpinUntil(() => handler.ClientIds.Length == 1, TimeSpan.FromSeconds(10));

                var echo = new ZalbevanMessageRequest("Echo");
                echo.Parameters["text"] = "hello";
                Assert.True(handler.SendAndReceiveMessage(echo, out var answer));
                Assert.Equal("hello!", answer.GetDataAsObject<String>());
                Assert.False(handler.SendAndReceiveMessage(new ZalbevanMessageRequest("Other"), out _));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
