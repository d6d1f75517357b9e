// Start of the cloud stand-in (see CloudServer.cs):
//   dotnet ZalbevanCloudStub.dll [--port 8790] [--data <folder, default: stubs/Cloud/data, copied beside the program as cloud-data>] [--inbox <folder>]
// It runs until Ctrl+C or SIGTERM.
namespace Zalbevan.Stubs.Cloud
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;

    public static class Program
    {
        public static Int32 Main(String[] args)
        {
            var port = 8790;
            var dataDirectory = Path.Combine(AppContext.BaseDirectory, "cloud-data");
            var inboxDirectory = Path.Combine(Path.GetTempPath(), "zalbevan-cloud-inbox");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = Int32.Parse(args[i + 1]); break;
                    case "--data": dataDirectory = args[i + 1]; break;
                    case "--inbox": inboxDirectory = args[i + 1]; break;
                    default: Console.Error.WriteLine($"unknown option {args[i]}"); return 1;
                }
            }

            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });

            using var server = new CloudServer(dataDirectory, inboxDirectory);
            server.Start(port);
            Console.WriteLine($"Cloud stand-in at {server.BaseUrl}, serving {dataDirectory}, inbox {inboxDirectory}");
            stop.Wait();
            return 0;
        }
    }
}
