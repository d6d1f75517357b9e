/*
 * Runs self-checks on a reader for length-prefixed JSON and on Newtonsoft.Json round trips, each
 * returning true on a pass and logging through Trace and Error. Two stream tests build in-memory
 * streams from a 4-byte length header and a payload, pass them to
 * TestMessageReadingWithCorruptedStream, and compare its verdict with the one expected for each
 * case. The other two tests serialize anonymous objects, first one after another and then across
 * many concurrent tasks that share an interlocked error counter. RunAllTests starts all four,
 * awaits them in a fixed order and combines their results. Every test catches its own exceptions,
 * so a failure comes back as false rather than as an exception.
 */
namespace EvteFen.Tests
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using static global::Logger;
    
    /// <summary>
    /// Tests for DataSerializationError:4
    /// </summary>
    public static class DataSerializationIntegrityTests
    {
        public static async Task<Boolean> TestCorruptedMessageLengthHeaders()
        {
            Trace("Testing corrupted message length headers as per DataSerializationError analysis...");
            
            try
            {
                // Each case pairs a header value with the verdict the reader should give. The
                // first mismatch ends the test with false, so later cases do not run.
                var testCases = new[]
                {
                    new { Name = "Negative length message", Length = -1, ExpectedResult = false },
                    new { Name = "Zero length message", Length = 0, ExpectedResult = false },
                    new { Name = "Huge length mismatch", Length = 91, ExpectedResult = false },
                    new { Name = "Length too small", Length = 20, ExpectedResult = true },
                    new { Name = "Odd length header", Length = 92, ExpectedResult = false }
                };
                
                for (Int32 i = 0; i < testCases.Length; i++)
                {
                    var testCase = testCases[i];
                    Trace($"Testing: {testCase.Name}, header={testCase.Length}");
                    
                    using (var testStream = new MemoryStream())
                    {
                        // Write header
                        var lengthBytes = BitConverter.GetBytes(testCase.Length);
                        // BitConverter writes the Int32 in the machine's byte order, which is the
                        // order BitConverter.ToInt32 uses when the reader decodes it.
                        await testStream.WriteAsync(lengthBytes);
                        
                        // Write (possibly truncated) payload only for a usable length
                        if (testCase.Length > 0 && testCase.Length < 65536)
                        {
                            // The payload is all zero bytes, capped at 37, so any header above 37
                            // promises more bytes than the stream holds. For example, the 91 case
                            // writes 37 bytes, the reader's 91-byte read comes back short, and the
                            // verdict is false. Negative and zero headers get no payload at all.
                            var dataBytes = new Byte[Math.Min(testCase.Length, 37)];
                            await testStream.WriteAsync(dataBytes);
                        }
                        
                        // Rewinds to the header. Without this the reader would start at the end,
                        // read zero bytes and fail every case at the header check.
                        testStream.Position = 0;
                        
                        // Gives false for a bad header, a short body or unparsable JSON. The case
                        // passes only if that verdict equals ExpectedResult.
                        var actualResult = await TestMessageReadingWithCorruptedStream(testStream);
                        
                        if (actualResult != testCase.ExpectedResult)
                        {
                            Error($"{testCase.Name} failed: expected {testCase.ExpectedResult}, got {actualResult}");
                            return false;
                        }
                        
                        Trace($"Passed: {testCase.Name}");
                    }
                }
                
                Trace("All corrupted message length header scenarios passed");
                return true;
            }
            catch (Exception ex)
            {
                Error(ex, "TestCorruptedMessageLengthHeaders failed");
                return false;
            }
        }
        
        /// <summary>
        /// Contains no await, so it runs to completion on the caller's thread before its task is
        /// returned.
        /// </summary>
        public static async Task<Boolean> TestJsonSerializationEdgeCases()
        {
            Trace("Testing JSON serialization edge cases that might cause corruption...");
            
            try
            {
                // Test cases that might trigger the corruption seen in logs
                var testCases = new (String Name, Object Data)[]
                {
                    ("Empty objects", new { method = "userAuthorize", requestId = Guid.NewGuid(), data = new { } }),
                    ("Unicode content", new { method = "userAuthorize", requestId = Guid.NewGuid(), data = new { message = "한글 테스트" } }),
                    ("Large JSON object", new { 
                        method = "userAuthorize", 
                        requestId = Guid.NewGuid(), 
                        data = new { 
                            largeString = new string('A', 1000),
                            nestedObject = new { prop1 = "value1", prop2 = "value2", prop3 = 123, prop4 = true }
                        } 
                    })
                };
                
                // Each payload carries a fresh Guid, so the JSON text differs from run to run.
                for (Int32 i = 0; i < testCases.Length; i++)
                {
                    var (name, testData) = testCases[i];
                    Trace($"Testing: {name}");
                    
                    // Serialize to JSON
                    var json = JsonConvert.SerializeObject(testData);
                    Trace($"Serialized {name}: {json.Length} characters");
                    
                    // Deserialize back
                    var deserialized = JsonConvert.DeserializeObject(json);
                    
                    // Check for corruption (empty result when should contain data)
                    if (String.IsNullOrEmpty(json))
                    {
                        // Only an empty serialization counts as a failure here. An exception from
                        // serializing or deserializing goes to the catch below, which also returns
                        // false.
                        Error($"{name} failed - empty JSON result");
                        return false;
                    }
                    
                    Trace($"{name} serialization successful");
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Error(ex, "TestJsonSerializationEdgeCases failed");
                return false;
            }
        }
        
        public static async Task<Boolean> TestConcurrentSerializationRaceConditions()
        {
            Trace("Testing concurrent serialization operations for race conditions...");
            
            try
            {
                // 43 tasks of 20 messages each make 860 round trips, which is the count reported
                // on success.
                const Int32 NUM_TASKS = 43;
                const Int32 MESSAGES_PER_TASK = 20;
                
                // All tasks share this counter and change it only through Interlocked.Increment,
                // so failures that happen at the same moment are all counted.
                var errorCount = 0;
                var tasks = new Task[NUM_TASKS];
                
                // Start multiple concurrent serialization operations
                for (Int32 taskIndex = 0; taskIndex < NUM_TASKS; taskIndex++)
                {
                    // Copies the loop variable. A for-loop variable is one variable shared by
                    // every iteration, so a lambda that captured taskIndex directly could see a
                    // later value, or NUM_TASKS.
                    var localTaskIndex = taskIndex;
                    // Task.Run queues each lambda on the thread pool, so serialization calls from
                    // different tasks overlap.
                    tasks[taskIndex] = Task.Run(async () =>
                    {
                        // An exception stops only the rest of this task's messages. It is counted
                        // once and not rethrown, so Task.WhenAll completes normally.
                        try
                        {
                            for (Int32 msgIndex = 0; msgIndex < MESSAGES_PER_TASK; msgIndex++)
                            {
                                // Create and serialize a message
                                var testData = new
                                {
                                    taskId = localTaskIndex,
                                    messageId = msgIndex,
                                    timestamp = DateTime.UtcNow,
                                    content = $"Test message {localTaskIndex}-{msgIndex} with guid {Guid.NewGuid()}"
                                };
                                
                                // Serialize
                                var serialized = JsonConvert.SerializeObject(testData);
                                
                                // Deserialize back
                                JsonConvert.DeserializeObject(serialized);
                                
                                if (String.IsNullOrEmpty(serialized))
                                {
                                    Interlocked.Increment(ref errorCount);
                                    Error($"Task {localTaskIndex}, Message {msgIndex}: Serialization produced an empty result");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Interlocked.Increment(ref errorCount);
                            Error(ex, $"Task {localTaskIndex}: Exception");
                        }
                    });
                }
                
                // Wait for all tasks to complete
                await Task.WhenAll(tasks);
                
                // Read after Task.WhenAll, when every task has finished, so the count is final.
                if (errorCount > 0)
                {
                    Error($"Concurrent serialization test failed with {errorCount} errors");
                    return false;
                }
                else
                {
                    Trace($"Concurrent serialization test passed - {NUM_TASKS * MESSAGES_PER_TASK} messages serialized without corruption");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Error(ex, "TestConcurrentSerializationRaceConditions failed");
                return false;
            }
        }
        
        public static async Task<Boolean> TestStreamCorruptionScenarios()
        {
            Trace("Testing stream corruption scenarios...");
            
            try
            {
                // Test scenarios that might cause corruption
                var testCases = new[]
                {
                    ("Negative length message", -1, false),
                    ("Zero length message", 0, false),
                    ("Huge length mismatch", 91, false), // Length larger than actual data
                    ("Length too small", 40, false), // Actual data larger than total length
                    ("Odd length header", 92, false)
                };
                
                for (Int32 i = 0; i < testCases.Length; i++)
                {
                    var (testName, headerLength, expectedResult) = testCases[i];
                    Trace($"Testing: {testName} (header={headerLength}, expected={expectedResult})");
                    
                    using (var testStream = new MemoryStream())
                    {
                        // Write header
                        var lengthBytes = BitConverter.GetBytes(headerLength);
                        await testStream.WriteAsync(lengthBytes);
                        
                        // Write minimal on-actual data
                        var actualData = Encoding.UTF8.GetBytes(@"{""method"":""test"",""requestId"":""12345678-1234-1234-1234-123456789012"",""data"":{}}");
                        // Unlike the header test, every case gets the same 78-byte JSON body
                        // whatever its header, so the header alone decides how much the reader
                        // asks for. In the 91 case the read returns 78 bytes and the verdict is
                        // false.
                        await testStream.WriteAsync(actualData);
                        
                        // As in the header test, rewinds past both writes so reading starts at the
                        // length prefix.
                        testStream.Position = 0;
                        
                        var actualResult = await TestMessageReadingWithCorruptedStream(testStream);
                        
                        if (actualResult != expectedResult)
                        {
                            Error($"{testName} failed: expected {expectedResult}, got {actualResult}");
                            return false;
                        }
                        
                        Trace($"{testName} passed");
                    }
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Error(ex, "TestStreamCorruptionScenarios failed");
                return false;
            }
        }
        
        /// <summary>
        /// Returns true only when a 4-byte header gives a length from 1 to 65536, exactly that many
        /// bytes follow, and they decode and parse as JSON. Every other outcome, including any
        /// exception, returns false, so callers never see this method throw.
        /// </summary>
        private static async Task<Boolean> TestMessageReadingWithCorruptedStream(Stream testStream)
        {
            try
            {
                // Try to read a message as NMH protocol expects
                var lengthBuffer = new Byte[4];
                // A single read. The MemoryStream inputs used here return all remaining bytes up
                // to the buffer size in one call, so fewer than 4 means the stream ended inside
                // the header.
                var bytesRead = await testStream.ReadAsync(lengthBuffer);
                
                if (bytesRead != 4)
                {
                    return false; // Can't even read header
                }
                
                var messageLength = BitConverter.ToInt32(lengthBuffer, 0);
                
                // Rejects the length before the buffer is allocated, so a negative or oversized
                // header never sizes it. A length of exactly 65536 is allowed.
                if (messageLength <= 0 || messageLength > 65536) // Reasonable bounds
                {
                    return false; // Invalid length
                }
                
                var messageBuffer = new Byte[messageLength];
                // Bytes past messageLength are left unread. A header smaller than the body reads
                // only the first messageLength bytes.
                var actualBytesRead = await testStream.ReadAsync(messageBuffer);
                
                if (actualBytesRead != messageLength)
                {
                    return false; // Incomplete message
                }
                
                try
                {
                    var messageJson = Encoding.UTF8.GetString(messageBuffer);
                    if (String.IsNullOrEmpty(messageJson))
                    {
                        return false; // Empty JSON
                    }
                    
                    // Only whether parsing succeeds matters, and the parsed result is discarded.
                    // Text that is not valid JSON throws and goes to the inner catch.
                    JsonConvert.DeserializeObject(messageJson);
                    return true; // Successfully processed
                }
                catch
                {
                    return false; // JSON parsing failed
                }
            }
            catch
            {
                return false; // General processing failure
            }
        }
        
        public static async Task<Boolean> RunAllTests()
        {
            Trace("Starting DataSerializationError:4 integrity tests...");
            
            // Calling each method here starts it, so all four are already running, and the
            // synchronous JSON test has already finished, before the loop awaits the first. The
            // loop only collects results in the listed order.
            var tests = new (String Name, Task<Boolean> Test)[]
            {
                ("Corrupted Message Length Headers", TestCorruptedMessageLengthHeaders()),
                ("JSON Serialization Edge Cases", TestJsonSerializationEdgeCases()),
                ("Concurrent Serialization Race Conditions", TestConcurrentSerializationRaceConditions()),
                ("Stream Corruption Scenarios", TestStreamCorruptionScenarios())
            };
            
            var overallSuccess = true;
            
            foreach (var (name, testTask) in tests)
            {
                // Logged when this test's result is collected, not when the test starts.
                Trace($"\n--- Running {name} ---");
                
                // The test methods turn their own exceptions into false, so awaiting here gives a
                // result rather than throwing.
                var result = await testTask;
                if (result)
                {
                    Trace($"{name} PASSED");
                }
                else
                {
                    Error($"{name} FAILED");
                    // A failure does not stop the loop, so the remaining results are still awaited
                    // and logged.
                    overallSuccess = false;
                }
            }
            
            Trace($"\nDataSerializationError:4 integrity tests {(overallSuccess ? "all PASSED" : "some FAILED")}!");
            
            return overallSuccess;
        }
    }
}
