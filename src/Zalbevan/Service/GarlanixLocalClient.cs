/*
 * Turns raw UTF-8 byte messages into ZalbevanMessageRequest objects and hands each one to
 * MessageReceived listeners, on top of a base messaging client that owns the connection.
 * SendMessage checks the text's bracket shape, then tries plain deserialization, then unescaping
 * of a JSON string literal, then a raw-text repair. A parsed request goes to TryPreProcessRequest,
 * which serializes it again and raises MessageReceived, and the constructor's own handler parses
 * those bytes once more. Connect and a retry loop with growing waits manage the link, and a base
 * disconnect is passed on as GarlanixServiceDisconnected. A failed connect, a serialization error,
 * a static initialization error or an exception while handling a message ends the process through
 * TerminateImmediately. The volatile _isTerminating flag, set there or by Dispose, then makes
 * later sends, exits and disposals return at once.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading.Tasks;

    using Newtonsoft.Json;

    /// <summary>
    /// Local client for communication with the Native Messaging Host process
    /// </summary>
    public sealed partial class GarlanixLocalClient : ZalbevanMessageSimpleClient
    {
        // Platform detection and Security state
        private static readonly bool IsMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        /// <summary>
        /// Shared by SendMessage, TerminateImmediately and Dispose, and never reset. Whichever of
        /// TerminateImmediately or Dispose runs first sets it. After that, SendMessage returns at
        /// once, TerminateImmediately no longer exits and a second Dispose does nothing. It is
        /// volatile so a value set on one thread is seen by checks on another.
        /// </summary>
        private volatile bool _isTerminating = false;

        // Centralized JSON Settings for use only in failure cases
        private class LocalJsonSettings : AnyObjectJsonSerializerSettings
        {
            /// <summary>
            /// Filled by GetFallbackInstance on its first call that finds it null, then reused;
            /// read only when the lazy instance cannot be produced.
            /// </summary>
            private static LocalJsonSettings s_basicFallbackSettings;
            /// <summary>
            /// A Lazy&lt;T&gt; built from a factory defaults to thread-safe single execution and
            /// caches any exception the factory throws. So once CreateSafeInstance fails, every
            /// later read of This rethrows that exception and ends up in GetFallbackInstance rather
            /// than retrying the factory.
            /// </summary>
            private static readonly Lazy<LocalJsonSettings> _safeInstance = new Lazy<LocalJsonSettings>(CreateSafeInstance);
            /// <summary>
            /// Single entry point used by ValidateStaticDependencies, TrySerializeMessage and
            /// TryDeserializeMessage. It returns the lazy instance, or logs the failure and returns
            /// the fallback instance.
            /// </summary>
            public static LocalJsonSettings This
            {
                get
                {
                    try
                    {
                        return _safeInstance.Value;
                    }
                    catch (TypeInitializationException initEx)
                    {
                        Log.Error("SafeJsonSerializerSettings static initialization failed" + initEx.TypeName + "InnerException" + initEx.InnerException?.Message);
                        // Create a minimal working instance without any type handling or defaults
                        return GetFallbackInstance();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Unexpected error in SafeJsonSerializerSettings.This");
                        return GetFallbackInstance();
                    }
                }
            }
            
            /// <summary>
            /// Factory for the Lazy field. It only logs and rethrows, so the exception surfaces in
            /// This, where it is caught.
            /// </summary>
            private static LocalJsonSettings CreateSafeInstance()
            {
                try
                {
                    return new LocalJsonSettings();
                }
                catch (TypeInitializationException initEx)
                {
                    Log.Error("Failed to create safe JSON serializer settings" + initEx.TypeName + "InnerException" + initEx.InnerException?.Message);
                    throw; // Re-throw since we can't recover from this
                }
            }
            
            private static LocalJsonSettings GetFallbackInstance()
            {
                if (s_basicFallbackSettings == null)
                {
                    try
                    {
                        // Create minimal settings that are least likely to cause issues
                        JsonSerializerSettings fallback = new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.None,
                            NullValueHandling = NullValueHandling.Ignore,
                            DefaultValueHandling = DefaultValueHandling.Include
                        };
                        s_basicFallbackSettings = fallback as LocalJsonSettings ?? new LocalJsonSettings();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Failed to create any JSON settings, using bare minimum");
                        // Last resort - ultra basic settings
                        s_basicFallbackSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None } as LocalJsonSettings;
                    }
                }
                return s_basicFallbackSettings;
            }
            /// <summary>
            /// Setting TypeNameHandling.None means JSON written or read with these settings carries
            /// no $type metadata, and no type is chosen from the input. Other options are left as
            /// the base class sets them.
            /// </summary>
            public LocalJsonSettings()
            {
                // Use None TypeNameHandling to completely avoid type resolution issues during initialization
                try
                {
                    TypeNameHandling = TypeNameHandling.None;
                }
                catch (TypeInitializationException initEx)
                {
                    Log.Error("SafeJsonSerializerSettings base static initialization failed" + initEx.TypeName + "InnerException" + initEx.InnerException?.Message);
                    throw; // Re-throw since we can't recover from this
                }
            }
        }

        /// <summary>
        /// Raised by TryPreProcessRequest with the re-serialized request bytes. The constructor
        /// subscribes OnMessageReceived, so that handler runs on every raise until Dispose removes
        /// it.
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Raised from OnClientDisconnected after the base class has handled the disconnect. It
        /// carries EventArgs.Empty, not the client id.
        /// </summary>
        public event EventHandler GarlanixServiceDisconnected;

        /// <summary>
        /// JSON support is checked before the handler is wired. A TypeInitializationException is
        /// logged and rethrown wrapped in an InvalidOperationException naming the failed type. Any
        /// other exception is rethrown unchanged, so no instance is returned in either case.
        /// </summary>
        public GarlanixLocalClient()
        {
            try
            {
                this.ValidateStaticDependencies();
                // Because of this subscription, every message raised through MessageReceived is
                // decoded and parsed again by OnMessageReceived, in addition to any outside
                // listeners.
                this.MessageReceived += this.OnMessageReceived;
            }
            catch (TypeInitializationException initEx)
            {
                Log.Error("GarlanixLocalClient static initialization failed: " + initEx.TypeName + " - " + initEx.InnerException?.Message);
                Log.Error("Inner Exception " + initEx.InnerException?.StackTrace);
                throw new InvalidOperationException("GarlanixLocalClient cannot be created, static initialization failed for " + initEx.TypeName, initEx);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error while creating GarlanixLocalClient");
                throw;
            }
        }

        /// <summary>
        /// Reads LocalJsonSettings.This and serializes a small anonymous object with it. A null
        /// settings object or empty output is only logged. Exceptions are logged and rethrown to
        /// the constructor.
        /// </summary>
        private void ValidateStaticDependencies()
        {
            try
            {
                // Pre-test JSON serialization to catch static init issues early
                var settings = LocalJsonSettings.This;
                if (settings == null)
                {
                    Log.Error("JSON serializer settings failed to initialize");
                }

                // Test a minimal JSON serialization
                string testResult = JsonConvert.SerializeObject(new { test = "validation" }, settings);
                if (string.IsNullOrEmpty(testResult))
                {
                    Log.Error("JSON serialization test failed");
                }

            }
            catch (TypeInitializationException initEx)
            {
                Log.Error("Static dependency validation failed: " + initEx.TypeName + " - " + initEx.InnerException?.Message);
                throw; // Re-throw since we can't continue with broken JSON handling
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error during static dependency validation");
                throw;
            }
        }

		/// <summary>
		/// Base handling runs first, then listeners are told. An exception from a listener is
		/// logged and does not reach the caller of this override.
		/// </summary>
		protected override void OnClientDisconnected(string clientId)
		{
            Log.Error("Client DISCONNECTED " + clientId + ", raise garlanix service disconnect event");
			base.OnClientDisconnected(clientId);
            
            // Raise our own event so listeners know about the disconnection
            try
            {
                this.GarlanixServiceDisconnected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error invoking GarlanixServiceDisconnected event");
            }
		}

        /// <summary>
        /// Handler for this instance's own MessageReceived event. It decodes the bytes and
        /// deserializes them, then discards the result. A parse failure is only logged, while an
        /// exception that escapes, such as from a null Message array, ends the process unless
        /// termination has already begun.
        /// </summary>
        private void OnMessageReceived(object source, MessageReceivedEventArgs args)
        {
            try
            {
                string json = Encoding.UTF8.GetString(args.Message);
                if (!this.TryDeserializeMessage(json, out ZalbevanMessageRequest _))
                {
                    Log.Error("GetZalbevanMessage FAILED for message of " + args.Message.Length + " bytes");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed reading message from native application");
                TerminateImmediately("JSON processing error");
            }
        }

        /// <summary>
        /// Returns true at once when a connection is already open. Otherwise it connects with the
        /// shared server name and the mode string "console". A failed or throwing connect calls
        /// TerminateImmediately, which exits the process. So false comes back only when termination
        /// had already begun, for example after Dispose.
        /// </summary>
        public bool Connect(string browserName)
        {
            try
            {
                if (!base.IsConnected)
                {
                    if (base.Connect(ServiceStrings.MessageServerName, "console"))
                    {
                        return true; // Connection successful
                    }

                    // Connection failed
                    TerminateImmediately("Host has exited");
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                TerminateImmediately("connection error");
                return false;
            }
        }
        public void SendMessage(byte[] message)
        {
            // Early exit checks - don't even attempt to send if terminating
            if (this._isTerminating)
            {
                return;
            }

            // Each parsing stage returns after the first request it produces, whether or not
            // processing then succeeds. A request from plain deserialization goes through the
            // timed wrapper and then one direct retry. Requests from the two fallback stages get a
            // single direct attempt.
            try
            {
                // Input validation
                if (message == null || message.Length == 0)
                {
                    Log.Error("SendMessage: null or empty message");
                    return;
                }
                
                string str;
                try
                {
                    str = Encoding.UTF8.GetString(message);
                    
                    if (string.IsNullOrEmpty(str))
                    {
                        Log.Error("SendMessage: empty string after UTF8 conversion");
                        return;
                    }
                }
                catch (Exception encodingEx)
                {
                    Log.Error(encodingEx, "SendMessage: UTF8 conversion failed");
                    return;
                }

                // Validate JSON structure before processing
                if (!IsValidJsonStructure(str))
                {
                    // Only the first 40 characters are logged: a 300-character message shows
                    // characters 0 to 39, and a 10-character one shows all 10.
                    Log.Error("SendMessage: malformed JSON structure detected" + str.Substring(0, Math.Min(40, str.Length)) + "FALLBACK");
                    return;
                }

                // First try with normal JSON deserialization
                if (this.TryDeserializeMessage(str, out ZalbevanMessageRequest requestMessage))
                {
                    // The timed wrapper reports false when TryPreProcessRequest returned false or
                    // threw. TryPreProcessRequest returns false only from its catch, after calling
                    // TerminateImmediately, so the direct retry runs only when that call did not
                    // end the process or when the wrapper caught the exception itself.
                    if (!this.TryPreProcessRequestWithTimeout(requestMessage, out object _))
                    {
                        Log.Error("SendMessage: TryPreProcessRequestWithTimeout failed, trying direct approach");
                        // If the timeout approach fails, try direct approach with minimal safety
                        if (!this.TryPreProcessRequest(requestMessage, out object _))
                        {
                            Log.Error("SendMessage: Both TryPreProcessRequestWithTimeout and TryPreProcessRequest failed");
                        }
                    }
                    // Returns even when both attempts fail, so a request that parsed normally is
                    // never passed on to the fallback stages.
                    return;
                }

                // Try fallback JSON processing for malformed/escaped JSON
                string textMessage = ProcessEscapedJson(str);
                // Reached when plain deserialization threw. A null from ProcessEscapedJson means
                // the text was not a string literal holding bracketed JSON, and control moves on
                // to the raw-text repair.
                if (textMessage != null && this.TryDeserializeMessage(textMessage, out requestMessage))
                {
                    if (!this.TryPreProcessRequest(requestMessage, out _))
                    {
                        Log.Error("SendMessage: All JSON processing attempts failed");
                    }
                    return;
                }

                // Last resort: fallback processing of the raw message
                ZalbevanMessageRequest zalbevanMessageRequest = GetZalbevanMessageFallback(message);

                // The repair re-decodes the original bytes, not the text produced by the stages
                // above.
                if (zalbevanMessageRequest == null)
                {
                    Log.Error("GetZalbevanMessage Fallback method also failed");
                    return;
                }

                // As in the previous stage, a failed processing attempt is only logged;
                // TryPreProcessRequest has already called TerminateImmediately in that case.
                if (!this.TryPreProcessRequest(zalbevanMessageRequest, out _))
                {
                    Log.Error("GetZalbevanMessage Could not process zalbevanMessageRequest after fallback");
                }
            }
            catch (TypeInitializationException e)
            {
                // Only a static initialization failure ends the process from here. Every other
                // exception falls to the next catch, which sorts it by platform and message text
                // for logging only and lets SendMessage return normally.
                Log.Error("Static initialization error detected: " + e.TypeName + " - " + e.InnerException?.Message);
                Log.Error("Inner Exception " + e.InnerException?.StackTrace);
                
                TerminateImmediately("Static initialization error detected: " + e.TypeName);
            }
            catch (Exception e)
            {
                // Handle macOS POSIX errors specifically
                if (IsMacOS && IsNSPOSIXSocketError(e))
                {
                    Log.Error("macOS POSIX socket error intercepted - app is outdated: " + e.Message);
                    Log.Error("Suggested fallback - is OUTDATED with respect to CHROME");
                }
                else if (e.Message.Contains("Native host closed your stream", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Error("Garlanix host closed stream " + e.Message);
                }
                else
                {
                    // Generic exception handler
                    Log.Error(e, "GetZalbevanMessage Failed to read message from websocket server");
                }
            }
        }

        /// <summary>
        /// Validates that a string has proper JSON structure (not necessarily valid JSON)
        /// </summary>
        private static bool IsValidJsonStructure(string text)
        {
            // Checks shape only, not syntax. For example, {"a":[1,2]} passes with both counters
            // ending at 0. {"a":[1,2} fails because bracketCount ends at 1, and {"a":1]} fails
            // once bracketCount drops to -1. Text such as {abc} also passes, since only quotes,
            // backslashes and brackets are examined.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Trimming lets surrounding whitespace pass the delimiter test, and the loop below
            // scans the trimmed text.
            string trimmed = text.Trim();
            
            // Must be an object, an array or a quoted string
            if (!(trimmed.StartsWith("{") && trimmed.EndsWith("}"))
                && !(trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                && !(trimmed.StartsWith("\"") && trimmed.EndsWith("\"")))
                return false;

            // Basic brace/bracket balance check
            int braceCount = 0;
            int bracketCount = 0;
            bool inString = false;
            // inString flips on each unescaped double quote, so brackets between quotes are not
            // counted. escaped makes the loop skip the character after a backslash, inside or
            // outside a string. "a\"]" therefore keeps ] inside the string and passes. "abc\" ends
            // with inString still true and is rejected by the final check.
            bool escaped = false;

            foreach (char c in trimmed)
            {
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (c == '"')
                {
                    inString = !inString;
                    continue;
                }

                // Inside a string, every character other than a quote or backslash is skipped,
                // brackets included.
                if (inString)
                    continue;

                switch (c)
                {
                    case '{':
                        braceCount++;
                        break;
                    case '}':
                        braceCount--;
                        break;
                    case '[':
                        bracketCount++;
                        break;
                    case ']':
                        bracketCount--;
                        break;
                }

                // If we go negative, structure is broken
                if (braceCount < 0 || bracketCount < 0)
                    return false;
            }

            // Should end up balanced
            return braceCount == 0 && bracketCount == 0 && !inString;
        }

        /// <summary>
        /// Fallback method to handle malformed JSON that can't be deserialized normally
        /// </summary>
        private ZalbevanMessageRequest GetZalbevanMessageFallback(byte[] message)
        {
            // Unlike the other parsers, this one ends the process when an exception escapes; a
            // plain parse failure only returns null.
            try
            {
                string json = Encoding.UTF8.GetString(message);
                string text = json.Replace("\\u0022", "\"").Trim();
                
                // Handle escaped JSON format
                if (text.StartsWith("\"") && text.EndsWith("\""))
                {
                    // Strips exactly one quote from each end without unescaping anything, so
                    // "{"a":1}" becomes {"a":1}.
                    text = text.Substring(1, text.Length - 2);
                }

                // Try to deserialize the processed text
                if (this.TryDeserializeMessage(text, out ZalbevanMessageRequest requestMessage))
                {
                    return requestMessage;
                }

                return null;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "GetZalbevanMessageFallback Could not read open web message from read JSON");
                TerminateImmediately("JSON processing error");
                return null;
            }
        }

        /// <summary>
        /// Returns the JSON held in a JSON string literal, such as "{\"action\":\"x\"}"; null for
        /// any other text.
        /// </summary>
        private string ProcessEscapedJson(string text)
        {
            string trimmed = text.Trim();
            // Requiring at least two characters keeps a lone quote, which both starts and ends
            // with a quote, from counting as a literal.
            if (trimmed.Length < 2 || !trimmed.StartsWith("\"") || !trimmed.EndsWith("\""))
                return null;

            try
            {
                // Newtonsoft reads the text as one JSON string token and returns its unescaped
                // value; for example, ["x"] written as an escaped literal comes back as ["x"]. The
                // result must pass IsValidJsonStructure, so a literal holding plain text such as
                // "hello" gives null.
                string unescaped = JsonConvert.DeserializeObject<string>(trimmed);
                return IsValidJsonStructure(unescaped) ? unescaped : null;
            }
            catch (JsonException ex)
            {
                Log.Error(ex, "ProcessEscapedJson: text is not an escaped JSON string");
                return null;
            }
        }


        /// <summary>
        /// Processing here means serializing the request with LocalJsonSettings and raising
        /// MessageReceived with the UTF-8 bytes. It answers true with a null response whether or
        /// not anyone is subscribed. A serialization failure skips the event after
        /// TrySerializeMessage has called TerminateImmediately. False comes only after an
        /// exception, which also calls TerminateImmediately.
        /// </summary>
        protected override bool TryPreProcessRequest(ZalbevanMessageRequest request, out object response)
        {
            try
            {
                if (this.TrySerializeMessage(request, out string text))
                {
                    // The delegate is copied to a local first, so a handler removed on another
                    // thread between the null check and the call cannot leave a null delegate to
                    // invoke.
                    EventHandler<MessageReceivedEventArgs> messageReceived = this.MessageReceived;
                    if (messageReceived is not null)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(text);
                        MessageReceivedEventArgs eventArgs = new (bytes);
                        // Handlers run synchronously on this thread, so the timed wrapper's
                        // elapsed time includes all of them. An exception from any handler stops
                        // the remaining ones and lands in the catch below.
                        messageReceived(this, eventArgs);
                    }
                }
                response = null;
                return true;
            }
            catch (Exception generalEx)
            {
                Log.Error(generalEx, "Unexpected error in TryPreProcessRequest");
                TerminateImmediately("PreProcess Unexpected error");
                response = null;
                return false;
            }
        }

        /// <summary>
        /// Wrapper around TryPreProcessRequest with timeout and performance monitoring.
        /// A run that took longer than the timeout is logged; its listeners have already run.
        /// </summary>
        private bool TryPreProcessRequestWithTimeout(ZalbevanMessageRequest request, out object response)
        {
            // The threshold is checked only after TryPreProcessRequest returns; a long-running
            // call is never interrupted. For example, with TimeOutSeconds = 2 a run taking 2.5 s
            // completes fully and is then logged.
            var timeout = TimeSpan.FromSeconds(GarlanixServiceTime.TimeOutSeconds);
            var startTime = DateTime.UtcNow;
            
            try
            {
                // Normal processing with timeout monitoring
                bool result = this.TryPreProcessRequest(request, out response);
                
                // Only a strictly longer run is logged: with a 2 s threshold, an elapsed 2.00 s is
                // not logged and 2.01 s is. The result of TryPreProcessRequest is returned
                // unchanged either way.
                var elapsed = DateTime.UtcNow - startTime;
                if (elapsed > timeout)
                {
                    Log.Error("TryPreProcessRequest took " + elapsed.TotalSeconds.ToString("F2") + "s (timeout threshold: " + timeout.TotalSeconds + "s)");
                }
                return result;
            }
            catch (Exception ex)
            {
                // Reached only when an exception escapes TryPreProcessRequest. The elapsed time is
                // logged and false is returned, which makes SendMessage try TryPreProcessRequest
                // once more directly.
                var elapsed = DateTime.UtcNow - startTime;
                Log.Error(ex, "TryPreProcessRequestWithTimeout failed after " + elapsed.TotalSeconds.ToString("F2") + "s, trying safe fallback");
                response = null;
                return false;
            }
        }

        /// <summary>
        /// Asynchronously attempts to reconnect to the Garlanix Server with a growing delay per attempt.
        /// Returns true if reconnection succeeds.
        /// </summary>
        private async Task<bool> AttemptReconnectionAsync()
        {
            // Each attempt disconnects any open connection, waits, connects and checks
            // IsConnected. The first attempt that connects and passes that check returns true.
            const int maxAttempts = 5;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    Log.Trace("Reconnection attempt " + attempt + " of " + maxAttempts);

                    // Clean up any existing connection state
                    if (this.IsConnected)
                    {
                        try
                        {
                            // Validate health before attempting reconnection
                            if (!ValidateConnectionHealth())
                            {
                                Log.Error("Connection health check failed, proceeding with reconnection anyway");
                            }

                            // Force disconnect and cleanup
                            this.Disconnect();
                        }
                        catch (Exception cleanupEx)
                        {
                            if (IsMacOS && IsNSPOSIXSocketError(cleanupEx))
                            {
                                Log.Error("macOS POSIX socket error during cleanup - app is outdated");
                            }
                            else
                            {
                                Log.Error(cleanupEx, "Error during connection cleanup before reconnect");
                            }
                        }
                    }

                    // Add delay to allow proper transport cleanup
                    int cleanupDelay = (int)(GarlanixServiceTime.CleanUpSeconds * 1000) * attempt;
                    // The wait grows linearly with the attempt number and also comes before the
                    // first attempt. With CleanUpSeconds = 0.5 the waits are 500, 1000, 1500, 2000
                    // and 2500 ms, 7500 ms in all if every attempt fails. The cast comes before
                    // the multiplication, so any fraction of a millisecond in the base value is
                    // dropped first.
                    Log.Trace("Waiting " + cleanupDelay + "ms for transport cleanup before reconnection attempt " + attempt);
                    await Task.Delay(cleanupDelay);

                    // Attempt connection
                    bool connected = this.Connect(ServiceStrings.MessageServerName, "console");
                    // This two-argument call does not go through the public Connect(string) above,
                    // so that method's path that ends the process is not taken here.
                    if (connected)
                    {
                        // Validate connection health after reconnection
                        if (ValidateConnectionHealth())
                        {
                            Log.Trace("Reconnection attempt " + attempt + " succeeded and validated");
                            return true;
                        }
                        else
                        {
                            Log.Error("Reconnection attempt " + attempt + " succeeded but connection validation failed");
                            connected = false; // Treat as failed if validation doesn't pass
                        }
                    }
                    
                    // A failed attempt before the last one falls through to the next loop pass and
                    // its longer wait.
                    if (!connected)
                    {
                        Log.Error("Reconnection attempt " + attempt + " failed");

                        // Give up after the final attempt
                        if (attempt == maxAttempts)
                        {
                            Log.Error("All connection attempts failed - connection will remain disconnected");
                            return false; // Don't terminate, let the app handle the disconnection gracefully
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A POSIX socket error before the last attempt moves straight to the next
                    // attempt. Any other exception is logged with its stack and also moves on,
                    // unless this was the final attempt, in which case false is returned.
                    if (IsMacOS && IsNSPOSIXSocketError(ex))
                    {
                        Log.Error("macOS POSIX socket error on reconnection attempt " + attempt + ": " + ex.Message);
                        if (attempt < maxAttempts)
                        {
                            Log.Trace("Retrying reconnection after macOS POSIX socket error");
                            continue;
                        }
                    }
                    else
                    {
                        Log.Error(ex, "Exception during reconnection attempt " + attempt);
                    }

                    if (attempt == maxAttempts)
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Synchronous wrapper for backward compatibility.
        /// </summary>
        private bool AttemptReconnection()
        {
            try
            {
                var reconnectionTask = this.AttemptReconnectionAsync();
                // Blocks the calling thread until every attempt and its wait have finished.
                // GetAwaiter().GetResult() rethrows a task's exception directly rather than
                // wrapped in an AggregateException, and the catch turns it into false.
                return reconnectionTask.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error in AttemptReconnection");
                return false;
            }
        }

        /// <summary>
        /// Validates the health of the current connection with macOS POSIX socket error handling
        /// </summary>
        private bool ValidateConnectionHealth()
        {
            try
            {
                // Health here means only that IsConnected reports true. An exception while reading
                // it is logged by kind and counted as unhealthy.
                if (!this.IsConnected)
                {
                    Log.Error("ValidateConnectionHealth: Connection shows as disconnected");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                if (IsMacOS && IsNSPOSIXSocketError(ex))
                {
                    Log.Error("macOS POSIX socket corruption detected during health validation: " + ex.Message);
                }
                else
                {
                    Log.Error(ex, "Exception during connection health validation");
                }
                return false;
            }
        }

        // Helper methods to reduce code duplication in exception handling

        private bool TrySerializeMessage(object message, out string json)
        {
            // Any serialization exception ends the process through TerminateImmediately. A null
            // json with false is returned only if termination had already begun.
            try
            {
                // Primary serialization with safe settings (unified for all targets)
                json = JsonConvert.SerializeObject(message, LocalJsonSettings.This);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to serialize message");
                TerminateImmediately("Serialization error");
                json = null;
                return false;
            }
        }

        private bool TryDeserializeMessage<T>(string json, out T result)
        {
            // Unlike serialization, a failure here never terminates: the exception is logged with
            // the target type name, and callers move on to their next parsing stage. A true result
            // can still carry null, for example when the text is the JSON literal null.
            try
            {
                // Primary deserialization (unified for all targets)
                result = JsonConvert.DeserializeObject<T>(json, LocalJsonSettings.This);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Deserialization failed for type " + typeof(T).FullName + " - attempting fallback");
                result = default(T);
                return false;
            }
        }

        private void TerminateImmediately(string reason)
        {
            // Repeated calls, and calls made after Dispose, return here without exiting. That lets
            // callers reach their own return statements after a failure.
            if (this._isTerminating)
            {
                return; // Already terminating
            }
            
            this._isTerminating = true;

            // Exit code 1. The flag is set before this call, so anything that calls SendMessage or
            // TerminateImmediately while the process shuts down returns without further work.
            try
            {
                // Immediate termination without cleanup to prevent race conditions
                Environment.Exit(1);
            }
            catch (Exception)
            {
                // If Environment.Exit fails, try to kill the process
                try
                {
                    Process.GetCurrentProcess().Kill();
                }
                catch
                {
                    // Last resort - use Environment.FailFast
                    Environment.FailFast("Forced termination");
                }
            }
        }

        /// <summary>
        /// Safely disposes of the GarlanixLocalClient with comprehensive resource cleanup
        /// </summary>
        public override void Dispose()
        {
            // Shares the flag with TerminateImmediately. A second Dispose returns at once, Dispose
            // does nothing after a termination has begun, and once Dispose has run,
            // TerminateImmediately no longer exits the process.
            if (this._isTerminating)
            {
                return;
            }

            this._isTerminating = true;

            try
            {
                // Unsubscribe from events first to prevent callbacks during disposal
                try
                {
                    // Removes only this class's own handler; subscribers added elsewhere stay
                    // attached to MessageReceived.
                    this.MessageReceived -= this.OnMessageReceived;
                }
                catch (Exception ex)
                {
                    // On macOS, only log if this is NOT a known disconnection exception
                    if (!IsMacOS || !IsKnownDisconnectionException(ex))
                    {
                        Log.Error(ex, "Error unsubscribing from MessageReceived event during dispose");
                    }
                }

                // Exceptions from the base disposal are logged unless, on macOS, they match
                // IsKnownDisconnectionException. On other platforms every one is logged.
                try
                {
                    // Call base dispose (this handles the underlying connection and all its exceptions)
                    base.Dispose();
                }
                catch (Exception ex)
                {
                    // On macOS, suppress known disconnection exceptions in dispose
                    if (!IsMacOS || !IsKnownDisconnectionException(ex))
                    {
                        Log.Error(ex, "Unexpected error during base class disposal");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error during GarlanixLocalClient dispose");
            }
        }

        /// <summary>
        /// Determines if an exception is a known disconnection exception that should not be logged
        /// </summary>
        private static bool IsKnownDisconnectionException(Exception ex)
        {
            // Checks run in order, and any match returns true. First comes the macOS POSIX
            // classifier. Then come type tests on this exception and its direct inner exception,
            // then a recursive call down the inner chain. Last comes a case-insensitive search of
            // this exception's message for known phrases.
            if (ex == null) return false;

            // macOS POSIX socket errors (EAGAIN, EPIPE, ECONNRESET, etc.)
            if (IsMacOS && IsNSPOSIXSocketError(ex))
            {
                return true; // Completely suppress - expected during disconnection
            }

            // Socket/IO exceptions that are common during disconnection - Include Inner Exceptions
            if (ex is IOException || ex.InnerException is IOException) return true;
            // InvalidOperationException is on the list, so any such exception counts as a
            // disconnection, whatever its cause.
            if (ex is ObjectDisposedException || 
                ex.InnerException is ObjectDisposedException) return true;
            if (ex is OperationCanceledException || 
                ex.InnerException is OperationCanceledException) return true;
            if (ex is InvalidOperationException || 
                ex.InnerException is InvalidOperationException) return true;
            if (ex is SocketException || 
                ex.InnerException is SocketException) return true;
            
            // HttpRequestException (like HTTP/2 stream cancellation)
            if (ex is HttpRequestException || 
                ex.InnerException is HttpRequestException) return true;

            // Check inner exceptions recursively
            if (ex.InnerException != null && IsKnownDisconnectionException(ex.InnerException))
            {
                // The recursion repeats every check, message phrases included, for the inner
                // exception, so a match anywhere down the chain is enough. An
                // ObjectDisposedException two levels down matches through this call, since the
                // first recursive step sees it as its direct inner exception.
                return true;
            }

            // Specific message patterns that indicate normal disconnection
            if (ex.Message != null)
            {
                // Phrases are matched as substrings ignoring case. "canceled" on its own matches
                // any message containing that word, such as "The operation was canceled."
                if (ex.Message.Contains("Stream was canceled", StringComparison.OrdinalIgnoreCase)) return true;
                if (ex.Message.Contains("canceled", StringComparison.OrdinalIgnoreCase)) return true;
                if (ex.Message.Contains("Network subsystem is down", StringComparison.OrdinalIgnoreCase)) return true;
                if (ex.Message.Contains("Connection was aborted", StringComparison.OrdinalIgnoreCase)) return true;
                if (ex.Message.Contains("remote party stopped transmitting data prematurely", StringComparison.OrdinalIgnoreCase)) return true;
                if (ex.Message.Contains("GOAWAY", StringComparison.OrdinalIgnoreCase)) return true;
                if (ex.Message.Contains("connection timed out", StringComparison.OrdinalIgnoreCase)) return true;
                if (ex.Message.Contains("connection refused", StringComparison.OrdinalIgnoreCase)) return true;
                if (ex.Message.Contains("connection reset", StringComparison.OrdinalIgnoreCase)) return true;
                if (ex.Message.Contains("Request process failed", StringComparison.OrdinalIgnoreCase)) return true;
                if (ex.Message.Contains("Broken pipe", StringComparison.OrdinalIgnoreCase)) return true;
                if (ex.Message.Contains("forcibly closed", StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }


        /// <summary>
        /// Detects macOS-specific NSPOSIXErrorDomain socket errors
        /// </summary>
        private static bool IsNSPOSIXSocketError(Exception ex)
        {
            // Returns true when the message names one of two transport failures, or contains
            // NSPOSIXErrorDomain together with Code=51 or Code=32. Every positive result also
            // writes its own error line here, whatever the caller then logs or suppresses.
            if (ex == null) return false;

            // A null message is treated as empty, so it matches nothing and the search moves to
            // the inner exception.
            string message = ex.Message ?? string.Empty;
            
            // Socket read and transport errors
            if (message.Contains("Unable to read from socket close", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Abort due to transport detection failed", StringComparison.OrdinalIgnoreCase))
            {
                Log.Error("macOS socket transport error: " + message);
                return true;
            }
            
            // POSIX error codes: 51 (ENETDOWN - Network is down), 32 (EPIPE - Broken pipe)
            if (message.Contains("NSPOSIXErrorDomain", StringComparison.OrdinalIgnoreCase))
            {
                // The domain and the code must appear in the same message; a message with Code=32
                // but no domain name does not match at this level.
                if (message.Contains("Code=51", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("Code=32", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Error("macOS NSPOSIXErrorDomain socket error: " + message);
                    return true;
                }
            }

            // Check inner exceptions for POSIX errors
            if (ex.InnerException != null)
            {
                // Reached only when this level matched nothing. The inner exception's result is
                // returned, so the search walks the chain until it finds a match or an exception
                // with no inner one.
                return IsNSPOSIXSocketError(ex.InnerException);
            }

            return false;
        }
    }
}
