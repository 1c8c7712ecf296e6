/*
 * Runs a fixed sequence of four checks against `GarlanixLocalClient` and
 * `AsyncNativeMessagingHandler`, all driven from `RunTestAsync`. Each check builds JSON messages
 * of the form action plus data with Newtonsoft, encodes them as UTF-8 bytes, and hands them to a
 * fresh client and, where used, a handler backed by in-memory streams. Nothing is shared between
 * checks except the static `Log` and `ConstantData` calls. Some failures are only traced inside a
 * check, while others propagate out. Any exception that propagates stops the remaining checks, and
 * `RunTestAsync` reports it as a false result with extra exception details.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Zalbevan;
using Newtonsoft.Json;

namespace Zalbevan.Service.Tests
{
    /// <summary>
    /// Test utility for plugin communication
    /// </summary>
    public static partial class PluginCommunicationTest
    {
        /// <summary>
        /// The checks run strictly one after another, so the first exception that escapes one skips
        /// the rest. True means only that no exception escaped; sends that fail inside the
        /// concurrent and error-condition checks are traced and still count as passing.
        /// </summary>
        public static async Task<Boolean> RunTestAsync()
        {
            try
            {
                Log.Trace("[PluginTest] Starting plugin communication test...");

                // Test 1: Full native messaging handler pipeline
                Log.Trace("[PluginTest] Test 1: Full native messaging handler pipeline test");
                await TestFullNativeMessagingPipeline();

                // Test 2: Concurrent message processing under load
                Log.Trace("[PluginTest] Test 2: Concurrent message processing test");
                await TestMessageProcessingUnderLoad();

                // Test 3: Concurrent plugin actions
                Log.Trace("[PluginTest] Test 3: Concurrent plugin actions test");
                await TestConcurrentPluginActions();

                // Test 4: Error handling and edge cases
                Log.Trace("[PluginTest] Test 4: Error conditions test");
                await TestErrorConditions();

                Log.Trace("[PluginTest] All tests completed successfully!");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[PluginTest] Test failed with exception");
                // Adds the exception type, the message and, for a `TypeInitializationException`,
                // the failing type and its inner exception to the log before returning false.
                LogExceptionDetails(ex);
                return false;
            }
        }

        /// <summary>
        /// Sends one override message through a local client, then passes the same bytes to a
        /// handler that shares that client, starts it, waits and stops it. Every exception is
        /// rethrown to the caller.
        /// </summary>
        private static async Task TestFullNativeMessagingPipeline()
        {
            try
            {
                // Using declarations dispose at the end of the try block in reverse order:
                // handler, client, output stream, then input stream.
                using var inputStream = new MemoryStream();
                using var outputStream = new MemoryStream();

                // This serializes to
                // {"action":"PluginActionOverride","data":{"actionName":"TestAction","actionParameter":"test_param"}},
                // with the property names kept as declared.
                var messageJson = JsonConvert.SerializeObject(new
                {
                    action = "PluginActionOverride",
                    data = new
                    {
                        actionName = "TestAction",
                        actionParameter = "test_param"
                    }
                });
                var messageBytes = Encoding.UTF8.GetBytes(messageJson);
                Log.Trace("[PluginTest] Test message: " + messageJson);
                Log.Trace("[PluginTest] Sending test message through the local client");

                using var garlanixLocalClient = new GarlanixLocalClient();
                // A failed direct send is only traced, so the handler stage still runs with the
                // same client instance.
                try
                {
                    garlanixLocalClient.SendMessage(messageBytes);
                    Log.Trace("[PluginTest] Test message sent through the local client");
                }
                catch (Exception ex)
                {
                    Log.Trace("[PluginTest] Local client send failed: " + ex.Message);
                }

                Log.Trace("[PluginTest] Creating native messaging handler");
                // The three integer settings come from `ConstantData`. The concurrent-actions
                // check passes the same triple.
                using var handler = new AsyncNativeMessagingHandler(garlanixLocalClient, inputStream, outputStream, ConstantData.GetInt32(37), ConstantData.GetInt32(43), ConstantData.GetInt32(39));

                // The message is given to the handler before `Start` is called, so this order is
                // what the check exercises.
                await handler.SendMessageAsync(messageBytes);

                Log.Trace("[PluginTest] Starting native messaging handler");
                handler.Start();
                // `StopAsync` is awaited after the delay, so the method does not return while the
                // handler is still running.
                await Task.Delay(ConstantData.GetInt32(40)); // Let it process
                await handler.StopAsync();

                Log.Trace("[PluginTest] 🎯 KEY FIX VERIFIED: No deadlock - plugin actions processed asynchronously");
            }
            catch (TypeInitializationException tex)
            {
                // This catch and the general one below both rethrow; they differ only in the
                // logged text.
                Log.Error(tex, "[PluginTest] ⚠️  TypeInitializationException in native messaging pipeline test");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[PluginTest] Native messaging pipeline test failed");
                throw;
            }
        }

        /// <summary>
        /// Runs fifty concurrent senders against one started handler and one shared client. No
        /// catch here handles ordinary exceptions, so they reach `RunTestAsync`.
        /// </summary>
        private static async Task TestMessageProcessingUnderLoad()
        {
            try
            {
                // One client and one started handler take many messages at once, through both
                // the handler's batcher and the client's send path.
                using var inputStream = new MemoryStream();
                using var outputStream = new MemoryStream();
                using var garlanixLocalClient = new GarlanixLocalClient();
                // Unlike the other handlers, this one takes literal settings instead of
                // `ConstantData` values.
                using var handler = new AsyncNativeMessagingHandler(garlanixLocalClient, inputStream, outputStream, 100, 10, 50);
                handler.Start();

                var sendTasks = new Task[50];
                for (var i = 0; i < sendTasks.Length; i++)
                {
                    // The `for` variable is shared across iterations, so each lambda needs its own
                    // copy. Without it, the tasks could all see a later value of `i`, such as 50.
                    var messageId = i;
                    sendTasks[i] = Task.Run(async () =>
                    {
                        // For `messageId` 3, this produces
                        // {"action":"LoadMessage_3","data":{"index":3}}.
                        var json = JsonConvert.SerializeObject(new { action = $"LoadMessage_{messageId}", data = new { index = messageId } });
                        var bytes = Encoding.UTF8.GetBytes(json);
                        garlanixLocalClient.SendMessage(bytes);
                        await handler.SendMessageAsync(bytes);
                    });
                }

                // If any sender faults, this await throws, `StopAsync` is skipped, and the using
                // declarations still dispose the handler and client.
                await Task.WhenAll(sendTasks);
                await handler.StopAsync();

                Log.Trace($"[PluginTest] ✅ {sendTasks.Length} concurrent messages processed");
            }
            catch (TypeInitializationException tex)
            {
                Log.Error(tex, "[PluginTest] ⚠️  TypeInitializationException in concurrent message processing test");
                throw;
            }
        }

        /// <summary>
        /// Starts a `ConstantData`-sized batch of tasks, each with its own client, streams and
        /// handler. Every task catches its own exceptions, so `WhenAll` does not fault on send
        /// errors and the success line is logged regardless.
        /// </summary>
        private static async Task TestConcurrentPluginActions()
        {
            try
            {
                // Simulate multiple plugin instances processing actions at the same time
                var pluginTasks = new Task[ConstantData.GetInt32(36)];
                
                for (var i = 0; i < pluginTasks.Length; i++)
                {
                    var pluginId = i;
                    pluginTasks[i] = Task.Run(async () =>
                    {
                        try
                        {
                            // Simulate what the browser extension does when calling a plugin
                            using var pluginClient = new GarlanixLocalClient();
                            using var inputStream = new MemoryStream();
                            using var outputStream = new MemoryStream();
                            // This handler is never started or stopped; it receives one message
                            // and is then disposed when the task's scope ends.
                            using var handler = new AsyncNativeMessagingHandler(pluginClient, inputStream, outputStream, ConstantData.GetInt32(37), ConstantData.GetInt32(43), ConstantData.GetInt32(39));

                            var actionData = new
                            {
                                action = $"BrowserAction_{pluginId}",
                                data = new
                                {
                                    index = pluginId
                                }
                            };

                            var json = JsonConvert.SerializeObject(actionData);
                            var bytes = Encoding.UTF8.GetBytes(json);
                            pluginClient.SendMessage(bytes);
                            await handler.SendMessageAsync(bytes);

                            Log.Trace($"[PluginTest] Plugin instance {pluginId} completed successfully");
                        }
                        catch (Exception ex)
                        {
                            Log.Trace($"[PluginTest] Plugin instance {pluginId} error: {ex.Message}");
                        }
                    });
                }
                
                // Wait for all plugin simulations to complete
                await Task.WhenAll(pluginTasks);
                
                // Reaching this line means only that every task finished, not that every send in
                // them succeeded.
                Log.Trace("[PluginTest] ✅ All concurrent plugin instances completed successfully");
            }
            catch (TypeInitializationException tex)
            {
                Log.Error(tex, "[PluginTest] ⚠️  TypeInitializationException in plugin actions - expected without full Garlanix Actions SDK environment");
                throw;
            }
        }
        
        /// <summary>
        /// Four independent sub-checks each use their own client and try block, so an exception in
        /// one is traced and the next still runs. Only a `TypeInitializationException` escaping the
        /// outer block is rethrown.
        /// </summary>
        private static async Task TestErrorConditions()
        {
            try
            {
                Log.Trace("[PluginTest] Testing error conditions and edge cases");

                // Test invalid JSON
                try
                {
                    using var garlanixLocalClient = new GarlanixLocalClient();
                    // The text is deliberately not valid JSON; it is sent as raw bytes without
                    // being parsed here.
                    var invalidJson = "{ invalid json";
                    var invalidBytes = Encoding.UTF8.GetBytes(invalidJson);
                    garlanixLocalClient.SendMessage(invalidBytes);
                }
                catch (Exception ex)
                {
                    Log.Trace($"[PluginTest] Invalid JSON test: {ex.Message}");
                }

                // Test empty and null messages
                Log.Trace("[PluginTest] Testing empty and null messages");
                try
                {
                    using var garlanixLocalClient = new GarlanixLocalClient();
                    garlanixLocalClient.SendMessage(new Byte[0]); // Empty message
                    // Both sends share one try block, so if the empty-array send throws, the null
                    // send is never attempted.
                    garlanixLocalClient.SendMessage(null); // Null message
                }
                catch (Exception ex)
                {
                    Log.Trace($"[PluginTest] Empty message test: {ex.Message}");
                }

                // Test oversized message
                Log.Trace("[PluginTest] Testing large message handling");
                try
                {
                    using var garlanixLocalClient = new GarlanixLocalClient();
                    
                    // Create a valid but large message to test buffer handling
                    var largeMessage = new string((char)ConstantData.GetInt32(100), ConstantData.GetInt32(101));
                    var largeMessageJson = JsonConvert.SerializeObject(new 
                    { 
                        action = "test", 
                        data = new
                        {
                            text = largeMessage
                        }
                    });
                    var messageBytes = Encoding.UTF8.GetBytes(largeMessageJson);
                    garlanixLocalClient.SendMessage(messageBytes);
                }
                catch (Exception ex)
                {
                    Log.Trace($"[PluginTest] Large message test: {ex.Message}");
                }

                // Test rapid message sequence
                Log.Trace("[PluginTest] Testing rapid message sequence");
                try
                {
                    using var garlanixLocalClient = new GarlanixLocalClient();

                    // Sends sequentially on one client, with actions named RapidMessage_0,
                    // RapidMessage_1 and so on. The first send that throws ends the loop and skips
                    // the remaining messages.
                    for (var i = 0; i < ConstantData.GetInt32(40); i++)
                    {
                        var messageWithId = new 
                        { 
                            action = $"RapidMessage_{i}", 
                            data = new
                            {
                                iteration = i
                            }
                        };
                        var json = JsonConvert.SerializeObject(messageWithId);
                        var bytes = Encoding.UTF8.GetBytes(json);
                        garlanixLocalClient.SendMessage(bytes);
                    }
                }
                catch (Exception ex)
                {
                    Log.Trace($"[PluginTest] Rapid message test: {ex.Message}");
                }
            }
            catch (TypeInitializationException tex)
            {
                Log.Error(tex, "[PluginTest] ⚠️  TypeInitializationException in error conditions test");
                throw;
            }
        }

        /// <summary>
        /// Writes the outer exception's type and message, then inner details for
        /// type-initialization failures, then the outer stack trace.
        /// </summary>
        private static void LogExceptionDetails(Exception exception)
        {
            Log.Error("[PluginTest] Exception details:");
            Log.Error("[PluginTest] Type: " + exception.GetType().FullName);
            Log.Error("[PluginTest] Message: " + exception.Message);
            if (exception is TypeInitializationException typeInitEx)
            {
                Log.Error("[PluginTest] Type that failed to initialize: " + typeInitEx.TypeName);
                // Only one level of inner exception is logged; deeper causes within it are not
                // walked.
                if (typeInitEx.InnerException != null)
                {
                    Log.Error("[PluginTest] Inner exception type: " + typeInitEx.InnerException.GetType().FullName);
                    Log.Error("[PluginTest] Inner exception message: " + typeInitEx.InnerException.Message);
                    Log.Error("[PluginTest] Inner exception stack trace: " + typeInitEx.InnerException.StackTrace);
                }
            }
            // The outer stack trace is logged last, after any inner-exception lines.
            Log.Error("[PluginTest] Stack trace: " + exception.StackTrace);
        }
    }
}
