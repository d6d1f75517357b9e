/*
 * Switches standard input or output to binary mode on Windows, then wraps that console stream in a
 * 32 KB buffer for byte-level message reading and writing. On other platforms no mode change is
 * made and only the buffered stream is returned.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    public static class ConsoleStreamManager
    {
        private static class NativeConsole
        {
            /// <summary>
            /// _setmode from the C runtime sets how a file descriptor translates text, and both
            /// calls below treat a return of -1 as failure.
            /// </summary>
            [DllImport("msvcrt.dll", EntryPoint = "_setmode", SetLastError = true)]
            public static extern int _setmode(int fd, int mode);

            public const int StandardInput = 0;
            public const int StandardOutput = 1;
            public const int BinaryMode = 0x8000;
        }

        public static Stream ConfigureInputStream()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // A failed mode change throws instead of returning a stream whose line endings the
                // C runtime could still translate.
                if (NativeConsole._setmode(NativeConsole.StandardInput, NativeConsole.BinaryMode) == -1)
                {
                    throw new InvalidOperationException("Failed to set input to binary mode");
                }
            }
            return new BufferedStream(Console.OpenStandardInput(), 32768);
        }

        public static Stream ConfigureOutputStream()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (NativeConsole._setmode(NativeConsole.StandardOutput, NativeConsole.BinaryMode) == -1)
                {
                    throw new InvalidOperationException("Failed to set output to binary mode");
                }
            }
            return new BufferedStream(Console.OpenStandardOutput(), 32768);
        }
    }
}
