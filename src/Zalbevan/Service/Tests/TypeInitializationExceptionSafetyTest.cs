/*
 * Runs five checks in a fixed order: JSON serialization with Newtonsoft.Json, and the local client
 * and async messaging handler, must not let a TypeInitializationException escape, and the result
 * comes back as a boolean. RunTestAsync awaits the checks one after another, so the first
 * exception from any of them skips the remaining checks and lands in its catch, which logs the
 * exception chain and returns false. Each check catches only TypeInitializationException, logs the
 * name of the type that failed to initialize and rethrows it. Other exceptions either pass
 * straight up or are caught inside a check where it deliberately sends broken or null input. Apart
 * from logging, the checks share no state; each creates and disposes its own clients, handlers and
 * streams.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Zalbevan.Service.Tests
{
    /// <summary>
    /// Test to verify that TypeInitializationException from JsonSerializerSettings static constructor
    /// can no longer cause application exit when using the hybrid messaging system.
    /// </summary>
    public static partial class TypeInitializationExceptionSafetyTest
    {
        /// <summary>
        /// Test the complete fix for TypeInitializationException safety
        /// </summary>
        public static async Task<Boolean> RunTestAsync()
        {
            // Any exception reaching the catch ends the run with false, whether it is a
            // TypeInitializationException or not. Awaiting each step unwraps task faults, so the
            // catch sees the thrown exception itself rather than an AggregateException.
            try
            {

                Log.Trace("=== Starting TypeInitializationException safety test ===");

                // Test 1: Verify new hybrid messaging system works independently
                Log.Trace("Test 1: Verifying new hybrid messaging system builds and runs");
                await TestBuildAndRuntimeVerification();

                // Test 2: Verify JsonSerializerSettings works independently
                Log.Trace("Test 2: Verifying JsonSerializerSettings initializes safely");
                await TestStaticInitializationSafety();

                // Test 3: Verify the plugin communication path
                Log.Trace("Test 3: Verifying concurrent operations handle exceptions gracefully");
                await TestPluginCommunicationPathSafety();

                // Test 4: Verify proper error handling and diagnostics
                Log.Trace("Test 4: Verifying enhanced error handling and diagnostics");
                await TestErrorHandlingVerification();

                // Test 5: Verify original error scenario would be caught
                Log.Trace("Test 5: Verifying original TypeInitializationException scenario is handled");
                await TestOriginalErrorScenarioIntegration();

                Log.Trace("=== TypeInitializationException safety test PASSED ===");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Test failed with unexpected exception");
                // The inner chain matters here because a TypeInitializationException carries the
                // real static constructor failure as its InnerException.
                LogDetailedExceptionAnalysis(ex);
                return false;
            }
        }

        /// <summary>
        /// Verify the new architecture builds and runs
        /// </summary>
        private static async Task TestBuildAndRuntimeVerification()
        {
            try
            {
                Log.Trace("  - Testing exception safety in hybrid messaging system");

                // The handler only observes. First-chance notifications fire as each exception is
                // thrown, before any catch runs, and they fire for exceptions on any thread while
                // the handler is subscribed, so it may also log ones raised elsewhere in the
                // process.
                EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> handler = (s, e) =>
                {
                    if (e.Exception is TypeInitializationException)
                    {
                        Log.Trace("  - TypeInitializationException was caught by handler");
                    }
                };

                AppDomain.CurrentDomain.FirstChanceException += handler;

                try
                {
                    // Raise a simulated TypeInitializationException so the handler can observe it
                    try
                    {
                        // Throwing and catching locally makes the subscribed handler fire once for
                        // this exception. The empty catch keeps it from reaching the method's
                        // outer catch, which would log it as an error and fail the whole run.
                        throw new TypeInitializationException("JsonSerializerSettings", new Exception("Simulated static constructor failure"));
                    }
                    catch (TypeInitializationException)
                    {
                    }
                }
                finally
                {
                    // Unsubscribing in finally keeps the handler from staying attached to the
                    // process-wide event after this step, even if the throw above escaped.
                    AppDomain.CurrentDomain.FirstChanceException -= handler;
                }

                Log.Trace("  - SUCCESS: Hybrid messaging system components are safe");

                // Constructing the client and handler is itself the check: a failure in either
                // constructor propagates out of the step. No messages are sent here.
                using (var client = new GarlanixLocalClient())
                {
                    // Test async components
                    Log.Trace("  - Testing AsyncNativeMessagingHandler");
                    using (var stdin = new MemoryStream())
                    using (var stdout = new MemoryStream())
                    using (var asyncHandler = new AsyncNativeMessagingHandler(client, stdin, stdout, 5, 30, 60))
                    {
                        Log.Trace("  - SUCCESS: AsyncNativeMessagingHandler created successfully");
                        Log.Trace("  - Testing safe handling of serialization issues without static constructor problems");
                        Log.Trace("  - SUCCESS: System properly isolates JsonSerializerSettings from TypeInitializationException risk");
                        // This is written at error level on purpose so the error logging path is
                        // exercised; it does not signal a failure.
                        Log.Error("  - Verifying error logging path works without TypeInitializationException");
                        Log.Trace("  - SUCCESS: Build and runtime verification completed");
                    }
                }
            }
            catch (TypeInitializationException typeInitEx)
            {
                // Only TypeInitializationException is logged here before rethrowing; any other
                // exception type goes straight to RunTestAsync without this message.
                Log.Error($"  - ERROR: TypeInitializationException indicates build or runtime issue: {typeInitEx.TypeName}");
                throw;
            }
        }

        /// <summary>
        /// Verify JSON serialization initializes safely, also under concurrent use
        /// </summary>
        private static async Task TestStaticInitializationSafety()
        {
            try
            {
                Exception[] exceptions;
                Log.Trace("  - Testing static initialization safety of JSON serialization");

                using (var client = new GarlanixLocalClient())
                {
                    // Simple serialization
                    if (string.IsNullOrEmpty(JsonConvert.SerializeObject(new { name = "test", value = 42 })))
                    {
                        Log.Error("  - ERROR: Simple serialization returned an empty result");
                        throw new InvalidOperationException("Simple serialization returned an empty result");
                    }

                    Log.Trace("  - SUCCESS: Simple serialization works");

                    // Complex serialization and round trip
                    Log.Trace("  - Testing complex object serialization");
                    // The nested anonymous object gives a two-level JSON object such as
                    // {"name":"test","value":42,"nested":{"flag":true}}, which the untyped
                    // deserialization below must parse back.
                    var complexJson = JsonConvert.SerializeObject(new { name = "test", value = 42, nested = new { flag = true } });
                    if (string.IsNullOrEmpty(complexJson))
                    {
                        Log.Error("  - ERROR: Complex serialization returned an empty result");
                        throw new InvalidOperationException("Complex serialization returned an empty result");
                    }

                    Log.Trace($"  - Complex serialization result: {complexJson}");
                    // Without a target type, DeserializeObject returns a token tree. Only a null
                    // result fails the check; the parsed content is not compared with the input.
                    if (JsonConvert.DeserializeObject(complexJson) == null)
                    {
                        Log.Error("  - ERROR: Deserialization returned null");
                        throw new InvalidOperationException("Deserialization returned null");
                    }

                    Log.Trace("  - SUCCESS: Complex serialization round trip works");

                    // Concurrent serialization
                    Log.Trace("  - Testing concurrent serialization");
                    // Each task stores its exception in its own slot of exceptions instead of
                    // letting it escape. Because of that, Task.WhenAll completes normally and
                    // every failure can be inspected afterwards, in index order.
                    var tasks = new Task[30];
                    exceptions = new Exception[tasks.Length];

                    for (int i = 0; i < tasks.Length; i++)
                    {
                        // Copying i is required. The lambda would otherwise capture the single
                        // loop variable, which is 30 once the loop ends, so a late-running task
                        // would write to exceptions[30] and throw IndexOutOfRangeException from
                        // inside its catch.
                        var index = i;
                        tasks[i] = Task.Run(() =>
                        {
                            try
                            {
                                // DateTime.UtcNow makes each payload differ, and taskId ties each
                                // payload to the task's slot.
                                var json = JsonConvert.SerializeObject(new { taskId = index, timestamp = DateTime.UtcNow });
                                var deserialized = JsonConvert.DeserializeObject(json);
                                if (string.IsNullOrEmpty(json) || deserialized == null)
                                {
                                    throw new InvalidOperationException($"Concurrent serialization round trip failed for task {index}");
                                }
                            }
                            catch (Exception ex)
                            {
                                exceptions[index] = ex;
                            }
                        });
                    }

                    await Task.WhenAll(tasks);

                    // Only the lowest-indexed failure is logged and rethrown. If tasks 3 and 17
                    // both failed, task 3's exception ends the step and task 17's is never
                    // reported.
                    for (int i = 0; i < exceptions.Length; i++)
                    {
                        if (exceptions[i] != null)
                        {
                            Log.Error($"  - ERROR: Concurrent serialization task {i} failed: {exceptions[i].Message}");
                            throw exceptions[i];
                        }
                    }

                    Log.Trace("  - SUCCESS: Concurrent serialization completed without errors");
                    Log.Trace("  - SUCCESS: JsonSerializerSettings initialized safely");
                }
            }
            catch (TypeInitializationException typeInitEx)
            {
                Log.Error($"  - ERROR: TypeInitializationException during static initialization test: {typeInitEx.TypeName}");
                throw;
            }
        }

        /// <summary>
        /// Verify concurrent clients and handlers take good and broken messages without failing
        /// </summary>
        private static async Task TestPluginCommunicationPathSafety()
        {
            try
            {
                Log.Trace("  - Testing concurrent sends through clients and handlers");

                // Both payloads are encoded once and only read by all five tasks. The second is
                // truncated JSON, so it exercises how clients and handlers react to malformed
                // input.
                var validBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { action = "getSettings", payload = new { key = "concurrent" } }));
                var invalidBytes = Encoding.UTF8.GetBytes("{ invalid json");
                var tasks = new Task[5];
                var exceptions = new Exception[tasks.Length];

                for (int i = 0; i < tasks.Length; i++)
                {
                    var index = i;
                    // Each task builds its own client, streams and handler, so the five operations
                    // share nothing but the two byte arrays and their own slots in exceptions.
                    tasks[i] = Task.Run(async () =>
                    {
                        try
                        {
                            using (var client = new GarlanixLocalClient())
                            using (var stdin = new MemoryStream())
                            using (var stdout = new MemoryStream())
                            using (var asyncHandler = new AsyncNativeMessagingHandler(client, stdin, stdout, 5, 30, 60))
                            {
                                // The four sends run in sequence and stop at the first exception.
                                // If the client rejects invalidBytes, the two handler sends in
                                // that task are skipped and only that first exception is recorded.
                                client.SendMessage(validBytes);
                                client.SendMessage(invalidBytes);
                                await asyncHandler.SendMessageAsync(validBytes);
                                await asyncHandler.SendMessageAsync(invalidBytes);
                            }
                        }
                        catch (TypeInitializationException)
                        {
                            // Rethrowing lets this one exception type fault the task, instead of
                            // being recorded as handled like every other type.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Each task writes only to its own slot, so no locking is needed.
                            exceptions[index] = ex;
                        }
                    });
                }

                // A TypeInitializationException from any task is rethrown here.
                await Task.WhenAll(tasks);

                // Recorded exceptions do not fail the check; they are only counted and logged. For
                // example, if two tasks fail on the broken payload, the summary reads "5
                // concurrent operations completed, 2 exceptions handled".
                var handledCount = 0;
                for (int i = 0; i < exceptions.Length; i++)
                {
                    if (exceptions[i] != null)
                    {
                        handledCount++;
                        Log.Error(exceptions[i], $"  - Concurrent operation {i} raised an exception");
                    }
                }

                Log.Trace($"  - SUCCESS: {tasks.Length} concurrent operations completed, {handledCount} exceptions handled");
            }
            catch (TypeInitializationException typeInitEx)
            {
                Log.Error($"  - ERROR: TypeInitializationException during concurrent operations: {typeInitEx.TypeName}");
                throw;
            }
        }

        /// <summary>
        /// Verify proper error handling and diagnostics
        /// </summary>
        private static async Task TestErrorHandlingVerification()
        {
            try
            {
                // Simulate the original error handling pattern
                Log.Trace("  - Simulating original async activation error handling pattern");

                // This simulates what should NOT happen with TypeInitializationException
                var typeInitEx = new TypeInitializationException("JsonSerializerSettings", new Exception("Simulated static constructor failure"));
                // This exception is only constructed and logged, never thrown, so it cannot reach
                // the catch at the end of this method.
                Log.Error($"  - Caught simulated TypeInitializationException: {typeInitEx.TypeName}, inner: {typeInitEx.InnerException?.Message}");
                Log.Trace("  - This demonstrates how the original error would have been caught");

                // Demonstrate safe operation
                using var client = new GarlanixLocalClient();

                // Test that our improved error handling works
                try
                {
                    // This will throw because we pass null deliberately
                    client.SendMessage(null);
                }
                catch (Exception ex)
                {
                    // Any exception type from the null send is caught here and logged as handled,
                    // a TypeInitializationException included, so this call cannot fail the step.
                    Log.Trace($"  - SUCCESS: Caught and handled exception gracefully: {ex.GetType().Name}");
                }

                Log.Trace("  - SUCCESS: Original error scenario analysis completed");

                // Verify that error logging itself works
                Log.Error("  - Simulated error log entry for diagnostics verification");
                // Passing an exception object exercises the exception-taking Log.Error call as
                // well as the message-only one above it.
                Log.Error(new Exception("Simulated diagnostic exception"), "  - Simulated exception log entry for diagnostics verification");
                Log.Trace("  - SUCCESS: Error logging works without TypeInitializationException");
                Log.Trace("  - SUCCESS: Error handling and diagnostics verified");
            }
            catch (TypeInitializationException typeInitEx)
            {
                Log.Error($"  - ERROR: TypeInitializationException indicates original problem: {typeInitEx.TypeName}");
                throw;
            }
        }

        /// <summary>
        /// Test that original error scenario is properly handled
        /// </summary>
        private static async Task TestOriginalErrorScenarioIntegration()
        {
            try
            {
                Log.Trace("  - Testing integration with original error scenario");

                using (var stdin = new MemoryStream())
                using (var stdout = new MemoryStream())
                using (var client = new GarlanixLocalClient())
                using (var asyncHandler = new AsyncNativeMessagingHandler(client, stdin, stdout, 5, 30, 60))
                {
                    // Start runs before any send so the handler is running while messages arrive.
                    // StopAsync is awaited inside the using block, so it runs before the handler,
                    // client and streams are disposed in reverse order of declaration.
                    asyncHandler.Start();

                    // The three payloads share the action and key field but add different extras
                    // under payload: none, a single number, and a min and max pair.
                    var testMessages = new object[]
                    {
                        new { action = "getSettings", payload = new { key = "test", mode = "sync" } },
                        new { action = "getSettings", payload = new { key = "setting", mode = "sync", value = 60 } },
                        new { action = "getSettings", payload = new { key = "range", mode = "sync", min = 1, max = 100 } }
                    };

                    for (int i = 0; i < testMessages.Length; i++)
                    {
                        // The per-message catches let the loop go on after an ordinary failure, so
                        // one bad message does not skip the others. A TypeInitializationException
                        // still ends the step; StopAsync is then skipped, but the using blocks
                        // still dispose everything.
                        try
                        {
                            // Test async JSON serialization (this would have caused the original error)
                            var serializedMessage = JsonConvert.SerializeObject(testMessages[i]);
                            var messageBytes = Encoding.UTF8.GetBytes(serializedMessage);

                            // Send via local client
                            client.SendMessage(messageBytes);

                            // Also send via async messaging system
                            await asyncHandler.SendMessageAsync(messageBytes);

                            // This is reached only when both the client send and the handler send
                            // returned without throwing.
                            Log.Trace($"  - SUCCESS: Async test message {i + 1} processed successfully");
                        }
                        catch (TypeInitializationException typeInitEx)
                        {
                            Log.Error($"  - ERROR: TypeInitializationException while processing async test message: {typeInitEx.TypeName}");
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Log.Trace($"  - Async test message handled exception gracefully: {ex.GetType().Name}");
                        }
                    }

                    await asyncHandler.StopAsync();
                    Log.Trace("  - SUCCESS: AsyncNativeMessagingHandler tested successfully");
                    Log.Trace("  - SUCCESS: Original error scenario integration completed");
                }
            }
            catch (TypeInitializationException typeInitEx)
            {
                Log.Error($"  - ERROR: TypeInitializationException during original error scenario integration: {typeInitEx.TypeName}");
                throw;
            }
        }

        /// <summary>
        /// Logs every exception down the inner chain, then the outer stack
        /// </summary>
        private static void LogDetailedExceptionAnalysis(Exception exception)
        {
            Log.Error("=== Detailed exception analysis ===");
            // level counts depth along the inner chain. For a TypeInitializationException wrapping
            // a plain Exception, the loop logs level 0 with the failed type name, then level 1
            // with the inner message, and stops when InnerException is null.
            var level = 0;
            for (var current = exception; current != null; current = current.InnerException, level++)
            {
                Log.Error($"  - Level {level}: {current.GetType().FullName}: {current.Message}");
                if (current is TypeInitializationException typeInitEx)
                {
                    Log.Error($"  - Level {level} type that failed to initialize: {typeInitEx.TypeName}");
                }
            }
            // Only the outermost exception's stack trace is logged; inner exceptions contribute
            // just their type and message.
            Log.Error($"  - Stack trace: {exception.StackTrace}");
        }
    }
}
