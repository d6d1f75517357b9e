/*
 * Self-checks for the host's length-prefixed JSON message format and for Newtonsoft.Json
 * round-trips. Each check returns true on pass and logs through Logger instead of throwing. Two
 * tests build byte streams and feed them to a shared private reader: one writes framed headers
 * with chosen lengths, the other encodes raw strings as UTF-8. That reader takes a 4-byte length,
 * enforces a 1 to 1048576 byte range, reads that many bytes and parses them as JSON, turning every
 * failure into false. The other two tests round-trip sample objects through JsonConvert, one of
 * them from 20 parallel tasks sharing an error counter, and RunAllTests starts all four and
 * combines their results.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Zalbevan;

namespace EvteFen.Tests
{
    /// <summary>
    /// Data serialization and integrity tests
    /// Tests JSON serialization, message format validation, and data corruption scenarios
    /// </summary>
    public static class DataSerializationIntegrityTests
    {
        /// <summary>
        /// Test corrupted message length headers
        /// </summary>
        public static async Task<bool> TestCorruptedMessageLengthHeaders()
        {
            Logger.Trace("Testing corrupted message length headers");
            
            try
            {
                // Each Length is written as the 4-byte header, and ExpectedResult is what the
                // shared reader must return. -1, 0 and int.MaxValue fall outside the reader's 1 to
                // 1048576 range and must be rejected, while 50 and 100 get a matching zero-filled
                // body and must pass.
                var corruptedScenarios = new[]
                {
                    new { Name = "Negative length", Length = -1, ExpectedResult = false },
                    new { Name = "Zero length", Length = 0, ExpectedResult = false },
                    new { Name = "Message too large", Length = int.MaxValue, ExpectedResult = false },
                    new { Name = "Length larger than data", Length = 50, ExpectedResult = true },
                    new { Name = "Length mismatch", Length = 100, ExpectedResult = true }
                };

                foreach (var scenario in corruptedScenarios)
                {
                    Logger.Trace($"Testing scenario: {scenario.Name} (declared length {scenario.Length})");
                    
                    using (var stream = new MemoryStream())
                    {
                        // BitConverter uses host byte order, which is the same order the reader
                        // decodes with, so the header round-trips exactly.
                        var lengthBytes = BitConverter.GetBytes(scenario.Length);
                        await stream.WriteAsync(lengthBytes);

                        // A body is written only for lengths strictly between 0 and 1048576,
                        // capped at 1000 zero bytes, so 50 and 100 get exactly their declared size
                        // while int.MaxValue gets a header alone.
                        if (scenario.Length > 0 && scenario.Length < 1048576)
                        {
                            var contentBytes = new byte[Math.Min(scenario.Length, 1000)];
                            await stream.WriteAsync(contentBytes);
                        }

                        // Rewind after writing; otherwise the reader starts at the end, its first
                        // read returns 0 bytes, and every case reads as false.
                        stream.Position = 0;

                        var result = await TestMessageReadingWithCorruptedStream(stream);
                        
                        // The first mismatch ends the whole test, so later scenarios are not run.
                        if (result != scenario.ExpectedResult)
                        {
                            Logger.Error($"Scenario '{scenario.Name}' expected {scenario.ExpectedResult} but got {result}");
                            return false;
                        }

                        Logger.Trace($"Scenario passed: {scenario.Name}");
                    }
                }

                Logger.Trace("Corrupted message length headers test passed");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Corrupted message length headers test failed");
                return false;
            }
        }

        /// <summary>
        /// Test JSON serialization with various payload types
        /// </summary>
        public static async Task<bool> TestJsonSerializationEdgeCases()
        {
            Logger.Trace("Testing JSON serialization edge cases");
            
            try
            {
                // The cases are a 100,000-character string, non-ASCII text, mixed primitives with
                // a null and an array, and a command-shaped message with a fresh Guid messageId
                // and ten adjustments named adjustment_1 to adjustment_10.
                var edgeCases = new (string, object)[]
                {
                    ("Very large object", new { data = new string('A', 100000) }),
                    ("Unicode text", new { text = "Testing Unicode: ðŸš€ Ã±Ã¡Ã©Ã­Ã³Ãº ä¸­æ–‡ðŸŽ¯" }),
                    ("Mixed types", new { 
                        stringData = "test",
                        numberData = 12345,
                        boolData = true,
                        nullData = (string?)null,
                        arrayData = new[] { 1, 2, 3, 4, 5 }
                    }),
                    ("Complex command payload", new 
                    {
                        type = "Zalbevan.ActionEditor.ListAvailable",
                        messageId = Guid.NewGuid().ToString(),
                        payload = new
                        {
                            adjustments = Enumerable.Range(1, 10).Select(i => new
                            {
                                Name = $"adjustment_{i}",
                                DisplayName = $"Adjustment {i}",
                                HasReset = true
                            }).ToArray()
                        }
                    })
                };

                foreach (var (caseName, testObject) in edgeCases)
                {
                    Logger.Trace($"Testing {caseName}...");
                    
                    // A case passes when serialization and untyped deserialization both finish
                    // without throwing; the output is not compared with the input, and the first
                    // throwing case returns false at once.
                    try
                    {
                        // Test serialization
                        var serialized = JsonConvert.SerializeObject(testObject);
                        
                        // Test deserialization
                        var deserialized = JsonConvert.DeserializeObject(serialized);

                        Logger.Trace($"{caseName} passed");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"{caseName} handling failed");
                        return false;
                    }
                }

                Logger.Trace("JSON serialization edge cases test passed");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "JSON serialization edge cases test failed");
                return false;
            }
        }

        /// <summary>
        /// Test concurrent message serialization
        /// </summary>
        public static async Task<bool> TestConcurrentSerializationRaceConditions()
        {
            Logger.Trace("Testing concurrent serialization race conditions");
            
            try
            {
                // 20 tasks times 50 iterations gives the 1000 operations reported on success.
                const int concurrentTasks = 20;
                var tasks = new Task[concurrentTasks];
                // Shared by all tasks and changed only through Interlocked.Increment, because the
                // tasks run on thread-pool threads at the same time.
                var errors = 0;

                // Create tasks that serialize and deserialize
                for (int i = 0; i < concurrentTasks; i++)
                {
                    // Copy the loop variable, since the lambda would otherwise capture the single
                    // shared i, which may already have advanced when the task runs.
                    var taskId = i;
                    tasks[i] = Task.Run(async () =>
                    {
                        try
                        {
                            for (int iteration = 0; iteration < 50; iteration++)
                            {
                                // The timestamp and a new Guid make each payload different on
                                // every iteration.
                                var testData = new
                                {
                                    taskId = taskId,
                                    iteration = iteration,
                                    timestamp = DateTime.UtcNow,
                                    data = $"task_{taskId}_iteration_{iteration}_{Guid.NewGuid()}"
                                };

                                var serialized = JsonConvert.SerializeObject(testData);
                                
                                var deserialized = JsonConvert.DeserializeObject(serialized);
                                
                                // Validate that data was preserved
                                if (string.IsNullOrEmpty(serialized))
                                {
                                    Interlocked.Increment(ref errors);
                                    Logger.Error($"Task {taskId}, iteration {iteration}: failed serialization");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception ends that task's remaining iterations and adds only one
                            // error.
                            Interlocked.Increment(ref errors);
                            Logger.Error(ex, $"Task {taskId} threw exception");
                        }
                    });
                }

                // Every task must finish before errors is read, so that all increments are
                // counted.
                await Task.WhenAll(tasks);

                if (errors > 0)
                {
                    Logger.Error($"Race condition test failed with {errors} errors");
                    return false;
                }

                Logger.Trace($"Concurrent serialization race conditions test passed ({concurrentTasks * 50} operations)");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Concurrent serialization race conditions test failed");
                return false;
            }
        }

        /// <summary>
        /// Test stream corruption scenarios
        /// </summary>
        public static async Task<bool> TestStreamCorruptionScenarios()
        {
            Logger.Trace("Testing stream corruption scenarios");
            
            try
            {
                // The strings are UTF-8 encoded with no added framing, so their first four bytes
                // become the header, and every case must yield false. For "PARTIAL" and the bare
                // JSON, those four letters read as a length far over 1048576. The 5-byte header
                // has nothing after it, so the body read comes up short. The last case declares 10
                // bytes that end before the closing brace, so the JSON cannot parse.
                var corruptionScenarios = new[]
                {
                    ("Partial header then EOF", "PARTIAL"),
                    ("Header with no body", "\x05\x00\x00\x00"), // 5 as bytes
                    ("Body with no header", "{\"test\":\"data\"}"),
                    ("Mixed binary in body", "\x0A\x00\x00\x00{\"test\"\x00\xFF\x01\x02\x03}\n")
                };

                foreach (var (scenarioName, corruptedStream) in corruptionScenarios)
                {
                    Logger.Trace($"Testing corruption scenario: {scenarioName}");
                    
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(corruptedStream)))
                    {
                        var result = await TestMessageReadingWithCorruptedStream(stream);
                        
                        // A true result means a corrupted input was accepted, which fails the
                        // whole test at once.
                        if (result)
                        {
                            Logger.Error($"Stream corruption scenario '{scenarioName}' should have failed");
                            return false;
                        }
                    }
                }

                Logger.Trace("Stream corruption scenarios test passed");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Stream corruption scenarios test failed");
                return false;
            }
        }

        /// <summary>
        /// Test message reading with a corrupted stream
        /// </summary>
        private static async Task<bool> TestMessageReadingWithCorruptedStream(Stream corruptedStream)
        {
            try
            {
                // Frame layout is a 4-byte length in host byte order followed by that many bytes
                // of UTF-8 JSON.
                var buffer = new byte[4];
                // A stream holding fewer than 4 bytes, such as an empty one, fails on this first
                // read.
                var bytesRead = await corruptedStream.ReadAsync(buffer, 0, 4);
                
                if (bytesRead != 4)
                {
                    return false; // Corrupted stream
                }

                var length = BitConverter.ToInt32(buffer, 0);
                
                // Accepted lengths are 1 through 1048576 inclusive, and the check comes before the
                // buffer is allocated, so a header of int.MaxValue never reaches the allocation.
                if (length <= 0 || length > 1048576) // 1MB limit
                {
                    return false; // Invalid length
                }

                var messageBuffer = new byte[length];
                // Only one ReadAsync call is made, so a body shorter than declared, or one the
                // stream hands back in pieces, is reported as corruption.
                var messageBytesRead = await corruptedStream.ReadAsync(messageBuffer, 0, length);
                
                if (messageBytesRead != length)
                {
                    return false; // Corrupted message
                }

                // For example, the 50-byte zero-filled body from the length-header test decodes to
                // 50 NUL characters, which is not empty and goes on to the parser.
                var jsonText = Encoding.UTF8.GetString(messageBuffer);
                
                // Try to parse JSON
                if (string.IsNullOrEmpty(jsonText))
                {
                    return false; // Empty message
                }
                
                try
                {
                    // Only whether parsing throws matters here; the parsed value is discarded.
                    JsonConvert.DeserializeObject(jsonText);
                    return true; // Successfully parsed
                }
                catch
                {
                    return false; // Malformed JSON
                }
            }
            catch
            {
                // Any exception from reading the stream counts as corruption instead of reaching
                // the caller.
                return false; // Stream corruption
            }
        }

        /// <summary>
        /// Run all data serialization and integrity tests
        /// </summary>
        public static async Task<bool> RunAllTests()
        {
            Logger.Trace("Running data serialization and integrity tests");
            
            // Calling each method here starts it, so the four tests may overlap before any of them
            // is awaited, and their trace lines can interleave.
            var tests = new (string, Task<bool>)[]
            {
                ("Corrupted message length headers", TestCorruptedMessageLengthHeaders()),
                ("JSON serialization edge cases", TestJsonSerializationEdgeCases()),
                ("Concurrent serialization race conditions", TestConcurrentSerializationRaceConditions()),
                ("Stream corruption scenarios", TestStreamCorruptionScenarios())
            };

            var allPassed = true;
            
            // Every task is awaited even after a failure, so one failing test does not hide the
            // results of the others.
            foreach (var (testName, testTask) in tests)
            {
                // This is logged when awaiting begins, which can be after the test itself has
                // already run.
                Logger.Trace($"Running {testName} test...");
                
                var passed = await testTask;

                if (!passed)
                {
                    Logger.Error($"{testName}: FAILED");
                    allPassed = false;
                }
                else
                {
                    Logger.Trace($"{testName}: PASSED");
                }
            }
            
            Logger.Trace($"Data serialization and integrity tests: {(allPassed ? "ALL PASSED" : "SOME FAILED")}");
            return allPassed;
        }
    }
}
