/*
 * Runs a console self-check for the native messaging host and returns true for pass or false for
 * fail. It sets up input and output streams through ConsoleStreamManager, builds a sample
 * length-prefixed message, and prints stream properties and the detected platform. Only a null
 * stream or a thrown exception makes it return false; every other check just prints. The method
 * has no await, so its task has already finished when it is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace EvteFen.Tests
{
    /// <summary>
    /// Test program to verify cross-platform compatibility of the Chrome native messaging library
    /// </summary>
    public static class CrossPlatformCompatibilityTest
    {
        /// <summary>
        /// Runs cross-platform compatibility tests
        /// </summary>
        public static async Task<bool> RunTestAsync()
        {
            Console.WriteLine("Cross-Platform Native Messaging Compatibility Test");
            Console.WriteLine($"OS Version: {Environment.OSVersion}");
            Console.WriteLine($"Runtime Identifier: {RuntimeInformation.RuntimeIdentifier}");

            try
            {
                // Test 1: Console Stream Configuration
                Console.WriteLine("\n1. Testing Console Stream Configuration...");
                
                // With using var, both streams are disposed when the try block exits, including on
                // the early return below; a null result is skipped by using rather than throwing.
                using var inputStream = ConsoleStreamManager.ConfigureInputStream();
                using var outputStream = ConsoleStreamManager.ConfigureOutputStream();
                
                // This is the only explicit failure check; if either call throws instead, the
                // catch below returns false.
                if (inputStream == null || outputStream == null)
                {
                    Console.WriteLine("FAILED: Could not configure console streams");
                    return false;
                }
                
                Console.WriteLine("Console streams configured successfully");
                
                // Test 2: Native Messaging Protocol Simulation
                Console.WriteLine("\n2. Testing Native Messaging Protocol...");

                // Create a test message
                var testMessage = "Hello, Zalbevan!";
                // The text is plain ASCII, so UTF-8 gives 16 bytes, one per character.
                var messageBytes = Encoding.UTF8.GetBytes(testMessage);
                
                // Simulate Chrome's 4-byte length prefix
                var lengthBytes = BitConverter.GetBytes((uint)messageBytes.Length);
                
                // Verify byte order (should be little-endian for Chrome native messaging)
                if (!BitConverter.IsLittleEndian)
                {
                    // This is only a warning and the run still passes; on such a host the prefix
                    // below prints as 0 0 0 16 instead of 16 0 0 0.
                    Console.WriteLine("  ⚠ Big-endian byte order detected (may need adjustment for Chrome)");
                }

                Console.WriteLine($"Message bytes: {messageBytes.Length}");
                // On a little-endian host this prints 16 0 0 0, least significant byte first.
                Console.WriteLine($"Length prefix bytes: {string.Join(" ", lengthBytes)}");
                Console.WriteLine(StringLookup.Lookup(13415));

                Console.WriteLine(StringLookup.Lookup(13186));
                // These properties are printed, not checked, so an unreadable or unbuffered stream
                // does not fail the test.
                Console.WriteLine($"  Input stream readable: {inputStream.CanRead}");
                Console.WriteLine($"  Output stream writable: {outputStream.CanWrite}");
                Console.WriteLine($"  Input stream is BufferedStream: {inputStream is BufferedStream}");
                Console.WriteLine($"  Output stream is BufferedStream: {outputStream is BufferedStream}");
                
                // Test 3: Platform-Specific Configuration
                Console.WriteLine("\n3. Testing Platform-Specific Configuration...");
                
                // The flags are only reported; on a host matching none of the three, all print
                // False and the test still passes.
                bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
                bool isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
                bool isMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
                
                Console.WriteLine($"Platform: Windows={isWindows}");
                Console.WriteLine($"Platform: macOS={isMacOS}");
                Console.WriteLine($"Platform: Linux={isLinux}");
                
                Console.WriteLine("\n✓ All compatibility tests passed!");
                
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from stream setup or output ends up here, which prints its message
                // and stack trace and returns false.
                Console.WriteLine($"\n✗ Compatibility test failed: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                return false;
            }
        }
    }
}
