using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EvteFen
{
    /// <summary>
    /// Manages console I/O streams for Native Messaging on Windows platforms.
    /// </summary>
    public static class ConsoleStreamManager
    {
        /// <summary>
        /// Configures and initializes the console input stream for Native Messaging.
        /// </summary>
        /// <returns>A configured Stream for reading native messages.</returns>
        public static Stream ConfigureInputStream()
        {
            // Native messaging frames each message with a binary length prefix, so the stream must
            // not translate line endings; only Windows needs the mode switched.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // A return of -1 means the mode was not applied; continuing would risk corrupted
                // frames, so setup fails loudly instead.
                if (NativeMethods._setmode(NativeMethods.StandardInput, NativeMethods.BinaryMode) == -1)
                {
                    throw new InvalidOperationException("Failed to configure input stream mode on Windows platform.");
                }
            }

            // Reads are buffered so small length-prefix reads do not each hit the console handle.
            return new BufferedStream(Console.OpenStandardInput(), ConstantPool.GetInt(45));
        }

        /// <summary>
        /// Configures and initializes the console output stream for Native Messaging.
        /// </summary>
        /// <returns>A configured Stream for writing native messages.</returns>
        public static Stream ConfigureOutputStream()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (NativeMethods._setmode(NativeMethods.StandardOutput, NativeMethods.BinaryMode) == -1)
                {
                    throw new InvalidOperationException("Failed to configure output stream mode on Windows platform.");
                }
            }

            // Writes are buffered, so callers must flush after each message or the browser may not
            // receive it.
            return new BufferedStream(Console.OpenStandardOutput(), ConstantPool.GetInt(45));
        }

        /// <summary>
        /// Encapsulates low-level Windows API functionality for managing console stream modes.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// Binary translation mode flag passed to _setmode for the C runtime file descriptor.
            /// </summary>
            public const Int32 BinaryMode = 32768;

            /// <summary>
            /// C runtime file descriptor numbers: 0 is standard input, 1 is standard output.
            /// </summary>
            public const Int32 StandardInput = 0;

            public const Int32 StandardOutput = 1;

            /// <summary>
            /// Imports the Windows C runtime function to configure stream handling modes.
            /// </summary>
            /// <param name="fd">The file descriptor of the stream to configure.</param>
            /// <param name="mode">The mode to set for the stream.</param>
            /// <returns>-1 on error, previous mode on success.</returns>
            [DllImport("msvcrt.dll", SetLastError = true)]
            public static extern Int32 _setmode(Int32 fd, Int32 mode);
        }
    }
}
