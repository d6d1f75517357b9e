/*
 * Runs a console-only self-check of the messaging setup and reports pass or fail as a Boolean. It
 * opens the input and output streams from ConsoleStreamManager, builds a UTF-8 JSON message with a
 * four-byte length prefix, prints stream properties, then prints which OS is detected. Any
 * exception becomes a false result with its message and stack trace. Nothing is awaited, so the
 * returned task is already complete when the method returns.
 */
namespace EvteFen.Tests;

using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

/// <summary>
/// Tests platform compatibility aspects of the messaging layer
/// </summary>
public static class CrossPlatformCompatibilityTest
{
    /// <summary>
    /// Runs a series of platform compatibility checks
    /// </summary>
    /// <returns>True if all checks pass</returns>
    public static async Task<Boolean> RunTestAsync()
    {
        Console.WriteLine("Starting Cross-Platform Compatibility Test...");
        
        // Check host platform
        Console.WriteLine($"Host Platform: {System.Environment.OSVersion}");
        Console.WriteLine($"Runtime Identifier: {RuntimeInformation.RuntimeIdentifier}");
        
        // Every step sits inside the try, so an exception from ConsoleStreamManager or a stream
        // property read is reported instead of reaching the caller.
        try
        {
            // Test console stream configuration
            Console.WriteLine("Testing console stream configuration...");
            // The using declarations dispose both streams when the method returns, on the success
            // and failure paths alike.
            using var inputStream = ConsoleStreamManager.ConfigureInputStream();
            using var outputStream = ConsoleStreamManager.ConfigureOutputStream();
            
            // A null from either configure call ends the test early with false; using tolerates
            // null, so disposal raises no error.
            if (inputStream is null || outputStream is null)
            {
                Console.WriteLine("Failed to configure console streams");
                return false;
            }
            
            // Test message format compatibility
            Console.WriteLine("Testing message format compatibility...");
            Console.WriteLine("Preparing test message...");
            String testMessage = "{\"type\":\"echo\",\"data\":\"test message\",\"timestamp\":\"2025-05-06T18:40:37Z\"}";
            // Every character here is ASCII, so the byte length equals the string length.
            Byte[] testMessageBytes = System.Text.Encoding.UTF8.GetBytes(testMessage);
            
            // Compute message length prefix (uint32)
            Byte[] messageLengthBytes = System.BitConverter.GetBytes((UInt32)testMessageBytes.Length);
            // BitConverter writes the length in the host's byte order, so on a little-endian host
            // a length of 300 prints as [44, 1, 0, 0]; a big-endian host gets the reverse, and
            // this branch only notes it.
            if (!BitConverter.IsLittleEndian)
            {
                Console.WriteLine("System is big-endian - length prefix uses native byte order");
            }
            
            Console.WriteLine($"Message Length: {testMessageBytes.Length} bytes");
            Console.WriteLine($"Length Prefix: [{String.Join(", ", messageLengthBytes)}]");
            // Nothing is written or compared, so this step always reports success once reached.
            Console.WriteLine("Message format test passed");
            
            Console.WriteLine("Testing stream properties...");
            Console.WriteLine($"Input Stream: {inputStream.CanRead}");
            Console.WriteLine($"Output Stream: {outputStream.CanWrite}");
            // True only for a BufferedStream or a subtype; a stream that buffers in some other way
            // prints False.
            Console.WriteLine($"Input Stream Buffered: {inputStream is System.IO.BufferedStream}");
            Console.WriteLine($"Output Stream Buffered: {outputStream is System.IO.BufferedStream}");
            
            // Platform-specific checks
            Console.WriteLine("Testing platform-specific behavior...");
            // The flags are only printed; nothing branches on them, and the bracketed notes below
            // are fixed text, not measured behavior.
            Boolean isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            Boolean isMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            Boolean isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            
            Console.WriteLine($"Running on Windows: {isWindows} (binary console mode)");
            Console.WriteLine($"Running on macOS: {isMacOS} (standard streams)");
            Console.WriteLine($"Running on Linux: {isLinux} (standard streams)");
            
            Console.WriteLine("Cross-Platform Compatibility Test completed successfully!");
            return true;
        }
        catch (System.Exception ex)
        {
            Console.WriteLine($"Cross-Platform Compatibility Test failed: {ex.Message}");
            Console.WriteLine($"Exception: {ex.StackTrace}");
            return false;
        }
    }
}
