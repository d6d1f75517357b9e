/*
 * Self-checking routines for length-prefixed JSON message handling that return a Boolean pass or
 * fail instead of throwing. The header check builds in-memory streams holding a 4-byte length and
 * a zero-filled payload. It feeds each stream to a private reader that applies the framing rules:
 * a positive length of at most 1024, a full payload read, then a JSON parse. The concurrency check
 * runs JSON round trips from many thread-pool tasks and tallies failures in a shared counter.
 * RunAllTests starts the suite's checks together, then awaits each in turn, logging a result per
 * check and failing overall if any one fails.
 */
namespace EvteFen.Tests
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;

    /// <summary>
    /// Comprehensive data serialization integrity tests to ensure complex data types
    /// are properly synchronized across Chrome, extension, native host, and Zalbevan plugin components.
    /// Tests focus on JSON message marshalling with length headers, preventing data corruption.
    /// </summary>
    public static partial class DataSerializationIntegrityTests
    {
        /// <summary>
        /// Test corrupted message length headers that could cause synchronization issues.
        /// </summary>
        public static async Task<Boolean> TestCorruptedMessageLengthHeaders()
        {
            Log.Trace("Testing corrupted message length header scenarios");

            try
            {
                // Each case pairs a header value with the verdict the reader must give. -1, 0 and
                // Int32.MaxValue fall outside the reader's 1..1024 window, while 10 and 1 fall
                // inside it, so those two also depend on the payload that follows being read and
                // parsed.
                var testCases = new[]
                {
                    new { Name = "Negative message length", Length = -1, ExpectedResult = false },
                    new { Name = "Zero-length message header", Length = 0, ExpectedResult = false },
                    new { Name = "Extremely large message length", Length = Int32.MaxValue, ExpectedResult = false },
                    new { Name = "Small message length", Length = 10, ExpectedResult = true },
                    new { Name = "Single byte message length", Length = 1, ExpectedResult = true },
                };

                foreach (var testCase in testCases)
                {
                    Log.Trace($"Testing {testCase.Name} with length {testCase.Length}");

                    // A fresh stream per case; the header is written with BitConverter in the
                    // machine's byte order, the same order the reader uses to decode it.
                    using var corruptedStream = new MemoryStream();

                    // Write length header
                    await corruptedStream.WriteAsync(BitConverter.GetBytes(testCase.Length));

                    // Add some fake data if the header claims a reasonable size
                    if (testCase.Length > 0 && testCase.Length < 1024) // Reasonable test size
                    {
                        // The payload is zero bytes capped at 200: for length 10 that is 10 zeros,
                        // but a header between 201 and 1023 would get only 200 bytes and so fail
                        // the reader's full-length check.
                        var fakeData = new byte[Math.Min(testCase.Length, 200)];
                        await corruptedStream.WriteAsync(fakeData);
                    }

                    // Rewind so the reader starts at the header rather than at the end of what was
                    // just written.
                    corruptedStream.Position = 0;

                    // Test reading corrupted data
                    var result = await TestMessageReadingWithCorruptedStream(corruptedStream);
                    // The first mismatch ends the method with false, so later cases are not run.
                    if (result != testCase.ExpectedResult)
                    {
                        Log.Error($"Test case {testCase.Name} failed: expected {testCase.ExpectedResult}, got {result}");
                        return false;
                    }

                    Log.Trace($"Handled correctly: {testCase.Name}");
                }

                Log.Trace("Corrupted message length header tests completed successfully");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from a stream write, is logged and reported as a
                // failure rather than propagated.
                Log.Error(ex, "Corrupted message length header test failed");
                return false;
            }
        }

        /// <summary>
        /// Test concurrent serialization operations to check for race conditions.
        /// </summary>
        public static async Task<Boolean> TestConcurrentSerializationRaceConditions()
        {
            Log.Trace("Testing concurrent serialization for race conditions");

            try
            {
                // Test multiple threads attempting to use serialization simultaneously
                var concurrentTasks = new Task[20];
                // Shared by all tasks, so it is only changed through Interlocked.Increment.
                var errorCount = 0;

                for (var i = 0; i < 20; i++)
                {
                    // Copy the loop counter: the lambda would otherwise capture the single shared
                    // i, which may already have advanced when the task runs.
                    var taskId = i;
                    concurrentTasks[i] = Task.Run(async () =>
                    {
                        try
                        {
                            for (var iteration = 0; iteration < 10; iteration++)
                            {
                                // A Guid and the current time make each payload distinct, so the
                                // tasks are not serializing identical strings.
                                var testMessage = new
                                {
                                    taskId = taskId,
                                    iteration = iteration,
                                    timestamp = DateTime.UtcNow,
                                    data = $"Concurrent test data from task {taskId} iteration {iteration} {Guid.NewGuid()}"
                                };

                                var jsonString = JsonConvert.SerializeObject(testMessage);
                                // The parsed object is discarded; only a thrown exception or an
                                // empty string counts as an error.
                                JsonConvert.DeserializeObject(jsonString);

                                if (string.IsNullOrEmpty(jsonString))
                                {
                                    Interlocked.Increment(ref errorCount);
                                    Log.Error($"Concurrent serialization failed on task {taskId} iteration {iteration}: empty result");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception ends this task's remaining iterations and adds just one
                            // to the count, however many iterations were left.
                            Interlocked.Increment(ref errorCount);
                            Log.Error(ex, $"Concurrent serialization failed on task {taskId} with exception");
                        }
                    });
                }

                // Exceptions are caught inside each task, so the tally, not WhenAll, is what
                // reports failures.
                await Task.WhenAll(concurrentTasks);

                if (errorCount > 0)
                {
                    Log.Error($"Concurrent serialization had {errorCount} errors out of 20 tasks");
                    return false;
                }

                // 20 tasks times 10 iterations gives 200 round trips.
                Log.Trace($"Concurrent serialization test completed successfully: {20 * 10} operations without errors");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Concurrent serialization test failed");
                return false;
            }
        }

        /// <summary>
        /// Helper method to test message reading with potentially corrupted streams.
        /// </summary>
        private static async Task<Boolean> TestMessageReadingWithCorruptedStream(Stream corruptedStream)
        {
            try
            {
                // Read length header
                var lengthBuffer = new byte[4];
                // A single ReadAsync call; a stream holding fewer than 4 bytes, such as an empty
                // one, is rejected here.
                var bytesRead = await corruptedStream.ReadAsync(lengthBuffer);
                if (bytesRead != 4)
                {
                    return false;
                }

                // Decoded in machine byte order. Lengths of zero or below and anything over 1024
                // are rejected before the buffer is allocated, so a header of Int32.MaxValue does
                // not lead to a 2 GB allocation.
                var messageLength = BitConverter.ToInt32(lengthBuffer, 0);

                // Detect potentially corrupted message lengths
                if (messageLength <= 0 || messageLength > 1024)
                {
                    return false;
                }

                // Try to read message payload
                var messagePayload = new byte[messageLength];
                // Also a single read; if the stream holds fewer bytes than the header claims, the
                // count falls short and the message is rejected.
                bytesRead = await corruptedStream.ReadAsync(messagePayload);

                if (bytesRead != messageLength)
                {
                    return false;
                }

                // Try to parse the message
                try
                {
                    // Zero bytes decode to NUL characters, not an empty string, so a zero-filled
                    // payload passes the empty check and its verdict rests on the JSON parse.
                    var messageJson = Encoding.UTF8.GetString(messagePayload);

                    if (string.IsNullOrEmpty(messageJson))
                    {
                        return false;
                    }

                    // Parsed only to see whether it throws; the result is ignored and any parse
                    // failure maps to false.
                    JsonConvert.DeserializeObject(messageJson);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            catch
            {
                // The outer catch turns stream errors into false, so the helper does not throw to
                // its callers.
                return false;
            }
        }

        /// <summary>
        /// Run all data serialization integrity tests.
        /// </summary>
        public static async Task<Boolean> RunAllTests()
        {
            Log.Trace("=== Data Serialization Integrity Test Suite ===");

            // Calling each method here starts its task at once, so the checks run concurrently;
            // the array just pairs each name with its pending task.
            var testResults = new[]
            {
                ("Corrupted Message Length Headers", TestCorruptedMessageLengthHeaders()),
                ("JSON Serialization Edge Cases", TestJsonSerializationEdgeCases()),
                ("Concurrent Serialization Race Conditions", TestConcurrentSerializationRaceConditions()),
                ("Stream Corruption Scenarios", TestStreamCorruptionScenarios())
            };

            var overallSuccess = true;

            foreach (var (testName, testTask) in testResults)
            {
                Log.Trace($"Starting test: {testName}...");
                // Awaited in listed order; a failing check does not stop later ones from being
                // awaited and logged.
                var result = await testTask;

                if (!result)
                {
                    Log.Error($"{testName}: FAILED");
                    overallSuccess = false;
                }
                else
                {
                    Log.Trace($"{testName}: PASSED");
                }
            }

            Log.Trace($"Overall test result: {(overallSuccess ? "SUCCESS" : "FAILURE")} - " +
                       "Data serialization integrity validation completed!");

            // True only if every check returned true.
            return overallSuccess;
        }
    }
}
