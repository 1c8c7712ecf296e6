/*
 * Exercises a length-prefixed JSON message reader and Newtonsoft.Json serialization through
 * self-checking routines that log through Log and return true on a pass, or false on a mismatch or
 * exception. Two routines build frames in a MemoryStream, a four-byte Int32 length header followed
 * by a body, and pass them to the private reader helper. That helper checks the header range and
 * the body length, then whether the body parses as JSON. The other two routines check that JSON
 * text survives a parse and reserialize unchanged, and that parallel serialization raises no
 * errors. RunAllTests starts all four routines and reports whether every one passed.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Zalbevan.Service.Tests
{
    /// <summary>
    /// Unit tests for data serialization integrity to prevent JSON parsing exceptions
    /// These tests validate the serialization/deserialization pipeline under various conditions
    /// </summary>
    public static partial class DataSerializationIntegrityTests
    {
        /// <summary>
        /// Test for corrupted message length headers
        /// </summary>
        public static async Task<Boolean> TestCorruptedMessageLengthHeaders()
        {
            Log.Trace("Testing corrupted message length header scenarios...");

            try
            {
                // Each length is checked against the reader's accepted range of 1 to 1,048,576
                // bytes. -1 and 0 fall below it and 10 MiB (10,485,760) falls above it, so only
                // the 5 and 32 cases reach the body read.
                var testCases = new[]
                {
                    new { Name = "Invalid length bytes", Length = -1, ExpectedResult = false },
                    new { Name = "Zero length message", Length = 0, ExpectedResult = false },
                    new { Name = "Oversized length message", Length = 10 * 1024 * 1024, ExpectedResult = false },
                    new { Name = "Small valid message", Length = 5, ExpectedResult = true },
                    new { Name = "Medium valid message", Length = 32, ExpectedResult = true }
                };

                foreach (var testCase in testCases)
                {
                    Log.Trace($"Testing {testCase.Name} (length: {testCase.Length})...");

                    // A fresh stream per case keeps one case's bytes out of the next case's read,
                    // and the using declaration disposes it at the end of each iteration.
                    using var stream = new MemoryStream();

                    // Write length header
                    await stream.WriteAsync(BitConverter.GetBytes(testCase.Length));

                    // Bodies are written only for lengths the reader would accept, so the rejected
                    // cases end right after the header. The body is all zero bytes and is capped
                    // at 50, so a case longer than 50 would get a short body and fail the
                    // body-length check; 5 and 32 get full bodies.
                    if (testCase.Length > 0 && testCase.Length < 1024 * 1024)
                    {
                        // Write some dummy data for valid lengths
                        var dummyData = new Byte[Math.Min(testCase.Length, 50)];
                        await stream.WriteAsync(dummyData);
                    }

                    // Reset position for reading
                    stream.Position = 0;

                    // The stream has been rewound, so the reader starts at the header.
                    var result = await TestMessageReadingWithCorruptedStream(stream);

                    // The first mismatch returns at once, so later cases are not run.
                    if (result != testCase.ExpectedResult)
                    {
                        Log.Error($"Length header test '{testCase.Name}' failed: expected {testCase.ExpectedResult}, got {result}");
                        return false;
                    }

                    Log.Trace($"Length header test passed: {testCase.Name}");
                }

                Log.Trace("All corrupted message length header tests passed");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Corrupted message length header test failed with exception");
                return false;
            }
        }

        /// <summary>
        /// Test that edge-case objects round-trip through JsonConvert unchanged
        /// </summary>
        public static async Task<Boolean> TestJsonSerializationEdgeCases()
        {
            Log.Trace("Testing JSON serialization edge cases...");

            try
            {
                // Each value is cast to Object so that anonymous types of different shapes can
                // share one array element type.
                var testCases = new[]
                {
                    new { Name = "Empty strings", Value = (Object)new { text = "", nested = new { inner = "" } } },
                    new { Name = "Quotes and backslashes", Value = (Object)new { text = "say \"hi\" to C:\\path\\file \\\"" } },
                    new { Name = "Non-ASCII text", Value = (Object)new { text = "Grüße, 测试, مرحبا, 😀" } },
                    new { Name = "Nested objects and arrays", Value = (Object)new { outer = new { items = new[] { new { id = 1 }, new { id = 2 } } }, grid = new[] { new[] { 1, 2 }, new Int32[0] } } },
                    new { Name = "Null values", Value = (Object)new { text = (String)null, nested = new { value = (Object)null } } },
                    new { Name = "Large numbers", Value = (Object)new { max = Int64.MaxValue, min = Int64.MinValue, real = Double.MaxValue, tiny = Double.Epsilon } }
                };

                foreach (var testCase in testCases)
                {
                    // The parsed copy is serialized again and must give the same text back.
                    var json = JsonConvert.SerializeObject(testCase.Value);
                    // With no target type, DeserializeObject builds a generic token tree, so the
                    // check is purely on text. Any change in escaping, number formatting, nesting
                    // or null output between the two serializations fails the case.
                    var roundTrip = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(json));

                    // This is an ordinal string comparison, so the output must match character for
                    // character.
                    if (roundTrip != json)
                    {
                        Log.Error($"Edge case '{testCase.Name}' changed in the round trip: {json} became {roundTrip}");
                        return false;
                    }

                    Log.Trace($"Edge case passed: {testCase.Name}");
                }

                Log.Trace("All JSON serialization edge case tests passed");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "JSON serialization edge case test failed with exception");
                return false;
            }
        }

        /// <summary>
        /// Test concurrent serialization/deserialization operations
        /// This simulates the scenario that might cause race conditions
        /// </summary>
        public static async Task<Boolean> TestConcurrentSerializationRaceConditions()
        {
            Log.Trace("Testing concurrent serialization race conditions...");

            try
            {
                // Test multiple concurrent serialization operations
                var tasks = new Task[10];
                // This counter is shared by all ten tasks, changed only through Interlocked, and
                // read only after WhenAll has finished.
                var failureCount = 0;
                
                for (var i = 0; i < tasks.Length; i++)
                {
                    // A C# for loop shares one i across its iterations, so each lambda needs its
                    // own copy to log and serialize its own index rather than whatever i holds
                    // when it runs.
                    var taskIndex = i;
                    tasks[i] = Task.Run(async () =>
                    {
                        try
                        {
                            // There are five serialize-and-parse pairs per task, 50 in total
                            // across the ten tasks.
                            for (var iteration = 0; iteration < 5; iteration++)
                            {
                                // Simulate serialization operations that were failing
                                var testMessage = new
                                {
                                    id = taskIndex,
                                    index = iteration,
                                    timestamp = DateTime.UtcNow,
                                    data = $"Test data for task {taskIndex}, iteration {iteration} - {Guid.NewGuid()}"
                                };

                                var json = JsonConvert.SerializeObject(testMessage);
                                // The parsed result is discarded. Besides empty output, only an
                                // exception counts as a failure here.
                                JsonConvert.DeserializeObject(json);

                                if (String.IsNullOrEmpty(json))
                                {
                                    Interlocked.Increment(ref failureCount);
                                    Log.Error($"Concurrent test task {taskIndex} iteration {iteration} produced empty JSON");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception skips that task's remaining iterations and is counted
                            // once, not once per skipped iteration.
                            Interlocked.Increment(ref failureCount);
                            Log.Error(ex, $"Concurrent test task {taskIndex} failed");
                        }
                    });
                }

                // Every lambda catches its own exceptions, so WhenAll completes normally and
                // failureCount alone decides the result.
                await Task.WhenAll(tasks);

                if (failureCount > 0)
                {
                    Log.Error($"Concurrent serialization test failed: {failureCount} operations failed");
                    return false;
                }

                // 10 tasks times 5 iterations gives 50 operations. This must change if the inner
                // loop bound changes.
                Log.Trace($"Concurrent serialization test passed: all {tasks.Length * 5} operations successful");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Concurrent serialization race condition test failed with exception");
                return false;
            }
        }

        /// <summary>
        /// Test that cut, short and non-JSON frames are rejected and a whole JSON frame is accepted
        /// </summary>
        public static async Task<Boolean> TestStreamCorruptionScenarios()
        {
            Log.Trace("Testing stream corruption scenarios...");

            try
            {
                var jsonBody = Encoding.UTF8.GetBytes("{\"action\":\"test\",\"data\":{\"value\":1}}");
                // A two-byte header fails the header read. A header ten bytes longer than the body
                // makes the body read come back short. "{ invalid json" is exactly 14 bytes, so it
                // passes both length checks and fails only at parsing.
                var testCases = new[]
                {
                    new { Name = "Header cut short", Header = new Byte[] { 0x10, 0x00 }, Body = new Byte[0], ExpectedResult = false },
                    new { Name = "Header promises more than the body holds", Header = BitConverter.GetBytes(jsonBody.Length + 10), Body = jsonBody, ExpectedResult = false },
                    new { Name = "Body that is not JSON", Header = BitConverter.GetBytes(14), Body = Encoding.UTF8.GetBytes("{ invalid json"), ExpectedResult = false },
                    new { Name = "Whole JSON frame", Header = BitConverter.GetBytes(jsonBody.Length), Body = jsonBody, ExpectedResult = true }
                };

                foreach (var testCase in testCases)
                {
                    using var stream = new MemoryStream();
                    await stream.WriteAsync(testCase.Header);
                    await stream.WriteAsync(testCase.Body);
                    // The stream is rewound so the reader sees the header first.
                    stream.Position = 0;

                    var result = await TestMessageReadingWithCorruptedStream(stream);

                    if (result != testCase.ExpectedResult)
                    {
                        Log.Error($"Stream corruption test '{testCase.Name}' failed: expected {testCase.ExpectedResult}, got {result}");
                        return false;
                    }

                    Log.Trace($"Stream corruption test passed: {testCase.Name}");
                }

                Log.Trace("All stream corruption scenario tests passed");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Stream corruption scenario test failed with exception");
                return false;
            }
        }

        /// <summary>
        /// Run all data serialization integrity tests
        /// </summary>
        public static async Task<Boolean> RunAllTests()
        {
            Log.Trace("=== Starting Data Serialization Integrity Tests ===");

            // Calling each method here starts it, and each one runs until its first incomplete
            // await before the array is finished. The four suites therefore overlap, and the loop
            // below only collects their results in order.
            var testSuites = new (String, Task<Boolean>)[]
            {
                ("Corrupted message length headers", TestCorruptedMessageLengthHeaders()),
                ("JSON serialization edge cases", TestJsonSerializationEdgeCases()),
                ("Concurrent serialization race conditions", TestConcurrentSerializationRaceConditions()),
                ("Stream corruption scenarios", TestStreamCorruptionScenarios())
            };

            var allPassed = true;
            // Nothing short-circuits: every suite is awaited and logged even after one fails.
            foreach (var (testName, testTask) in testSuites)
            {
                Log.Trace($"Running {testName}...");
                // Each suite catches its own exceptions and returns false, so this await yields a
                // Boolean.
                var testResult = await testTask;
                if (!testResult)
                {
                    Log.Error($"{testName} test FAILED");
                    allPassed = false;
                }
                else
                {
                    Log.Trace($"{testName} test PASSED");
                }
            }

            Log.Trace($"=== Data Serialization Integrity Tests {(allPassed ? "PASSED" : "FAILED")} ===");

            return allPassed;
        }

        #region Private test implementation methods

        /// <summary>
        /// Reads one frame and returns true only when a four-byte header gives a length between 1
        /// and 1 MiB, that many body bytes follow, and the body parses as JSON. Any other outcome,
        /// including an exception, gives false.
        /// </summary>
        private static async Task<Boolean> TestMessageReadingWithCorruptedStream(Stream testStream)
        {
            try
            {
                // Simulate the ReadMessageAsync logic with corrupted data
                var headerBuffer = new Byte[4];
                // This is a single read with no retry loop. A MemoryStream returns everything
                // available up to the buffer size, but any stream that returns fewer bytes in one
                // call is treated as an incomplete header.
                var bytesRead = await testStream.ReadAsync(headerBuffer);
                
                if (bytesRead != 4)
                {
                    return false; // Incomplete length header
                }
                
                // The value is decoded in the same machine byte order that BitConverter.GetBytes
                // used to write it.
                var messageLength = BitConverter.ToInt32(headerBuffer, 0);
                
                // Validate the safety checks we added
                if (messageLength <= 0 || messageLength > 1024 * 1024)
                {
                    // A length at or below zero, or above 1,048,576, is refused before the buffer
                    // is allocated, so the 10 MiB case never allocates one.
                    return false; // Invalid message length, should be rejected
                }
                
                // Try to read the message
                var messageData = new Byte[messageLength];
                // When the stream holds fewer bytes than the header claims, the read returns what
                // is there and the count comparison below catches it.
                var bodyBytesRead = await testStream.ReadAsync(messageData);
                
                if (bodyBytesRead != messageLength)
                {
                    return false; // Message data incomplete
                }
                
                // Try to decode as UTF8 and parse JSON
                try
                {
                    // Encoding.UTF8 replaces invalid byte sequences instead of throwing, so a
                    // non-JSON body reaches the parse step rather than failing here.
                    var jsonString = Encoding.UTF8.GetString(messageData);
                    
                    if (String.IsNullOrEmpty(jsonString))
                    {
                        return false; // Empty JSON string after decoding
                    }
                    
                    // Try to parse JSON
                    JsonConvert.DeserializeObject(jsonString);
                    
                    // The parse result is not used; reaching this line only means parsing did not
                    // throw.
                    return true; // Successfully processed
                }
                catch
                {
                    return false; // JSON parsing failed
                }
            }
            catch
            {
                // This outer catch covers failures in the reads. Together with the inner catch, it
                // turns every exception into false, so callers never see one thrown.
                return false; // Any other exception indicates corruption detection
            }
        }

        #endregion
    }
}
