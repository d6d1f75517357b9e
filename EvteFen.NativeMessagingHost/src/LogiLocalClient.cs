/*
 * Wraps the platform's message channel client so the plugin can reach the local service. Each
 * incoming byte message is turned into a checked request and republished through MessageReceived.
 * SendMessage decodes the bytes and rejects empty or structurally unbalanced JSON. It then tries
 * direct, escaped and de-quoted parses before TryPreProcessRequest reserializes the request and
 * raises the event, which this class also handles itself. Connect starts a single background
 * watchdog that polls IsConnected every second and exits the process after repeated loss or failed
 * reconnects. The volatile _isTerminating flag is shared by the watchdog, SendMessage,
 * TerminateImmediately and Dispose, so whichever sets it first stops the others.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Runtime.InteropServices;
    using Newtonsoft.Json;
    
    public sealed partial class LogiLocalClient : ZalbevanMessageSimpleClient
    {
        /// <summary>
        /// Read once when the type is initialized. It gates the macOS-only socket-error handling in
        /// SendMessage, reconnection, health checks and Dispose.
        /// </summary>
        private static readonly Boolean IsMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>
        /// Serializer settings derived from the platform's any-object settings but with
        /// TypeNameHandling forced to None, so $type metadata is neither written nor honored when
        /// requests are read.
        /// </summary>
        private class SerializerSettings : Zalbevan.AnyObjectJsonSerializerSettings
        {
            /// <summary>
            /// Cached result of GetFallbackInstance, filled by the first call that finds it null
            /// and then returned to every later caller.
            /// </summary>
            private static SerializerSettings _macOSFallbackInstance;

            /// <summary>
            /// Lazy creates the instance on the first read of This. In its default thread-safe mode
            /// an exception from the factory is cached, so every later Value read rethrows it and
            /// This takes its fallback path each time.
            /// </summary>
            private static readonly Lazy<SerializerSettings> _instance = 
                new Lazy<SerializerSettings>(() => CreateSafeInstance());

            /// <summary>
            /// Single entry point used by TrySerializeMessage, TryDeserializeMessage and the
            /// constructor check. It never throws; when creation failed it logs and returns the
            /// fallback instead.
            /// </summary>
            public static SerializerSettings This
            {
                get
                {
                    try
                    {
                        return _instance.Value;
                    }
                    catch (TypeInitializationException ex)
                    {
                        Logger.Error($"TypeInitializationException in AnyObjectJsonSerializerSettings: {ex.TypeName} - {ex.InnerException?.Message}");
                        return GetFallbackInstance();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Unexpected error initializing AnyObjectJsonSerializerSettings");
                        return GetFallbackInstance();
                    }
                }
            }

            /// <summary>
            /// Logs a type-initialization failure and rethrows it, so the Lazy records the failure
            /// and This takes its catch path. Other exceptions pass through unlogged and reach the
            /// general catch in This.
            /// </summary>
            private static SerializerSettings CreateSafeInstance()
            {
                try
                {
                    return new SerializerSettings();
                }
                catch (TypeInitializationException ex)
                {
                    Logger.Error($"Failed to create AnyObjectJsonSerializerSettings instance: {ex.TypeName} - {ex.InnerException?.Message}");
                    throw; // Re-throw to trigger fallback
                }
            }

            /// <summary>
            /// Builds the fallback only while the cached field is null. An exception while building
            /// it is logged and the last-resort assignment runs instead.
            /// </summary>
            private static SerializerSettings GetFallbackInstance()
            {
                if (_macOSFallbackInstance == null)
                {
                    try
                    {
                        var fallbackSettings = new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.None,
                            NullValueHandling = NullValueHandling.Ignore,
                            DefaultValueHandling = DefaultValueHandling.Include
                        };
                        
                        _macOSFallbackInstance = fallbackSettings as SerializerSettings 
                                              ?? new SerializerSettings(); // Last resort
                    }
                    catch (Exception ex3)
                    {
                        Logger.Error(ex3, "Failed to create fallback settings");
                        // Absolute last resort - create it step by step
                        _macOSFallbackInstance = new JsonSerializerSettings 
                        { 
                            TypeNameHandling = TypeNameHandling.None
                        } as SerializerSettings;
                    }
                }
                
                return _macOSFallbackInstance;
            }

            /// <summary>
            /// The only change made to the base settings is TypeNameHandling None. A
            /// type-initialization failure here is logged and rethrown so CreateSafeInstance sees
            /// it.
            /// </summary>
            public SerializerSettings()
            {
                try
                {
                    TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None;
                }
                catch (TypeInitializationException ex)
                {
                    Logger.Error($"TypeInitializationException in AnyObjectJsonSerializerSettings constructor: {ex.TypeName} - {ex.InnerException?.Message}");
                    throw;
                }
            }
        }
            
        /// <summary>
        /// Raised by TryPreProcessRequest with the reserialized request bytes. The constructor
        /// subscribes OnMessageReceived, so the class itself listens to every raise until Dispose
        /// removes the handler.
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        /// <summary>
        /// Raised after the base class has handled a client disconnect. Exceptions from its
        /// handlers are caught and logged, not propagated.
        /// </summary>
        public event EventHandler LogiServiceDisconnected;

        /// <summary>
        /// Set by TerminateImmediately or Dispose and never cleared. It is volatile so the watchdog
        /// thread sees the change and its loop ends, and so SendMessage stops accepting input.
        /// </summary>
        private volatile Boolean _isTerminating = false;
        /// <summary>
        /// Watchdog polling period. It is also the base step of the linear backoff in
        /// AttemptReconnectionAsync.
        /// </summary>
        private const Int32 ConnectionCheckIntervalMs = 1000; // Check connection every 1 second
        /// <summary>
        /// Caps both the watchdog's failed re-Connect calls while the link is up and the number of
        /// attempts in AttemptReconnectionAsync.
        /// </summary>
        private const Int32 MaxReconnectionAttempts = 5;
        /// <summary>
        /// Number of consecutive one-second checks with IsConnected false after which the watchdog
        /// exits the process, roughly five seconds of outage.
        /// </summary>
        private const Int32 ChannelFailureThreshold = 5;

        // Thread-safe watchdog management
        private Int32 _watchdogStarted = 0;

        /// <summary>
        /// Runs the serializer check before subscribing, so a broken serializer fails construction
        /// instead of the first message. A type-initialization failure is logged with its inner
        /// stack trace and wrapped in an InvalidOperationException that names the failing type. Any
        /// other exception is logged and rethrown unchanged.
        /// </summary>
        public LogiLocalClient()
        {
            try
            {
                // Pre-validate potentially failing dependencies
                ValidateStaticDependencies();
                
                // Because the class subscribes to its own event, every request republished by
                // TryPreProcessRequest is decoded and deserialized once more here.
                this.MessageReceived += this.OnMessageReceived;
            }
            catch (TypeInitializationException ex)
            {
                Logger.Error($"Static initialization failed for {ex.TypeName}: {ex.InnerException?.Message}");
                Logger.Error($"Stack trace: {ex.InnerException?.StackTrace}");
                throw new InvalidOperationException($"Failed to initialize LogiLocalClient dependencies: {ex.TypeName}", ex);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected error during LogiLocalClient initialization");
                throw;
            }
        }

        /// <summary>
        /// Forces SerializerSettings.This to resolve, then serializes a one-entry dictionary with
        /// it. A null settings object or an empty JSON string is only logged. Any exception is
        /// logged and rethrown to the constructor.
        /// </summary>
        private void ValidateStaticDependencies()
        {
            try
            {
                // Test the most likely to fail dependency
                var testSettings = SerializerSettings.This;
                if (testSettings == null)
                {
                    Logger.Error("Serializer settings unavailable - potential macOS compatibility issue");
                }
                
                // Quick serialization test
                var testDict = new Dictionary<string, object>();
                testDict["test"] = "validation";
                
                if (string.IsNullOrEmpty(JsonConvert.SerializeObject(testDict, testSettings)))
                {
                    Logger.Error("JSON serialization test failed - potential macOS compatibility issue");
                }
            }
            catch (TypeInitializationException ex)
            {
                Logger.Error($"Static dependency validation failed: {ex.TypeName} - {ex.InnerException?.Message}");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Static dependency validation failed");
                throw;
            }
        }

        /// <summary>
        /// Lets the base transport handle the disconnect before LogiServiceDisconnected is raised,
        /// so subscribers run after the base handling has returned. The watchdog notices the lost
        /// link separately through IsConnected.
        /// </summary>
        protected override void OnClientDisconnected(String clientId)
        {
            Logger.Error("RC_ENHANCED: Client disconnected: " + clientId + " - attempting clean recovery reset");
            
            // Call base first to let underlying transport handle disconnection
            base.OnClientDisconnected(clientId);
            
            try
            {
                this.LogiServiceDisconnected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "RC_ENHANCED: Failed to trigger disconnected event");
            }
        }

        /// <summary>
        /// Decodes the event bytes as UTF-8 and deserializes them as a request, keeping the result
        /// only for the success check. A JSON mismatch is logged as a failed deserialization, and any
        /// other exception here triggers TerminateImmediately.
        /// </summary>
        private void OnMessageReceived(Object sender, MessageReceivedEventArgs args)
        {
            try
            {
                // Content type inspection for diagnostics
                var messageString = Encoding.UTF8.GetString(args.Message);
                if (!this.TryDeserializeMessage(messageString, out ZalbevanMessageRequest request))
                {
                    Logger.Error($"RC_CONTENT_ERROR: Failed to deserialize message ({args.Message.Length} bytes)");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "RC_CONTENT_ERROR: Unexpected exception in message analysis");
                TerminateImmediately("Production message content analysis failed");
            }
        }

        /// <summary>
        /// Returns true at once when already connected, still making sure the watchdog runs.
        /// Otherwise it connects with the fixed service name and channel prefix. A false result or
        /// any exception ends the process through TerminateImmediately. False is returned only when
        /// termination was already under way, since TerminateImmediately then returns without
        /// exiting.
        /// </summary>
        public Boolean Connect(String browserName)
        {
            try
            {
                if (this.IsConnected)
                {
                    this.StartChannelWatchdog();
                    return true;
                }

                if (!base.Connect(ServiceStrings.MessageServerName, ServiceStrings.ChannelClientPrefix))
                {
                    TerminateImmediately("LogiLocalClient Connection Failure");
                    return false;
                }
                else
                {
                    this.StartChannelWatchdog();
                    return true;
                }
            }
            catch (Exception)
            {
                TerminateImmediately("Connection failure with exception");
                return false;
            }
        }
        
        /// <summary>
        /// Starts at most one watchdog loop per instance. CompareExchange swaps the flag from 0 to
        /// 1, and only the caller that saw 0 goes on. The flag is never reset.
        /// </summary>
        private void StartChannelWatchdog()
        {
            // Use atomic operation to ensure thread safety
            if (Interlocked.CompareExchange(ref this._watchdogStarted, 1, 0) != 0)
                return;
                
            // Runs on the thread pool with three counters. wasConnected holds the previous check's
            // state, failureCount counts consecutive disconnected checks, and reconnectFailures
            // counts failed re-Connect calls after an outage.
            Task.Run(async () =>
            {
                var wasConnected = true;
                var failureCount = 0;
                var reconnectFailures = 0;

                while (!this._isTerminating)
                {
                    // The wait comes before the first check, so a link lost right after Connect is
                    // first seen one second later.
                    await Task.Delay(ConnectionCheckIntervalMs).ConfigureAwait(false);
                    
                    if (!this.IsConnected)
                    {
                        // A fresh connected-to-disconnected transition restarts the count, so an
                        // outage is measured from its first missed check.
                        if (wasConnected)
                        {
                            failureCount = 0;
                            wasConnected = false;
                        }
                        
                        // Example: the link drops before check 1. Checks 1 to 5 raise failureCount
                        // to 5, the threshold, and the process exits with code 0 about five
                        // seconds after the drop. The _isTerminating test skips the exit when a
                        // shutdown is already under way.
                        if (++failureCount >= ChannelFailureThreshold && !this._isTerminating)
                        {
                            Logger.Trace("EvteFenHost connection lost - immediate termination");
                            // Exits directly rather than through TerminateImmediately, so
                            // _isTerminating is not set first; the host is left to restart the
                            // process.
                            Environment.Exit(0);
                        }
                    }
                    else
                    {
                        wasConnected = true;

                        // failureCount stays non-zero after an outage that ended before the
                        // threshold, so the first connected check after it calls the base Connect
                        // again. Success clears both counters and moves on to the next tick.
                        if (failureCount != 0)
                        {
                            try
                            {
                                if (this.Connect(ServiceStrings.MessageServerName, ServiceStrings.ChannelClientPrefix))
                                {
                                    Logger.Trace("WATCHDOG: Connection re-established");
                                    failureCount = 0;
                                    reconnectFailures = 0;
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, "WATCHDOG: Error while re-establishing connection");
                            }

                            // Each tick with the link up but re-Connect failing or throwing adds
                            // one. failureCount is not cleared, so the attempt repeats every
                            // second. Example: five such ticks in a row reach
                            // MaxReconnectionAttempts and the process exits.
                            if (++reconnectFailures >= MaxReconnectionAttempts)
                            {
                                Logger.Error("WATCHDOG: Reconnection attempts exhausted - immediate termination");
                                Environment.Exit(0);
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Feeds raw bytes into the request pipeline rather than writing to the channel: each
        /// accepted message ends with TryPreProcessRequest raising MessageReceived. Input is
        /// ignored once _isTerminating is set, and null or zero-length arrays are logged and
        /// dropped before decoding.
        /// </summary>
        public void SendMessage(Byte[] message)
        {
            if (this._isTerminating)
                return;

            try
            {
                // CRITICAL NULL HANDLING: Prevent Mac "input == null" deserialization failures
                if (message == null || message.Length == 0)
                {
                    Logger.Error("PIPELINE_TERMINATION_SRC3_MESSAGE_NULL: null or empty message detected - terminating execution pipeline");
                    return;
                }
                
                // Decoding sits in its own try so a decoding exception is logged and the message
                // dropped, without reaching the outer handlers, one of which terminates the
                // process.
                var messageString = string.Empty;
                try
                {
                    messageString = Encoding.UTF8.GetString(message);
                    
                    // EMPTY JSON HANDLING: Prevent Mac "EMPTY: Must be null or non-whitespace" failures
                    if (string.IsNullOrEmpty(messageString))
                    {
                        Logger.Error("MESSAGE_EMPTY_JSON: Empty message string detected (0 bytes) - returning gracefully");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "MESSAGE_PARSE_EXCEPTION: Failed to decode message");
                    return;
                }
                
                // JSON VALIDATION: Reject malformed content
                if (!IsValidJsonStructure(messageString))
                {
                    // Logs at most the first 50 characters. A 120-character message logs 50 of
                    // them; a 10-character one logs all 10.
                    Logger.Error("MESSAGE_INVALID_JSON: Malformed content (starts '" + messageString.Substring(0, Math.Min(50, messageString.Length)) + "...') - THIS DUMPING COMPLETE EXECUTION");
                    return;
                }
                
                // First attempt parses the decoded text directly as a request. When the timed call
                // reports failure it is run once more without timing. If the first run merely took
                // longer than five seconds, the retry raises MessageReceived again for the same
                // request.
                if (this.TryDeserializeMessage<ZalbevanMessageRequest>(messageString, out var request))
                {
                    if (!this.TryPreProcessRequestWithTimeout(request, out var response))
                    {
                        Logger.Error("PRODUCTION_TIMEOUT: TryPreProcessRequest exceeded timeout, providing fallback response");
                        if (!this.TryPreProcessRequest(request, out response))
                        {
                            Logger.Error("PRODUCTION_TIMEOUT: Fallback also failed, will retry on reconnection");
                        }
                    }
                    return;
                }

                // Second attempt uses the text returned by ProcessEscapedJson. A null result skips
                // straight to the byte-level fallback.
                var jsonData = ProcessEscapedJson(messageString);
                if (jsonData != null && this.TryDeserializeMessage(jsonData, out request))
                {
                    if (!this.TryPreProcessRequest(request, out _))
                    {
                        Logger.Error("PRODUCTION_FALLBACK: Failed to process escaped JSON");
                    }
                    return;
                }

                // Last attempt strips backslashes and one pair of outer quotes from the original
                // bytes. A null result means nothing parsed, and the message is dropped with a log
                // line.
                var fallbackRequest = GetZalbevanMessageFallback(message);
                if (fallbackRequest == null)
                {
                    Logger.Error("PRODUCTION_WARNING: Unable to deserialize message - skipping");
                    return;
                }

                if (!this.TryPreProcessRequest(fallbackRequest, out _))
                {
                    Logger.Error("PRODUCTION_FALLBACK: Failed to process fallback message");
                    return;
                }
            }
            catch (TypeInitializationException tEx)
            {
                // A type-initialization failure anywhere in the pipeline ends the process through
                // TerminateImmediately, leaving the host to restart it.
                Logger.Error($"TypeInitializationException in SendMessage: {tEx.TypeName} - {tEx.InnerException?.Message}");
                Logger.Error($"Stack trace: {tEx.InnerException?.StackTrace}");
                
                // Attempt to recover by triggering connection reset
                this.TerminateImmediately($"TypeInitializationException in SendMessage: {tEx.TypeName}");
            }
            catch (Exception ex)
            {
                // Graceful handling of known disconnection exceptions
                if (IsMacOS && IsNSPOSIXSocketError(ex))
                {
                    // On macOS, Code=32 or Code=54 socket errors anywhere in the inner-exception
                    // chain are logged and swallowed, leaving recovery to the watchdog.
                    Logger.Error($"macOS_SPECIFIC: NSPOSIXErrorDomain Code=32/54 - connection termination (environmental) - {ex.Message}");
                    Logger.Error("RC_DIAGNOSTIC: NSPOSIXErrorDomain Code=32/54 (macOS process termination) - enhanced recovery will attempt reconnection");
                    return;
                }

                // This channel-stream message is matched case-insensitively on every platform and
                // swallowed. All other exceptions are logged and the message is dropped.
                if (ex.Message.Contains("Failed to create channel stream: A device attached to the system is not functioning", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Error($"IGNORED_MACOS_ERROR: Process termination on macOS - expected behavior: {ex.Message}");
                    return;
                }

                Logger.Error(ex, "Unexpected exception in message processing pipeline");
            }
        }

        /// <summary>
        /// A quick shape check, not a parser. The trimmed text must start and end with a matching
        /// pair of braces, brackets or quotes. Outside strings, the brace and bracket counts must
        /// never go negative and must end at zero, with no string left open.
        /// </summary>
        private static Boolean IsValidJsonStructure(String jsonContent)
        {
            if (String.IsNullOrWhiteSpace(jsonContent))
                return false;
                
            var trimmed = jsonContent.Trim();
            
            // Check for matching JSON start and end characters
            if (!(trimmed.StartsWith('{') && trimmed.EndsWith('}')) &&
                !(trimmed.StartsWith('[') && trimmed.EndsWith(']')) &&
                !(trimmed.StartsWith('"') && trimmed.EndsWith('"')))
                return false;
            
            // Basic structural validation - ensure balanced brackets/braces
            var braceCount = 0;
            var bracketCount = 0;
            // inString flips on each unescaped double quote, so delimiters inside string values
            // are not counted. Example: {"k":"x}"} counts one brace opened and one closed, ends at
            // zero with inString false, and passes.
            var inString = false;
            // A backslash sets this flag so the next character is skipped whatever it is. This
            // applies outside strings as well.
            var escaped = false;
            
            for (var i = 0; i < trimmed.Length; i++)
            {
                var c = trimmed[i];
                
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (c == '\\')
                {
                    escaped = true;
                }
                else if (c == '\"')
                {
                    inString = !inString;
                }
                else if (!inString)
                {
                    // Example: {]} passes the start and end test, but the bracket count reaches -1
                    // at the second character, so the method returns false at once.
                    if (c == '{') braceCount++;
                    else if (c == '}') braceCount--;
                    else if (c == '[') bracketCount++;
                    else if (c == ']') bracketCount--;

                    // Abort if we encounter negative counts (closing before opening)
                    if (braceCount < 0 || bracketCount < 0)
                        return false;
                }
            }
            
            // Final validation - ensure all brackets/braces are balanced
            return braceCount == 0 && bracketCount == 0 && !inString;
        }

        /// <summary>
        /// Removes every backslash in the text, then one pair of surrounding double quotes.
        /// Example: "{\"id\":1}" becomes "{"id":1}" and then {"id":1}, which is deserialized. A
        /// failed parse returns null, and any other exception is logged and triggers termination.
        /// </summary>
        private ZalbevanMessageRequest GetZalbevanMessageFallback(Byte[] fallbackMessage)
        {
            try
            {
                var cleanedText = Encoding.UTF8.GetString(fallbackMessage).Replace("\\", "").Trim();
                var jsonContent = cleanedText;
                if (cleanedText.StartsWith("\"") && cleanedText.EndsWith("\""))
                {
                    jsonContent = cleanedText.Substring(1, cleanedText.Length - 2);
                }

                if (this.TryDeserializeMessage(jsonContent, out ZalbevanMessageRequest request))
                {
                    return request;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Critical error during fallback message processing");
                this.TerminateImmediately("Production fallback message processing failed");
            }
            return null;
        }

        /// <summary>
        /// Serializes the request back to JSON with the shared settings and raises MessageReceived
        /// with its UTF-8 bytes, always with a null response. A serialization failure is handled
        /// inside TrySerializeMessage, and the event is then not raised. Exceptions thrown by event
        /// subscribers land in the catch and end the process.
        /// </summary>
        protected override Boolean TryPreProcessRequest(ZalbevanMessageRequest request, out Object response)
        {
            try
            {
                if (this.TrySerializeMessage(request, out var serialized))
                {
                    var bytes = Encoding.UTF8.GetBytes(serialized);
                    this.MessageReceived?.Invoke(this, new MessageReceivedEventArgs(bytes));
                }
                response = null;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Critical error during message pre-processing");
                this.TerminateImmediately("Production pre-processing error");
                response = null;
                return false;
            }
        }

        // Timeout wrapper for production resilience
        private Boolean TryPreProcessRequestWithTimeout(ZalbevanMessageRequest request, out Object response)
        {
            // The limit is checked only after the call returns; nothing interrupts a slow call.
            // Example: a run taking 6.2 seconds completes and raises its event, then is logged as
            // over the 5-second limit and reported as false.
            var operationTimeout = TimeSpan.FromSeconds(5);
            var startTime = DateTime.UtcNow;
            
            try
            {
                var result = this.TryPreProcessRequest(request, out response);
                
                var elapsed = DateTime.UtcNow - startTime;
                if (elapsed > operationTimeout)
                {
                    Logger.Error($"PRODUCTION_TIMEOUT: TryPreProcessRequest took {elapsed.TotalSeconds:F1}s (timeout: {operationTimeout.TotalSeconds}s)");
                    return false;
                }
                
                return result;
            }
            catch (Exception ex)
            {
                var elapsed = DateTime.UtcNow - startTime;
                Logger.Error(ex, $"PRODUCTION_TIMEOUT: Exception occurred after {elapsed.TotalSeconds:F1}s in TryPreProcessRequest");
                response = null;
                return false;
            }
        }
        
        // Reconnection with increasing delay between attempts
        private async Task<Boolean> AttemptReconnectionAsync()
        {
            // Tries up to MaxReconnectionAttempts times. Each attempt drops any live link, then
            // waits ConnectionCheckIntervalMs times the attempt number: 1000, 2000, 3000, 4000 and
            // 5000 ms, 15 seconds in total across five attempts. Returns true only when Connect
            // succeeds and ValidateConnectionHealth confirms the link.
            for (var attempt = 1; attempt <= MaxReconnectionAttempts; attempt++)
            {
                try
                {
                    Logger.Trace($"RC_RECONNECT: Starting attempt {attempt} of {MaxReconnectionAttempts}");

                    // An existing link is disconnected before the wait whether healthy or not. The
                    // health check only decides whether an extra log line is written.
                    if (this.IsConnected)
                    {
                        try
                        {
                            if (!this.ValidateConnectionHealth())
                            {
                                Logger.Error("RC_RECONNECT: Existing connection unhealthy - disconnecting");
                            }
                            this.Disconnect();
                        }
                        catch (Exception disconnectEx)
                        {
                            if (IsMacOS && IsNSPOSIXSocketError(disconnectEx))
                            {
                                Logger.Error("RC_RECONNECT: macOS socket error while disconnecting (expected behavior)");
                            }
                            else
                            {
                                Logger.Error(disconnectEx, "RC_RECONNECT: Error disconnecting existing connection");
                            }
                        }
                    }

                    var delay = ConnectionCheckIntervalMs * attempt;
                    Logger.Trace($"RC_RECONNECT: Waiting {delay}ms before attempt {attempt}");

                    // NON-BLOCKING: Use async delay instead of Thread.Sleep
                    await Task.Delay(delay);
                    
                    // Try to reconnect
                    var result = this.Connect(ServiceStrings.MessageServerName, ServiceStrings.ChannelClientPrefix);
                    
                    // A successful Connect whose link is already gone by the time of the health
                    // check counts as a failed attempt.
                    if (result)
                    {
                        var connectionValidated = this.ValidateConnectionHealth();
                        if (connectionValidated)
                        {
                            Logger.Trace($"RC_RECONNECT: Reconnected successfully on attempt {attempt}");
                            return true;
                        }
                        Logger.Error($"RC_RECONNECT_FAIL: Reconnection unhealthy after attempt {attempt}");
                        result = false; // Treat unhealthy as failure
                    }
                    if (!result)
                    {
                        Logger.Error($"RC_RECONNECT_FAIL: Reconnection failed on attempt {attempt} - retrying");
                        
                        // Failures before the last attempt fall through to the next loop iteration
                        // and its longer delay.
                        if (attempt == MaxReconnectionAttempts)
                        {
                            Logger.Error("RC_DIAGNOSTIC: macOS exhausted mode reached - escalating to service restart");
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and the loop continues. On the last attempt the method
                    // returns false instead.
                    if (IsMacOS && IsNSPOSIXSocketError(ex))
                    {
                        Logger.Error($"RC_RECONNECT_FAIL: macOS connection error on attempt {attempt}: {ex.Message}");
                        if (attempt < MaxReconnectionAttempts)
                        {
                            Logger.Trace("RC_DIAGNOSTIC: macOS connection failed - immediate escalation to recovery");
                        }
                    }
                    else
                    {
                        Logger.Error(ex, $"RC_RECONNECT_FAIL: Error during recovery attempt {attempt}");
                    }
                    if (attempt == MaxReconnectionAttempts)
                    {
                        return false;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Synchronous wrapper for AttemptReconnectionAsync to maintain interface compatibility
        /// </summary>
        private Boolean AttemptReconnection()
        {
            // Blocks the calling thread until the async retries finish, which includes up to 15
            // seconds of delay, and turns any exception into false.
            try
            {
                var result = AttemptReconnectionAsync().GetAwaiter().GetResult();
                return result;
            }
            catch (Exception ex)
            {
                // Ensure any exceptions don't propagate and cause process termination
                Logger.Error(ex, "RC_RECONNECT_FAIL: Exception in AttemptReconnection sync wrapper");
                return false;
            }
        }

        /// <summary>
        /// Connection validation to prevent macOS process termination issues
        /// </summary>
        private Boolean ValidateConnectionHealth()
        {
            // Healthy means only that IsConnected reads true. The read is wrapped so that a macOS
            // socket error, or any other exception, counts as unhealthy instead of propagating.
            try
            {
                // Check if connection is still valid
                var initialCheck = this.IsConnected;
                if (!initialCheck)
                {
                    Logger.Error("VALIDATION: Connection lost after initial connect() (may be processing latency)");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                if (IsMacOS && IsNSPOSIXSocketError(ex))
                {
                    Logger.Error($"VALIDATION WARNING: macOS connection issue (expected behavior): {ex.Message}");
                }
                else
                {
                    Logger.Error(ex, "VALIDATION: Unexpected error during connection health check");
                }
                return false;
            }
        }

        /// <summary>
        /// Serializes with the shared settings. Any exception ends the process through
        /// TerminateImmediately; false with null text is returned only when termination was already
        /// under way.
        /// </summary>
        private Boolean TrySerializeMessage(Object message, out String text)
        {
            try
            {
                text = JsonConvert.SerializeObject(message, SerializerSettings.This);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Critical error during JSON serialization");
                this.TerminateImmediately("Production JSON serialization failed");
                text = null;
                return false;
            }
        }

        /// <summary>
        /// Deserializes with the shared settings. Malformed or mismatched JSON is logged and yields
        /// false with a default value, so callers can try other forms. Any other exception ends the
        /// process through TerminateImmediately, and false with a default value is then returned only
        /// when termination was already under way. A JSON null literal yields true with a null
        /// object.
        /// </summary>
        private Boolean TryDeserializeMessage<T>(String text, out T messageObject)
        {
            try
            {
                messageObject = JsonConvert.DeserializeObject<T>(text, SerializerSettings.This);
                return true;
            }
            catch (JsonException jsonEx)
            {
                Logger.Error(jsonEx, $"JSON content does not match type: {typeof(T).FullName}");
                messageObject = default(T);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Critical error during JSON deserialization for type: {typeof(T).FullName}");
                this.TerminateImmediately("Production JSON deserialization failed");
                messageObject = default(T);
                return false;
            }
        }

        /// <summary>
        /// Immediate termination assumes the SDK service host handles restarting
        /// </summary>
        private void TerminateImmediately(String reason)
        {
            // The flag makes this one-shot: later calls, and calls after Dispose, return without
            // doing anything.
            if (this._isTerminating) return; // Only execute once
            
            this._isTerminating = true;
            
            try
            {
                // Exits with code 0. If Exit throws, the current process is killed. If that also
                // throws, FailFast ends it without running pending finally blocks or finalizers.
                Environment.Exit(0); // Clean terminate - SDK host auto-restarts
            }
            catch (Exception)
            {
                // Fallback: Force immediate process termination
                try
                {
                    Process.GetCurrentProcess().Kill();
                }
                catch
                {
                    Environment.FailFast("Production process failure - immediate termination required");
                }
            }
        }
        
        /// <summary>
        /// Public method for clean termination when needed by external code
        /// </summary>
        public override void Dispose()
        {
            // Shares _isTerminating with TerminateImmediately, so disposing twice, or after
            // termination has started, does nothing. Once the flag is set, the watchdog loop ends
            // and SendMessage ignores input.
            if (this._isTerminating)
                return; // Already terminating
                
            this._isTerminating = true;
            
            try
            {
                // Remove event subscriptions to prevent cleanup exceptions
                try
                {
                    // The handler is removed before the base dispose. Errors from either step are
                    // logged unless running on macOS with IsKnownDisconnectionException matching,
                    // in which case they are dropped silently.
                    this.MessageReceived -= this.OnMessageReceived;
                }
                catch (Exception unsubEx)
                {
                    if (!IsMacOS || !IsKnownDisconnectionException(unsubEx))
                    {
                        Logger.Error(unsubEx, "Error unsubscribing MessageReceived event");
                    }
                }

                try
                {
                    base.Dispose();
                }
                catch (Exception clientEx)
                {
                    // Some exceptions are expected during cross-platform socket cleanup
                    if (!IsMacOS || !IsKnownDisconnectionException(clientEx))
                    {
                        Logger.Error(clientEx, "Error during client disposal - unexpected error");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Critical error during termination - pipeline failure");
            }
        }

        // Determine if an exception is expected during socket cleanup
        private static Boolean IsKnownDisconnectionException(Exception ex)
        {
            // Treats an exception as an expected disconnect by checking, in order: macOS socket
            // codes; common I/O, socket, cancellation, disposal and invalid-operation types; the
            // same test on the inner exception; then case-insensitive message phrases. Example: an
            // ObjectDisposedException matches on its type, and an exception whose message contains
            // Broken pipe matches on text.
            if (ex == null) return false;
            
            // NSPOSIXErrorDomain Code=32/54 during macOS cleanup is expected
            if (IsMacOS && IsNSPOSIXSocketError(ex))
            {
                return true;
            }
            
            if (ex is System.IO.IOException ||
                ex is ObjectDisposedException ||
                ex is OperationCanceledException ||
                ex is InvalidOperationException ||
                ex is SocketException ||
                ex is HttpRequestException)
            {
                return true;
            }

            // Recursion follows InnerException until a match or a null inner exception, so a
            // disconnect wrapped one or more levels deep still counts.
            if (ex.InnerException != null && IsKnownDisconnectionException(ex.InnerException))
            {
                return true;
            }

            var message = ex.Message;
            return message.Contains("Broken pipe", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Connection reset", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Connection refused", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Connection aborted", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Connection closed", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Pipe is broken", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Pipe has been ended", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Pipe is being closed", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Socket closed", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Not connected", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Disposed", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Operation canceled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recognises macOS POSIX socket errors from message text only, walking the inner-exception
        /// chain until a match or its end. Every match writes an error log line, so each caller's
        /// check also logs. Example: a message containing Code=54 matches at once; an
        /// NSPOSIXErrorDomain message with Broken pipe matches through the second test.
        /// </summary>
        private static Boolean IsNSPOSIXSocketError(Exception ex)
        {
            if (ex == null)
                return false;

            var message = ex.Message ?? String.Empty;

            if (message.Contains("Code=32", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Code=54", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Error("IGNORED_MACOS_ERROR: NSPOSIXErrorDomain Code=32/54 detected: " + message);
                return true;
            }

            if (message.Contains("NSPOSIXErrorDomain", StringComparison.OrdinalIgnoreCase) &&
                (message.Contains("Broken pipe", StringComparison.OrdinalIgnoreCase) ||
                 message.Contains("Connection reset by peer", StringComparison.OrdinalIgnoreCase)))
            {
                Logger.Error("IGNORED_MACOS_ERROR: NSPOSIXErrorDomain socket error detected: " + message);
                return true;
            }

            if (ex.InnerException != null)
            {
                return IsNSPOSIXSocketError(ex.InnerException);
            }

            return false;
        }
    }
}
