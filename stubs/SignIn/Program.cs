// Start of the sign-in authority stand-in (see SignInServer.cs):
//   dotnet ZalbevanSignInStub.dll [--port 44300] [--data ~/.zalbevan-stubs/signin] [--users users.json]
// It runs until Ctrl+C or SIGTERM.
namespace Zalbevan.Stubs.SignIn
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;

    public static class Program
    {
        public static String DefaultDataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".zalbevan-stubs", "signin");

        public static async Task<Int32> Main(String[] args)
        {
            var port = 44300;
            var dataDirectory = DefaultDataDirectory;
            var usersFile = Path.Combine(AppContext.BaseDirectory, "signin", "users.json");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = Int32.Parse(args[i + 1]); break;
                    case "--data": dataDirectory = args[i + 1]; break;
                    case "--users": usersFile = args[i + 1]; break;
                    default: Console.Error.WriteLine($"unknown option {args[i]}"); return 1;
                }
            }

            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });

            await using var server = new SignInServer(dataDirectory, usersFile);
            await server.StartAsync(port);
            Console.WriteLine($"Sign-in stand-in at {server.BaseUrl}; its clients trust it with SSL_CERT_FILE={server.CertificateBundlePath}");
            try
            {
                await Task.Delay(Timeout.Infinite, stop.Token);
            }
            catch (OperationCanceledException)
            {
            }

            return 0;
        }
    }
}
