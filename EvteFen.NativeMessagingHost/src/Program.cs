/*
 * Starts the host by handing the command-line arguments to ChromeNativeMessaging.Start, whose
 * result becomes the process exit code.
 */
namespace EvteFen
{
    using System;
    using System.Threading.Tasks;

    public static class Program
    {
        public static Task<Int32> Main(String[] args) => ChromeNativeMessaging.Start(args);
    }
}
