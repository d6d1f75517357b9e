namespace Zalbevan.Tests.NativeMessagingHost
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Xunit;

    /// <summary>Runs alone: the host connects to the service's message server name, which no other test may hold meanwhile.</summary>
    [CollectionDefinition(nameof(NativeMessagingHostTests), DisableParallelization = true)]
    public class NativeMessagingHostCollection
    {
    }

    /// <summary>
    /// The native-messaging host as the browser starts it (frames on stdin/stdout), with the shared library's
    /// message server standing in for the service: a channel of the browser's web-extension name.
    /// </summary>
    [Collection(nameof(NativeMessagingHostTests))]
    public class NativeMessagingHostTests
    {
        private class WebExtensionChannel : ZalbevanMessageHandler
        {
            public WebExtensionChannel() => this.ChannelName = WebExtensionPlugin.GetChannelName("Chrome");

            public BlockingCollection<ZalbevanMessageRequest> Requests { get; } = new BlockingCollection<ZalbevanMessageRequest>();

            protected override Boolean TryPostProcessRequest(ZalbevanMessageRequest request, out Object response)
            {
                this.Requests.Add(request);
                response = true;
                return true;
            }
        }

        internal static Process StartHost(String argument = "chrome-extension://test/", String dataDirectory = null)
        {
            var hostPath = typeof(global::EvteFen.ChromeNativeMessaging).Assembly.Location;
            var startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            startInfo.ArgumentList.Add(hostPath);
            startInfo.ArgumentList.Add(argument);
            if (dataDirectory != null)
            {
                startInfo.Environment[Tracer.DataDirectoryVariable] = dataDirectory;
            }

            return Process.Start(startInfo);
        }

        internal static void WriteFrame(Stream stream, String json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            stream.Write(BitConverter.GetBytes(body.Length));
            stream.Write(body);
            stream.Flush();
        }

        internal static String ReadFrame(Stream stream)
        {
            var header = ReadExactly(stream, 4);
            return header == null ? null : Encoding.UTF8.GetString(ReadExactly(stream, BitConverter.ToInt32(header)));
        }

        private static Byte[] ReadExactly(Stream stream, Int32 length)
        {
            var buffer = new Byte[length];
            for (var offset = 0; offset < length;)
            {
                var read = stream.Read(buffer, offset, length - offset);
                if (read == 0)
                {
                    return null;
                }

                offset += read;
            }

            return buffer;
        }

        private static void RunWithHost(Action<WebExtensionChannel, Process, ZalbevanMessageServer> test)
        {
            var server = new ZalbevanMessageServer();
            var channel = new WebExtensionChannel();
            server.AddChannel(channel);
            // A service that an earlier test stopped may still hold the name for a moment.
            Assert.True(SpinWait.SpinUntil(() => server.Start(global::EvteFen.ServiceStrings.MessageServerName), TimeSpan.FromSeconds(30)));
            using var host = StartHost();
            try
            {
                Assert.True(Task.Run(() => { while (channel.ClientIds.Length == 0) { Task.Delay(50).Wait(); } }).Wait(TimeSpan.FromSeconds(20)), "the host did not attach to the web-extension channel");
                test(channel, host, server);
            }
            finally
            {
                if (!host.HasExited)
                {
                    host.Kill();
                }

                server.Stop();
            }
        }

        [Fact]
        public void BadFramesAreNotRelayed()
        {
            // A frame that is no JSON shape is rejected by the reader, and JSON that is not a request by the client;
            // neither is relayed, and the host goes on reading: the next frame is relayed.
            RunWithHost((channel, host, server) =>
            {
                WriteFrame(host.StandardInput.BaseStream, "{\"Name\":\"Unbalanced\"");
                WriteFrame(host.StandardInput.BaseStream, "[1,2]");
                WriteFrame(host.StandardInput.BaseStream, "{\"Name\":\"AfterRejection\"}");
                Assert.True(channel.Requests.TryTake(out var request, TimeSpan.FromSeconds(10)), "the frame after the rejected ones was not relayed");
                Assert.Equal("AfterRejection", request.Name);
                Assert.False(host.HasExited);
            });
        }

        [Fact]
        public void HostEndsWhenTheServiceStops()
        {
            // The client's loss of the service stops the host (a graceful stop of at most 3 s, then exit code 0).
            RunWithHost((channel, host, server) =>
            {
                server.Stop();
                Assert.True(host.WaitForExit(15000), "the host outlived the service");
                Assert.Equal(0, host.ExitCode);
            });
        }

        [Fact]
        public void HostEndsOnCtrlC()
        {
            // Ctrl+C (SIGINT) ends the host's wait: it cleans up and returns 0 (without its handler SIGINT gives 130).
            RunWithHost((channel, host, server) =>
            {
                // A relayed frame tells that the host reads its input, after its Ctrl+C handler is set.
                WriteFrame(host.StandardInput.BaseStream, "{\"Name\":\"TabActivated\"}");
                Assert.True(channel.Requests.TryTake(out _, TimeSpan.FromSeconds(10)), "the host did not relay a frame");
                Process.Start("kill", $"-INT {host.Id}").WaitForExit();
                // Its stop gives the read of the browser's input, which does not end, 5 s; a busy machine adds to that.
                Assert.True(host.WaitForExit(30000), "the host did not end on Ctrl+C");
                Assert.Equal(0, host.ExitCode);
            });
        }

        [Theory]
        [InlineData("test-cross-platform-compatibility")]
        [InlineData("test-type-initialization-exception")]
        [InlineData("test-type-initialization-exception-safety")]
        [InlineData("test-plugin-communication", "Test 4: Error conditions and edge cases")]
        [InlineData("test-delayed-logging")]
        [InlineData("test-garlanix-service-disconnection")]
        public void SelfCheckCommandPasses(String command, String lastLogLine = null)
        {
            // The plugin-communication check's messages (a type such as "plugin_action") are read, so it gets to its last test.
            var dataDirectory = Directory.CreateTempSubdirectory("zb-host004-").FullName;
            File.WriteAllText(Path.Combine(dataDirectory, "EnableLogging"), "");
            using var host = StartHost(command, dataDirectory);
            host.StandardInput.Close();
            host.StandardOutput.ReadToEndAsync();
            host.StandardError.ReadToEndAsync();
            Assert.True(host.WaitForExit(60000), command + " did not end");
            Assert.Equal(0, host.ExitCode);
            if (lastLogLine != null)
            {
                Assert.Contains(lastLogLine, File.ReadAllText(Path.Combine(dataDirectory, "EvteFen.NativeMessagingHost.log")));
            }
        }
    }
}
