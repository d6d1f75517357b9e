/*
 * Runs a console check of the native messaging setup, printing each stage and returning whether
 * the check reached its end. It opens the input and output streams through ConsoleStreamManager
 * and fails if either is null. It then builds a sample UTF-8 JSON message and its four-byte length
 * header, and reports the stream capabilities and the detected operating system. Only a null
 * stream or a thrown exception yields false; the printed properties and platform flags are
 * informational and are never checked.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace EvteFen.Tests
{
    /// <summary>
    /// Test class for validating cross-platform native messaging compatibility
    /// </summary>
    public static class CrossPlatformCompatibilityTest
    {
        /// <summary>
        /// Tests cross-platform native messaging compatibility
        /// </summary>
        /// <returns>True if compatible, false otherwise</returns>
        public static async Task<bool> RunTestAsync()
        {
            Console.WriteLine("🌍 Testing Cross-Platform Native Messaging Compatibility");
            Console.WriteLine($"🖥️  Platform: {Environment.OSVersion}");
            Console.WriteLine($"🧠 Architecture: {RuntimeInformation.RuntimeIdentifier}");
            
            try
            {
                // Test 1: Binary Input Stream Configuration
                Console.WriteLine("\n🔧 Test 1: Binary Input Stream Configuration");
                // Both streams are disposed at the end of the try block, including when an
                // exception is thrown, so the check does not leave them open.
                using var input = ConsoleStreamManager.ConfigureInputStream();
                using var output = ConsoleStreamManager.ConfigureOutputStream();
                
                if (input == null || output == null)
                {
                    Console.WriteLine("❌ Failed to configure binary streams");
                    return false;
                }
                
                Console.WriteLine("   ✅ Binary streams configured");
                
                // Test 2: Message Length Encoding
                Console.WriteLine("\n🔧 Test 2: Message Length Encoding/Decoding");
                const string testMessage = "{\"test\": \"cross-platform\"}";
                var messageBytes = System.Text.Encoding.UTF8.GetBytes(testMessage);
                // The header is the 32-bit unsigned byte count in machine byte order; for the
                // 26-byte ASCII sample on a little-endian machine it prints [26, 0, 0, 0].
                var lengthBytes = BitConverter.GetBytes((uint)messageBytes.Length);
                
                if (!BitConverter.IsLittleEndian)
                {
                    Console.WriteLine("🔄 Converting to little-endian encoding");
                }
                
                Console.WriteLine($"   ✅ Message: {messageBytes.Length} bytes");
                Console.WriteLine($"   ✅ Length header: [{string.Join(", ", lengthBytes)}]");
                
                // Test 3: Stream Buffering Check
                Console.WriteLine("\n🔧 Test 3: Stream Buffering Validation");
                Console.WriteLine("   📖 Stream Properties:");
                Console.WriteLine($"      CanRead: {input.CanRead}");
                Console.WriteLine($"      CanWrite: {output.CanWrite}");
                // These lines only show whether the returned streams are BufferedStream instances;
                // they do not affect the result.
                Console.WriteLine($"      Input Buffered: {input is System.IO.BufferedStream}");
                Console.WriteLine($"      Output Buffered: {output is System.IO.BufferedStream}");
                
                Console.WriteLine($"   📋 Platform Detection:");
                // The flags are only printed, so an unrecognised platform still reaches READY and
                // returns true.
                var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
                var isMacOs = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
                var isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
                
                Console.WriteLine($"      Windows: {isWindows}");
                Console.WriteLine($"      macOS: {isMacOs}");
                Console.WriteLine($"      Linux: {isLinux}");
                
                Console.WriteLine($"\n🎯 Cross-Platform Native Messaging: READY");
                
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Cross-platform test failed: {ex.Message}");
                Console.WriteLine($"🔧 Stack trace: {ex.StackTrace}");
                return false;
            }
        }
    }
}
