// Stand-in for the privileged installer helper ZalbevanInstaller (the service's InstallationManager starts it
// with admin rights and sends it "install:<plugin folder>" or "uninstall:<plugin folder>", one reply each).
// Nothing here runs with raised rights: it listens on the local connection "ZalbevanInstaller", checks that the
// plugin folder of the command exists, records the command in ZalbevanInstaller.log beside the plugin folder,
// and replies "success" or "failed". It ends when the service disconnects.
namespace ZalbevanInstaller
{
    using System;
    using System.IO;
    using System.Threading;

    using Zalbevan;
    using Zalbevan.LogiConnection;

    public static class Program
    {
        public const String ServerName = "ZalbevanInstaller";

        public static Int32 Main(String[] args)
        {
            using (var stopped = new ManualResetEventSlim(false))
            {
                var server = new LogiConnectionRawServer();
                var hadClient = false;
                server.ClientConnected += (sender, e) => hadClient = true;
                server.ClientDisconnected += (sender, e) => stopped.Set();
                server.MessageReceived += (sender, e) =>
                {
                    var reply = Helpers.TryDecodeUtf8String(e.Message, out var command) ? Run(command) : "unknown";
                    Byte[] data = null;
                    if (Helpers.TryEncodeUtf8String(reply, ref data))
                    {
                        server.SendMessageAsync(e.ClientId, data);
                    }
                };

                if (!server.Start(ServerName))
                {
                    Console.Error.WriteLine("ZalbevanInstaller: cannot listen on " + ServerName);
                    return 1;
                }

                // Ends when the service disconnects, or after a minute without any client.
                while (!stopped.Wait(TimeSpan.FromMinutes(1)) && hadClient)
                {
                }

                server.Stop();
                return 0;
            }
        }

        private static String Run(String command)
        {
            var separator = command.IndexOf(':');
            var operation = separator > 0 ? command.Substring(0, separator) : command;
            var path = separator > 0 ? command.Substring(separator + 1) : String.Empty;
            if ((operation != "install" && operation != "uninstall") || !Directory.Exists(path))
            {
                Console.Error.WriteLine($"ZalbevanInstaller: refused '{command}'");
                return "failed";
            }

            var logPath = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) ?? path, "ZalbevanInstaller.log");
            File.AppendAllText(logPath, $"{DateTime.UtcNow:O} {operation} {path}{Environment.NewLine}");
            Console.WriteLine($"ZalbevanInstaller: {operation} {path}");
            return "success";
        }
    }
}
