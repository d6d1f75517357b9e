/*
 * Bridges a native messaging host to a local message service. SendMessage takes raw bytes, drops
 * empty or structurally unbalanced text, and deserializes the rest into a ZalbevanMessageRequest,
 * with escape-processing and quote-stripping fallbacks; it then hands the request to
 * TryPreProcessRequest, which serializes it again and raises MessageReceived. Connect picks a
 * channel from the browser name, connects through the base client and starts one background
 * watchdog that polls IsConnected each second, reconnects after a drop and exits the process after
 * repeated failures. A volatile _isTerminating flag, shared by SendMessage, TerminateImmediately,
 * Dispose and the watchdog, makes shutdown run once. JSON in both directions uses one lazily built
 * settings object with type name handling turned off.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Newtonsoft.Json;
    using System.Runtime.InteropServices;


    public sealed partial class GarlanixLocalClient : ZalbevanMessageSimpleClient
    {
        // Platform detection for macOS-specific POSIX error handling
        private static readonly Boolean IsMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>
        /// JSON serializer settings for client messages, without type name handling
        /// </summary>
        private class ClientJsonSettings : AnyObjectJsonSerializerSettings
        {
            // Thread-safe lazy initialization to defer execution
            private static readonly System.Lazy<ClientJsonSettings> s_this = 
                new System.Lazy<ClientJsonSettings>(CreateSafeInstance);

            /// <summary>
            /// Cached result of GetFallbackInstance; it stays null until a fallback is first
            /// requested, which happens only when reading the lazy singleton throws.
            /// </summary>
            private static ClientJsonSettings s_fallbackInstance;

            /// <summary>
            /// Hides the base class's This under the same name. The Lazy builds the instance once,
            /// even under concurrent first access. A Lazy in its default thread-safe mode caches an
            /// exception thrown by its factory, so once creation has failed every later read throws
            /// again and lands in the fallback path below, logging each time.
            /// </summary>
            public static new ClientJsonSettings This 
            { 
                get
                {
                    try
                    {
                        // Thread-safe access to lazy singleton
                        return s_this.Value;
                    }
                    catch (TypeInitializationException ex)
                    {
                        // Log detailed type initialization failure
                        Log.Error($"[GarlanixLocalClient.This] TypeInitializationException accessing singleton: {ex.TypeName} - {ex.InnerException?.Message}");
                        
                        // Return a safe fallback instance
                        return GetFallbackInstance();
                    }
                    catch (Exception ex)
                    {
                        // Log any other unexpected exceptions
                        Log.Error(ex, "[GarlanixLocalClient.This] Unexpected exception accessing singleton - using fallback");
                        
                        // Return a safe fallback instance
                        return GetFallbackInstance();
                    }
                }
            }

            /// <summary>
            /// Factory method called lazily to create the singleton instance
            /// </summary>
            private static ClientJsonSettings CreateSafeInstance()
            {
                // Only TypeInitializationException is logged here; any other exception escapes
                // unlogged to the Lazy wrapper and then to the catch blocks in This.
                try
                {
                    return new ClientJsonSettings();
                }
                catch (TypeInitializationException ex)
                {
                    Log.Error($"[GarlanixLocalClient.This] TypeInitializationException during instance creation: {ex.TypeName} - {ex.InnerException?.Message}");
                    throw; // Re-throw for Lazy wrapper to handle
                }
            }

            /// <summary>
            /// Gets a fallback instance when normal initialization fails
            /// </summary>
            private static ClientJsonSettings GetFallbackInstance()
            {
                // The fallback is built only while the cached field is null; once it holds an
                // instance, later calls return that same object without rebuilding it.
                if (s_fallbackInstance == null)
                {
                    try
                    {
                        // Create a minimal configuration
                        var minimal = new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.None,
                            NullValueHandling = NullValueHandling.Ignore,
                            DefaultValueHandling = DefaultValueHandling.Include
                        };
                        
                        s_fallbackInstance = minimal as ClientJsonSettings ?? new ClientJsonSettings();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "[GarlanixLocalClient.This] Even fallback instance creation failed - using bare minimum");
                        s_fallbackInstance = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None } as ClientJsonSettings;
                    }
                }
                
                return s_fallbackInstance;
            }

            /// <summary>
            /// Turns type name handling off, so serialized JSON carries no type metadata and
            /// deserialization never picks a .NET type from a name inside the payload; settings not
            /// set here keep the values the base settings class gives them.
            /// </summary>
            public ClientJsonSettings()
            {
                try
                {
                    TypeNameHandling = TypeNameHandling.None;
                }
                catch (TypeInitializationException ex)
                {
                    Log.Error($"[ClientJsonSettings] Constructor failed: {ex.TypeName} - {ex.InnerException?.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Event triggered when the Garlanix plugin service disconnects
        /// </summary>
        public event EventHandler GarlanixServiceDisconnected
        {
            // Lock-free subscribe: read the current delegate, build a combined one, and publish it
            // with CompareExchange only if the field still holds the value that was read. If
            // another thread changed the field in between, CompareExchange returns that newer
            // value, the loop retries with it, and no concurrent subscription is lost.
            add
            {
                EventHandler eventHandler = this.GarlanixServiceDisconnectedEventHandler;
                EventHandler comparand;
                do
                {
                    comparand = eventHandler;
                    eventHandler = Interlocked.CompareExchange<EventHandler>(ref this.GarlanixServiceDisconnectedEventHandler, (EventHandler)Delegate.Combine(comparand, value), comparand);
                }
                while (eventHandler != comparand);
            }
            // Same compare-and-swap loop as add, using Delegate.Remove; removing a handler that
            // was never added leaves the delegate unchanged, so the first exchange succeeds and
            // the loop ends.
            remove
            {
                EventHandler eventHandler = this.GarlanixServiceDisconnectedEventHandler;
                EventHandler comparand;
                do
                {
                    comparand = eventHandler;
                    eventHandler = Interlocked.CompareExchange<EventHandler>(ref this.GarlanixServiceDisconnectedEventHandler, (EventHandler)Delegate.Remove(comparand, value), comparand);
                }
                while (eventHandler != comparand);
            }
        }

        /// <summary>
        /// Event triggered when a message is received from the Garlanix plugin service
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceived
        {
            // Identical lock-free pattern to GarlanixServiceDisconnected, applied to the
            // MessageReceived backing field.
            add
            {
                EventHandler<MessageReceivedEventArgs> eventHandler = this.MessageReceivedEventHandler;
                EventHandler<MessageReceivedEventArgs> comparand;
                do
                {
                    comparand = eventHandler;
                    eventHandler = Interlocked.CompareExchange<EventHandler<MessageReceivedEventArgs>>(ref this.MessageReceivedEventHandler, (EventHandler<MessageReceivedEventArgs>)Delegate.Combine(comparand, value), comparand);
                }
                while (eventHandler != comparand);
            }
            remove
            {
                EventHandler<MessageReceivedEventArgs> eventHandler = this.MessageReceivedEventHandler;
                EventHandler<MessageReceivedEventArgs> comparand;
                do
                {
                    comparand = eventHandler;
                    eventHandler = Interlocked.CompareExchange<EventHandler<MessageReceivedEventArgs>>(ref this.MessageReceivedEventHandler, (EventHandler<MessageReceivedEventArgs>)Delegate.Remove(comparand, value), comparand);
                }
                while (eventHandler != comparand);
            }
        }


        /// <summary>
        /// Backing fields for the two events; the code that raises them reads each field once and
        /// invokes that value, so a concurrent unsubscribe cannot turn a checked delegate into a
        /// null call.
        /// </summary>
        private EventHandler<MessageReceivedEventArgs> MessageReceivedEventHandler;
        private EventHandler GarlanixServiceDisconnectedEventHandler;

        // Non-blocking termination flags to prevent Exit deadlocks in async context
        private volatile Boolean _isTerminating = false;
        
        // Connection monitoring constants for MX Creative Console
        private const Int32 MonitoringIntervalMs = 1000; // Base monitoring interval
        /// <summary>
        /// With the one-second tick, five consecutive disconnected ticks mean the watchdog exits
        /// the process about five seconds after IsConnected first reads false.
        /// </summary>
        private const Int32 MaxDisconnectedTicks = 5; // Max consecutive disconnected ticks before exit
        /// <summary>
        /// Caps both the watchdog's count of failed reconnect calls and the number of attempts in
        /// AttemptReconnectionAsync.
        /// </summary>
        private const Int32 MaxConnectionRetries = 5; // Reconnection attempts
        
        // Connection monitoring state (1 once the watchdog has been started)
        private Int32 monitoringStarted = 0;


        /// <summary>
        /// GarlanixLocalClient constructor
        /// </summary>
        public GarlanixLocalClient() : base()
        {
            // Validation runs before the handler is attached, so a failing settings singleton
            // stops construction before this instance subscribes to its own MessageReceived event.
            try
            {
                // Validate static dependencies early to catch issues in async context
                ValidateStaticDependencies();

                // Set up message handling
                this.MessageReceived += OnMessageReceived;
            }
            catch (TypeInitializationException ex)
            {
                Log.Error($"[GarlanixLocalClient.Constructor] TypeInitializationException: {ex.TypeName} - {ex.InnerException?.Message}");
                Log.Error($"[GarlanixLocalClient.Constructor] Inner exception details: {ex.InnerException?.StackTrace}");
                // A type initialization failure is wrapped in InvalidOperationException naming the
                // failed type, with the original kept as the inner exception; any other exception
                // is logged and rethrown unchanged.
                throw new InvalidOperationException($"GarlanixLocalClient initialization failed due to type initialization failure in {ex.TypeName}", ex);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[GarlanixLocalClient.Constructor] Unexpected exception during GarlanixLocalClient initialization");
                throw;
            }
        }

        /// <summary>
        /// Validates that static dependencies are properly initialized
        /// This helps catch TypeInitializationException issues early
        /// </summary>
        private void ValidateStaticDependencies()
        {
            // Forces the lazy settings to build and runs one throwaway serialization with them, so
            // a broken serializer shows up at construction rather than on the first message. A
            // null settings object or empty output is only logged, and construction continues.
            try
            {
                // Test access to JSON settings singleton
                var settingsTest = ClientJsonSettings.This;
                if (settingsTest == null)
                {
                    Log.Error("[GarlanixLocalClient.ValidateStaticDependencies] ClientJsonSettings.This returned null");
                }
                
                // Test a simple JSON operation to ensure everything works
                var testJson = Newtonsoft.Json.JsonConvert.SerializeObject(new { test = "validation" }, settingsTest);
                if (string.IsNullOrEmpty(testJson))
                {
                    Log.Error("[GarlanixLocalClient.ValidateStaticDependencies] JSON validation test failed");
                }
            }
            catch (TypeInitializationException ex)
            {
                Log.Error($"[GarlanixLocalClient.ValidateStaticDependencies] TypeInitializationException in dependency: {ex.TypeName} - {ex.InnerException?.Message}");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[GarlanixLocalClient.ValidateStaticDependencies] Unexpected exception during dependency validation");
                throw;
            }
        }

        /// <summary>
        /// Base disconnect handling finishes before GarlanixServiceDisconnected is raised; an
        /// exception from a subscriber is logged and not passed back to the caller.
        /// </summary>
        protected override void OnClientDisconnected(String clientId)
        {
            Log.Error("[GarlanixLocalClient.OnClientDisconnected] access to property Items threw exception: ClientId: " + clientId + " Client Disconnected");
            // Always call base implementation for clean disconnection
            base.OnClientDisconnected(clientId);
            
            // Fire disconnection event
            try
            {
                // The null-conditional reads the field once, so with no subscribers nothing is
                // raised.
                this.GarlanixServiceDisconnectedEventHandler?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[GarlanixLocalClient.OnClientDisconnected] EventBridge integration messages will be lost");
            }
        }

        /// <summary>
        /// Subscribed to this client's own MessageReceived in the constructor, so it runs for each
        /// request that TryPreProcessRequest re-raises. It decodes the bytes as UTF-8 and checks
        /// that they deserialize; a failure is only logged, while an exception thrown here ends the
        /// process through TerminateImmediately.
        /// </summary>
        private void OnMessageReceived(Object sender, MessageReceivedEventArgs args)
        {
            try
            {
                // Try to deserialize the message
                String message = Encoding.UTF8.GetString(args.Message);
                if (!TryDeserializeMessage(message, out ZalbevanMessageRequest request))
                {
                    Log.Error($"[GarlanixLocalClient.OnMessageReceived] Failed to deserialize message ... incomming message size: {args.Message.Length} bytes");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[GarlanixLocalClient.OnMessageReceived] Exception processing message from client");
                // Non-blocking termination
                TerminateImmediately("[GarlanixLocalClient.OnMessageReceived] Message processing terminating due to Stream Deck dependency.");
            }
        }

        /// <summary>
        /// Connect to the Garlanix plugin service and start connection monitoring
        /// </summary>
        public Boolean Connect(String browserName)
        {
            // The channel name is set before any connection attempt, so both the direct connect
            // below and later watchdog reconnects use the channel derived from this browser name.
            try
            {
                // The client attaches to the service's channel of this browser.
                ChannelName = WebExtensionPlugin.GetChannelName(browserName);

                // An existing connection skips base.Connect, so calling Connect again while
                // connected still returns true and reaches the watchdog start, which itself runs
                // at most once.
                if (IsConnected || base.Connect(ServiceStrings.MessageServerName, "GENERIC_SERVER"))
                {
                    // Start connection monitoring system
                    StartChannelWatchdog();
                    
                    return true;
                }
                
                // Connection failed - base class returned false
                TerminateImmediately("[GarlanixLocalClient.Connect] Failed to connect to Garlanix service. Plugin service not running or MX Creative Console not available.");
                
                // Reached only if TerminateImmediately returned, which happens when termination
                // had already begun; otherwise a failed first connection ends the process.
                return false;
            }
            catch (Exception ex)
            {
                TerminateImmediately("[GarlanixLocalClient.Connect] Exception during connection establishment");
                return false;
            }
        }
        
        /// <summary>
        /// Start the background connection monitoring; reconnects when the connection comes back
        /// and exits the plugin after repeated failures
        /// </summary>
        private void StartChannelWatchdog()
        {
            // Prevent multiple monitoring tasks from starting
            if (Interlocked.CompareExchange(ref this.monitoringStarted, 1, 0) != 0)
            {
                return;
            }
            
            // The watchdog runs as a fire-and-forget task on the thread pool; nothing awaits it,
            // and it stops only when _isTerminating is set or the process exits.
            _ = Task.Run(async () => 
            {
                // Watchdog state: connectionHealthy records whether the previous tick saw a
                // connection, connectionFailureCount counts disconnected ticks in the current
                // outage, and reconnectFailureCount counts failed reconnect calls since the last
                // success.
                var connectionHealthy = true;
                var connectionFailureCount = 0;
                var reconnectFailureCount = 0;
                
                // The flag is read at the top of each iteration, so a tick already past its wait
                // finishes before the loop ends.
                while (!_isTerminating)
                {
                    await Task.Delay(MonitoringIntervalMs).ConfigureAwait(false);
                    
                    // Trace: ticks 1 to 3 disconnected give a count of 3; if tick 4 sees
                    // IsConnected true, the else branch finds the non-zero count and calls
                    // Connect. Five disconnected ticks in a row instead reach the exit below.
                    if (!IsConnected)
                    {
                        // Connection lost - restart counting on a fresh disconnection
                        if (connectionHealthy)
                        {
                            // Because connectionHealthy becomes true on every connected tick, the
                            // count restarts at the first disconnected tick after any connected
                            // one, so it measures only consecutive disconnected ticks.
                            connectionFailureCount = 0;
                            connectionHealthy = false;
                        }
                        connectionFailureCount++;
                        
                        // The _isTerminating check keeps the watchdog from calling Exit when
                        // TerminateImmediately or Dispose has already begun shutdown.
                        if (connectionFailureCount >= MaxDisconnectedTicks && !_isTerminating)
                        {
                            Log.Trace("[GarlanixLocalClient.StartChannelWatchdog] Connection lost permanently; terminating...");
                            // Exit here does not set _isTerminating; the process ends with code 0
                            // directly from the watchdog thread.
                            Environment.Exit(0); // Clean plugin exit
                        }
                    }
                    else
                    {
                        connectionHealthy = true;
                        
                        // Attempt reconnection if we're connected but in failure state
                        if (connectionFailureCount != 0)
                        {
                            try
                            {
                                // Called while IsConnected is already true, after an outage,
                                // through the two-argument Connect. A true result clears both
                                // counters and skips the retry accounting. A false result or an
                                // exception falls through and counts one failed reconnect.
                                if (Connect(ServiceStrings.MessageServerName, "GENERIC_SERVER"))
                                {
                                    Log.Trace("[GarlanixLocalClient.StartChannelWatchdog] Connection re-established successfully");
                                    connectionFailureCount = 0;
                                    reconnectFailureCount = 0;
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "[GarlanixLocalClient.StartChannelWatchdog] Connection attempt failed during monitoring");
                            }
                            
                            // Terminate after repeated connection failures
                            reconnectFailureCount++;
                            // Example: after an outage, five connected ticks whose Connect calls
                            // all return false or throw bring reconnectFailureCount to 5, and the
                            // process exits. Only a successful reconnect resets this counter; a
                            // new outage does not.
                            if (reconnectFailureCount >= MaxConnectionRetries)
                            {
                                Log.Error("[GarlanixLocalClient.StartChannelWatchdog] Connection retries exhausted; terminating...");
                                Environment.Exit(0); // Clean plugin exit after connection retries
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Entry point for outgoing bytes; once termination has begun every message is ignored. The
        /// text must first pass IsValidJsonStructure, or it is dropped. After that it is tried in
        /// order: direct deserialization, then ProcessEscapedJson's output, then
        /// GetZalbevanMessageFallback on the original bytes. The first path that yields a request
        /// goes to TryPreProcessRequest, and the remaining paths are skipped.
        /// </summary>
        public void SendMessage(byte[] message)
        {
            ZalbevanMessageRequest request;

            // Skip processing if we're in disconnection state
            if (_isTerminating)
            {
                return;
            }

            try
            {
                // Validate input message
                if (message == null || message.Length == 0)
                {
                    Log.Error("[GarlanixLocalClient.SendMessage] Received null or empty message - returning without processing");
                    return;
                }
                
                // Convert bytes to string for analysis and processing
                String messageString;
                try
                {
                    // Encoding.UTF8.GetString substitutes the replacement character for invalid
                    // byte sequences by default instead of throwing.
                    messageString = Encoding.UTF8.GetString(message);
                    if (string.IsNullOrEmpty(messageString))
                    {
                        Log.Error("[GarlanixLocalClient.SendMessage] Message decoded to an empty string - dropping message");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[GarlanixLocalClient.SendMessage] Failed to convert message bytes to string - dropping message");
                    return;
                }
                
                // Simple JSON validation
                if (!IsValidJsonStructure(messageString))
                {
                    // Only the first 50 characters are logged; Math.Min keeps Substring in range
                    // for shorter text, so a 12-character message logs all 12.
                    Log.Error($"[GarlanixLocalClient.SendMessage] Invalid JSON structure detected - dropping EventBridge message: {messageString.Substring(0, Math.Min(50, messageString.Length))}...");
                    return; // Drop invalid EventBridge messages (prevents garbled/accumulated data)
                }
                
                // Process message with timeout protection
                if (TryDeserializeMessage(messageString, out request))
                {
                    // Use timeout protection to detect slow processing
                    if (!TryPreProcessRequestWithTimeout(request, out var sendResponse))
                    {
                        Log.Error($"[GarlanixLocalClient.SendMessage] Message processing timed out or failed - attempting fallback");
                        
                        // Attempt fallback processing for critical EventBridge messages
                        if (!TryPreProcessRequest(request, out var fallbackResponse))
                        {
                            Log.Error($"[GarlanixLocalClient.SendMessage] Both primary and fallback processing failed - dropping message");
                        }
                    }
                    // A message that deserializes directly returns here whether processing
                    // succeeded or not, so the escape and byte fallbacks run only when that first
                    // deserialization fails.
                    return;
                }

                // Deserialization failed - try escape sequence processing as fallback
                String processedMessage = ProcessEscapedJson(messageString);
                
                // ProcessEscapedJson may return null; the null check comes first, so
                // TryDeserializeMessage is never called with null. The text reaching here has
                // already passed IsValidJsonStructure.
                if (processedMessage != null && TryDeserializeMessage(processedMessage, out request))
                {
                    if (!TryPreProcessRequest(request, out var processedResponse))
                    {
                        Log.Error($"[GarlanixLocalClient.SendMessage] Escape-processed message still failed processing");
                    }
                    return;
                }

                // Final fallback: try to construct ZalbevanMessageRequest from fragmented data
                var fallbackRequest = GetZalbevanMessageFallback(message);
                
                // GetZalbevanMessageFallback works from the original bytes, not from the
                // escape-processed text, and returns null when its cleaned text still does not
                // deserialize.
                if (fallbackRequest != null)
                {
                    if (!TryPreProcessRequest(fallbackRequest, out var emergencyResponse))
                    {
                        Log.Error($"[GarlanixLocalClient.SendMessage] Emergency fallback ProcessRequest failed - EventBridge message dropped");
                    }
                }
                else
                {
                    Log.Error($"[GarlanixLocalClient.SendMessage] All message processing attempts failed - EventBridge message dropped");
                }
            }
            catch (TypeInitializationException ex)
            {
                Log.Error($"[GarlanixLocalClient.SendMessage] TypeInitializationException: {ex.TypeName} - {ex.InnerException?.Message}");
                Log.Error($"[GarlanixLocalClient.SendMessage] Inner exception: {ex.InnerException?.StackTrace}");
                // Of the exceptions caught in this method, only type initialization failures end
                // the process.
                TerminateImmediately($"[GarlanixLocalClient.SendMessage] TypeInitializationException: {ex.TypeName}");
            }
            catch (Exception ex)
            {
                // Handle disconnection exceptions gracefully - don't terminate immediately
                if (IsMacOS && IsNSPOSIXSocketError(ex))
                {
                    // On macOS, POSIX socket error text counts as a lost connection: the message
                    // is dropped without terminating, and the watchdog is left to notice the
                    // connection state.
                    Log.Error($"[GarlanixLocalClient.SendMessage] macOS socket error - connection lost, will attempt reconnection: {ex.Message}");
                    Log.Error("[GarlanixLocalClient.SendMessage] This indicates MX Creative Console app has terminated or closed socket");
                    // Don't terminate immediately - let the monitoring system handle reconnection
                    return;
                }
                
                // Check if this is a disconnection-related exception (case-insensitive)
                if (ex.Message.Contains("The I/O operation has been aborted", StringComparison.OrdinalIgnoreCase))
                {
                    // On any platform, an exception whose message contains the aborted I/O text,
                    // compared case-insensitively, gets the same treatment.
                    Log.Error($"[GarlanixLocalClient.SendMessage] Connection aborted - MX Creative Console software disconnected: {ex.Message}");
                    // Don't terminate - let monitoring system handle reconnection
                    return;
                }
                
                // Any other exception is logged and the message is dropped; the process keeps
                // running.
                Log.Error(ex, "[GarlanixLocalClient.SendMessage] Exception processing message to EvteFen");
            }
        }

        #region JSON Validation and Escape Sequence Processing

        /// <summary>
        /// Simple JSON validation to prevent processing garbled/invalid messages
        /// </summary>
        private static Boolean IsValidJsonStructure(string jsonString)
        {
            // A cheap pre-check rather than a parser: it tests only the outer delimiters and the
            // balance of braces and brackets outside strings. Text such as {"a":} passes here and
            // is rejected later by TryDeserializeMessage.
            if (string.IsNullOrWhiteSpace(jsonString))
                return false;
                
            var trimmed = jsonString.Trim();
            
            // Check for basic JSON structure (object, array or quoted string)
            var startsWithBrace = trimmed.StartsWith('{');
            var endsWithBrace = trimmed.EndsWith('}');
            var startsWithBracket = trimmed.StartsWith('[');
            var endsWithBracket = trimmed.EndsWith(']');
            var startsWithQuote = trimmed.StartsWith('"');
            var endsWithQuote = trimmed.EndsWith('"');
            
            // The outer delimiters must match as a pair: {...}, [...] or "...". Text such as {1]
            // fails here because none of the three pairs holds.
            if (!(startsWithBrace && endsWithBrace) && !(startsWithBracket && endsWithBracket) && !(startsWithQuote && endsWithQuote))
                return false;
                
            // Basic brace/bracket balance check
            var braces = 0;
            var brackets = 0;
            var inString = false;
            var escaped = false;
            
            // Walks the trimmed text once, tracking string state so delimiters inside quoted
            // values are ignored. Example: {"k":"}"} skips the } inside the quotes, so braces goes
            // to 1 and then back to 0, and the text passes.
            for (var i = 0; i < trimmed.Length; i++)
            {
                var c = trimmed[i];
                
                // A backslash consumes the next character whatever it is, so an escaped quote does
                // not toggle inString; this applies outside strings as well.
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
                
                // Each unescaped quote flips the string state; an odd number of them leaves
                // inString true, and the final check fails.
                if (c == '"')
                {
                    inString = !inString;
                    continue;
                }
                
                if (inString) continue;
                
                // Braces and brackets have separate counters, so only each count's balance is
                // checked, not the order in which they nest. A closer before its opener, as in }{,
                // drops a counter below zero and fails at once.
                switch (c)
                {
                    case '{': braces++; break;
                    case '}': braces--; break;
                    case '[': brackets++; break;
                    case ']': brackets--; break;
                }
                
                // If we go negative, the JSON is invalid
                if (braces < 0 || brackets < 0)
                    return false;
            }
            
            // Final balance check
            return braces == 0 && brackets == 0 && !inString;
        }

        /// <summary>
        /// Fallback processing to construct ZalbevanMessageRequest from raw bytes
        /// </summary>
        private ZalbevanMessageRequest GetZalbevanMessageFallback(byte[] buffer)
        {
            // Example: the raw text "{\"a\":1}", including its outer quotes, becomes "{"a":1}"
            // after unescaping quotes and then {"a":1} after stripping the outer pair, which is
            // then deserialized.
            try
            {
                var rawText = Encoding.UTF8.GetString(buffer);
                
                // Clean up JSON formatting issues: unescape quotes and strip surrounding quotes
                var cleanedText = rawText.Replace("\\\"", "\"").Trim();

                if (cleanedText.StartsWith('"') && cleanedText.EndsWith('"'))
                {
                    cleanedText = cleanedText.Substring(1, cleanedText.Length - 2);
                }
                
                // Try to deserialize as complete plugin message
                if (TryDeserializeMessage(cleanedText, out ZalbevanMessageRequest request))
                {
                    return request;
                }
                
                return null;
            }
            catch (Exception ex)
            {
                // Any exception during fallback cleanup ends the process; null is returned only if
                // termination had already begun.
                Log.Error(ex, "[GarlanixLocalClient.GetZalbevanMessageFallback] Emergency fallback processing failed");
                TerminateImmediately("[GarlanixLocalClient.GetZalbevanMessageFallback] Emergency fallback exception - terminating");
                return null;
            }
        }

        /// <summary>
        /// Serializes the request and raises MessageReceived with its bytes
        /// </summary>
        protected override Boolean TryPreProcessRequest(ZalbevanMessageRequest request, out object response)
        {
            // Re-serializes the request with the client settings and raises MessageReceived with
            // the UTF-8 bytes; OnMessageReceived, subscribed in the constructor, is among the
            // receivers. The result is true whenever no exception escapes, even when serialization
            // returned false, and response is always null.
            try
            {
                // Pass the request through directly
                if (TrySerializeMessage(request, out var serialized))
                {
                    var bytes = Encoding.UTF8.GetBytes(serialized);
                    // The handler field is read once into a local, so a concurrent unsubscribe
                    // between the check and the call cannot leave a null delegate being invoked.
                    var eventHandler = MessageReceivedEventHandler;
                    eventHandler?.Invoke(this, new MessageReceivedEventArgs(bytes));
                }
                response = null; // No response needed for our message handling
                return true;
            }
            catch (Exception ex)
            {
                // An exception from a subscriber without its own catch propagates here and ends
                // the process through TerminateImmediately.
                Log.Error(ex, "[GarlanixLocalClient.TryPreProcessRequest] Exception preprocessing request");
                // Non-blocking termination
                TerminateImmediately("[GarlanixLocalClient.TryPreProcessRequest] Exception preprocessing request terminating");
                response = null;
                return false;
            }
        }

        private Boolean TryPreProcessRequestWithTimeout(ZalbevanMessageRequest request, out object response)
        {
            // The limit comes from ConnectionResilienceConstants and is compared against
            // wall-clock UTC time measured around the call.
            var processingTimeout = TimeSpan.FromSeconds(ConnectionResilienceConstants.Timeouts.SendMessageSeconds); // 5 second timeout for message processing
            var startTime = DateTime.UtcNow;
            
            try
            {
                // Attempt to process the request within timeout
                var result = TryPreProcessRequest(request, out response);
                
                var processingDuration = DateTime.UtcNow - startTime;
                // The limit is checked only after the call has returned; a slow call is never
                // interrupted. A slow call is logged and its own result is returned, so the
                // request is not processed a second time.
                if (processingDuration > processingTimeout)
                {
                    Log.Error($"[GarlanixLocalClient.ProcessRequestWithTimeout] TIMEOUT: Message processing took {processingDuration.TotalSeconds:F1}s (limit: {processingTimeout.TotalSeconds}s)");
                    return result;
                }
                
                return result;
            }
            catch (Exception ex)
            {
                // Only an exception escaping TryPreProcessRequest reaches here; it is logged with
                // the elapsed time and turned into a false result.
                var processingDuration = DateTime.UtcNow - startTime;
                Log.Error(ex, $"[GarlanixLocalClient.ProcessRequestWithTimeout] Exception after {processingDuration.TotalSeconds:F1}s processing time");
                response = null;
                return false;
            }
        }
        #endregion

        #region Connection Monitoring and Helper Methods
        
        /// <summary>
        /// Connection attempt with retries
        /// </summary>
        private async Task<Boolean> AttemptReconnectionAsync()
        {
            // Attempts run from 1 to MaxConnectionRetries, each waiting MonitoringIntervalMs times
            // the attempt number before connecting: 1000, 2000, 3000, 4000 and 5000 ms, 15 seconds
            // of waiting in all if every attempt fails.
            for (var attempt = 1; attempt <= MaxConnectionRetries; attempt++)
            {
                try
                {
                    Log.Trace($"[GarlanixLocalClient.AttemptReconnection] Reconnection attempt {attempt}/{MaxConnectionRetries}...");
                    
                    // Force disconnect first to reset state
                    if (IsConnected)
                    {
                        // An existing connection is torn down before reconnecting; failures while
                        // disconnecting are logged and do not stop the attempt.
                        try
                        {
                            if (!ValidateConnectionHealth())
                            {
                                Log.Error("[GarlanixLocalClient.AttemptReconnection] Socket connection closed unexpectedly - known MX Creative Console framework issue");
                            }
                            Disconnect();
                        }
                        catch (Exception ex)
                        {
                            // Handle macOS socket disposal race condition silently during reconnection
                            if (IsMacOS && IsNSPOSIXSocketError(ex))
                            {
                                Log.Error("[GarlanixLocalClient.AttemptReconnection] macOS socket disposal race condition during reconnection (expected)");
                            }
                            else
                            {
                                Log.Error(ex, "[GarlanixLocalClient.AttemptReconnection] Exception during disconnect phase");
                            }
                        }
                    }
                    
                    // Progressive delays for connection retries
                    var retryDelayMs = MonitoringIntervalMs * attempt;
                    Log.Trace($"[GarlanixLocalClient.AttemptReconnection] Waiting {retryDelayMs}ms before reconnection attempt {attempt}...");
                    await Task.Delay(retryDelayMs);
                    
                    var connectResult = Connect(ServiceStrings.MessageServerName, "GENERIC_SERVER");
                    
                    // A true Connect result is accepted only after ValidateConnectionHealth
                    // confirms IsConnected; otherwise the attempt counts as failed.
                    if (connectResult)
                    {
                        // Validate the connection is actually healthy
                        if (ValidateConnectionHealth())
                        {
                            Log.Trace($"[GarlanixLocalClient.AttemptReconnection] Connection validated - SUCCESS on attempt {attempt}");
                            return true;
                        }
                        else
                        {
                            Log.Error($"[GarlanixLocalClient.AttemptReconnection] Connection succeeded but validation failed (connection closed unexpectedly) on attempt {attempt}");
                            connectResult = false; // Force retry
                        }
                    }
                    
                    if (!connectResult)
                    {
                        // A failed attempt before the last one falls through to the next iteration
                        // with a longer delay; on the last attempt the method returns false.
                        Log.Error($"[GarlanixLocalClient.AttemptReconnection] base.Connect() failed on attempt {attempt} - continuing retries or terminating...");

                        // All attempts exhausted
                        if (attempt >= MaxConnectionRetries)
                        {
                            Log.Error("[GarlanixLocalClient.AttemptReconnection] All reconnection attempts failed (MX Creative Console unresponsive or corrupted)");
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Handle macOS-specific POSIX socket errors during reconnection
                    if (IsMacOS && IsNSPOSIXSocketError(ex))
                    {
                        // A macOS socket error before the last attempt continues the loop; on the
                        // last attempt it falls through to the shared check below and returns
                        // false.
                        Log.Error($"[GarlanixLocalClient.AttemptReconnection] macOS socket error on attempt {attempt} - plugin timeout: {ex.Message}");
                        if (attempt < MaxConnectionRetries)
                        {
                            Log.Trace("[GarlanixLocalClient.AttemptReconnection] Continuing reconnection attempts after macOS socket error");
                            continue;
                        }
                    }
                    else
                    {
                        Log.Error(ex, $"[GarlanixLocalClient.AttemptReconnection] Exception during reconnection attempt {attempt}");
                    }
                    
                    if (attempt >= MaxConnectionRetries)
                    {
                        return false;
                    }
                }
            }
            
            return false;
        }
        
        
        /// <summary>
        /// Synchronous wrapper for reconnection attempts
        /// </summary>
        private Boolean AttemptReconnection()
        {
            try
            {
                // Blocks the calling thread until the async attempts finish, up to the 15 seconds
                // of delays plus connect time. GetResult rethrows the task's own exception rather
                // than an AggregateException, and that exception is logged and mapped to false
                // here.
                var reconnectionTask = AttemptReconnectionAsync();
                var awaiter = reconnectionTask.GetAwaiter();
                return awaiter.GetResult();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[GarlanixLocalClient.AttemptReconnection] Synchronous wrapper - async reconnection failed");
                return false;
            }
        }
        
        /// <summary>
        /// Validate connection health after successful reconnection
        /// </summary>
        private Boolean ValidateConnectionHealth()
        {
            try
            {
                // Health here means only that IsConnected reads true; the catch covers the
                // property itself throwing, with macOS POSIX socket text logged separately.
                if (!IsConnected)
                {
                    Log.Error("[GarlanixLocalClient.ValidateConnectionHealth] IsConnected returned false - connection not in expected state");
                    return false;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                if (IsMacOS && IsNSPOSIXSocketError(ex))
                {
                    Log.Error($"[GarlanixLocalClient.ValidateConnectionHealth] macOS socket validation error: {ex.Message}");
                }
                else
                {
                    Log.Error(ex, "[GarlanixLocalClient.ValidateConnectionHealth] Unexpected exception during connection health validation");
                }
                return false;
            }
        }
        
        /// <summary>
        /// Serializes to JSON an object using the client serializer settings
        /// </summary>
        private Boolean TrySerializeMessage(Object message, out String messageString)
        {
            try
            {
                // Uses the shared settings, so type name handling stays off for every outgoing
                // serialization.
                messageString = JsonConvert.SerializeObject(message, ClientJsonSettings.This);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[GarlanixLocalClient.TrySerializeMessage] JSON serialization failed");
                // A serialization failure ends the process, and false comes back only if
                // termination had already begun.
                TerminateImmediately($"[GarlanixLocalClient.TrySerializeMessage] Plugin terminating due to JSON serialization failure.");
                messageString = null;
                return false;
            }
        }

        /// <summary>
        /// Deserializes JSON to an object using the client serializer settings
        /// </summary>
        private Boolean TryDeserializeMessage<T>(String messageString, out T messageObject)
        {
            try
            {
                // Json.NET returns default(T) for the JSON literal null, so a true result can come
                // with a null object.
                messageObject = JsonConvert.DeserializeObject<T>(messageString, ClientJsonSettings.This);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[GarlanixLocalClient.TryDeserializeMessage] JSON deserialization failed for type {typeof(T).FullName}");
                // A deserialization failure returns false so that the fallbacks in SendMessage
                // can run.
                messageObject = default;
                return false;
            }
        }

        /// <summary>
        /// Terminates the process once; falls back to killing the process, then to FailFast
        /// </summary>
        private void TerminateImmediately(string reason)
        {
            // The volatile flag is set before exiting, so re-entrant calls made while the process
            // shuts down, such as from another failing handler, return at once; SendMessage,
            // Dispose and the watchdog also read this flag.
            if (_isTerminating)
            {
                return; // Already terminating
            }
            
            _isTerminating = true;

            // Exit with code 0 runs normal shutdown. If it throws, Kill ends the process directly,
            // and if that also throws, FailFast ends it without running pending finally blocks or
            // finalizers.
            try
            {
                // First a synchronous Exit (preferred for clean shutdown)
                System.Environment.Exit(0);
            }
            catch (Exception)
            {
                try
                {
                    // Then an immediate kill
                    var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                    currentProcess.Kill();
                }
                catch
                {
                    // Last resort
                    Environment.FailFast("[GarlanixLocalClient.TerminateImmediately] Emergency termination");
                }
            }
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Shares the flag with TerminateImmediately: disposal runs once, and after termination has
        /// begun it does nothing. Setting the flag also makes SendMessage ignore later messages and
        /// makes the watchdog leave its loop on a following iteration.
        /// </summary>
        public override void Dispose()
        {
            if (_isTerminating) 
                return;

            _isTerminating = true;

            try
            {
                // Unregister MessageReceived event handler to prevent callbacks on disposed object
                try
                {
                    // The handler is removed before base disposal, so OnMessageReceived stops
                    // running for a disposed client.
                    this.MessageReceived -= OnMessageReceived;
                }
                catch (Exception ex)
                {
                    if (!(IsMacOS && IsKnownDisconnectionException(ex)))
                    {
                        Log.Error(ex, "[GarlanixLocalClient.Dispose] Failed to unregister MessageReceived event handler");
                    }
                }
                
                // Handle disposal race condition on macOS
                try
                {
                    // On macOS, exceptions classed as known disconnections are swallowed without
                    // logging; elsewhere every failure is logged, and Dispose still returns
                    // without throwing.
                    base.Dispose();
                }
                catch (Exception ex)
                {
                    // Known socket disposal timing issues on macOS are ignored
                    if (!(IsMacOS && IsKnownDisconnectionException(ex)))
                    {
                        Log.Error(ex, "[GarlanixLocalClient.Dispose] Base.Dispose() failed during cleanup");
                    }
                    // Continue with managed cleanup even if base disposal has issues
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[GarlanixLocalClient.Dispose] Exception during disposal");
            }
        }
        #endregion

        #region Enhanced Exception Handling

        /// <summary>
        /// Checks if an exception is a known, acceptable disconnection exception
        /// </summary>
        private static bool IsKnownDisconnectionException(Exception exception)
        {
            // Checks run in a fixed order, and the first match wins: macOS POSIX socket text, then
            // a list of exception types, then the inner exception recursively, then lowercase
            // message substrings. Example: an AggregateException wrapping a SocketException
            // matches through the inner-exception step.
            if (exception == null)
                return false;

            // Platform-specific known disconnection exceptions
            if (IsMacOS && IsNSPOSIXSocketError(exception))
            {
                return true;
            }

            // IOException: Indicates I/O operation has been aborted or broken pipe
            if (exception is IOException)
            {
                return true;
            }

            // SocketException: Indicates network connectivity issues or socket closed
            if (exception is SocketException)
            {
                return true;
            }

            // HttpRequestException: Indicates network connectivity issues
            if (exception is HttpRequestException)
            {
                return true;
            }

            // ObjectDisposedException: Indicates disposal race conditions
            if (exception is ObjectDisposedException)
            {
                return true;
            }

            // InvalidOperationException: Indicates connection state issues during disconnection
            if (exception is InvalidOperationException)
            {
                return true;
            }
            
            // OperationCanceledException: Indicates cancellation during I/O operations
            if (exception is OperationCanceledException)
            {
                return true;
            }

            // Check inner exception for wrapped disconnection exceptions
            if (exception.InnerException != null && IsKnownDisconnectionException(exception.InnerException))
            {
                return true;
            }

            // Check exception message for common disconnection indicators
            var message = exception.Message?.ToLowerInvariant() ?? "";
            // The message is lowercased with the invariant culture, so matching ignores case; a
            // null message becomes empty and matches nothing.
            if (message.Contains("connection closed") ||
                message.Contains("connection reset") ||
                message.Contains("connection aborted") ||
                message.Contains("socket closed") ||
                message.Contains("broken pipe") ||
                message.Contains("operation canceled") ||
                message.Contains("shutting down") ||
                message.Contains("broadcast canceled") ||
                message.Contains("operation has been canceled") ||
                message.Contains("the i/o operation has been aborted"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if an exception is a macOS POSIX socket error
        /// </summary>
        private static bool IsNSPOSIXSocketError(Exception exception)
        {
            // Matches on message text only, checking -1000 first and then 100 or 57, each
            // case-insensitively. Every match writes an error log line, so each call made as a
            // test logs too. The inner exception is searched only when the outer message contains
            // none of these codes.
            if (exception == null)
                return false;

            var message = exception.Message ?? String.Empty;
            
            if (message.Contains("error -1000", StringComparison.OrdinalIgnoreCase))
            {
                Log.Error("[GarlanixLocalClient.IsNSPOSIXSocketError] Detected NSPOSIXSocketError (-1000) - REAL ERROR: client socket closed server terminated Garlanix Message Service: " + message);
                return true;
            }
            
            if (message.Contains("error 100", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("error 57", StringComparison.OrdinalIgnoreCase))
            {
                Log.Error("[GarlanixLocalClient.IsNSPOSIXSocketError] Detected Error 100 (broken pipe) or Error 57 (socket not connected) - REAL ERROR: " + message);
                return true;
            }

            // Check inner exception for wrapped socket errors
            if (exception.InnerException != null)
            {
                // Recursion follows the InnerException chain until a message matches or the chain
                // ends with a null inner exception.
                return IsNSPOSIXSocketError(exception.InnerException);
            }

            return false;
        }

        #endregion
    }
}
