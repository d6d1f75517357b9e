/*
 * Keeps the native messaging host connected to a named local message server and turns raw byte
 * messages into requests that are re-serialized and raised to MessageReceived listeners.
 * SendMessage decodes the bytes as UTF-8 and screens them with a bracket-balance check. It then
 * tries three parses in turn: direct, the ProcessEscapedJson output, and a quote-cleaning
 * fallback. The first that succeeds goes through TryPreProcessRequest, which serializes it with
 * the shared SingletonSerializerSettings and raises MessageReceived; the constructor subscribes
 * OnMessageReceived to that event, so each raised message is parsed again. Connect starts one
 * background watchdog that polls IsConnected every second and ends the process after repeated
 * outages. The volatile _isDisposed flag, shared by the watchdog, SendMessage,
 * TerminateImmediately and Dispose, stops the loop and makes later sends and terminations return
 * early.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Zalbevan;

using Newtonsoft.Json;

namespace EvteFen
{
    public sealed partial class GarlanixLocalClient : ZalbevanMessageSimpleClient
    {
        /// <summary>
        /// Settings object shared by every JSON call in this class; the constructor sets
        /// TypeNameHandling.None, so serialized output carries no $type metadata.
        /// </summary>
        private class SingletonSerializerSettings : AnyObjectJsonSerializerSettings { 
        
          /// <summary>
          /// Filled by GetFallbackInstance the first time This fails and returned from then on; it
          /// is read and written only there.
          /// </summary>
          private static SingletonSerializerSettings _fallbackInstance;

          public static SingletonSerializerSettings This
          {
            get
            {
              try
              {
                // A Lazy<T> built with only a factory uses its thread-safe default mode, which
                // caches a factory exception, so after one failed creation every later read
                // rethrows here and ends up in GetFallbackInstance.
                return _This.Value;
              } catch (TypeInitializationException ex)
              {
                Logger.Error($"TypeInitializationException in SingletonSerializerSettings.This: {ex.TypeName} - {ex.InnerException?.Message}");
                return GetFallbackInstance();
              } catch (Exception ex)
              {
                Logger.Error(ex, "Error in SingletonSerializerSettings.This");
                return GetFallbackInstance();
              }
            }
          }

          /// <summary>
          /// The factory runs on the first read of This, not during this type's static
          /// initialization, so a failing constructor surfaces as an exception from Value that This
          /// can catch.
          /// </summary>
          private static readonly Lazy<SingletonSerializerSettings> _This = new Lazy<SingletonSerializerSettings>(CreateSafeInstance); 

          /// <summary>
          /// Logs a type-initialization failure with the type name and inner message, then rethrows
          /// so the Lazy records it and This takes the fallback path; any other exception passes to
          /// This unlogged.
          /// </summary>
          private static SingletonSerializerSettings CreateSafeInstance() 
          { 
            try 
            { 
              return new SingletonSerializerSettings(); 
            } catch (TypeInitializationException ex) 
            { 
              Logger.Error($"TypeInitializationException in CreateSafeInstance: {ex.TypeName} - {ex.InnerException?.Message}"); 
              throw; 
            } 
          } 
 
          /// <summary>
          /// Builds the substitute on the first failed read of This and returns the stored instance
          /// on every later call.
          /// </summary>
          private static SingletonSerializerSettings GetFallbackInstance() 
          { 
            if (_fallbackInstance == null) 
            { 
              try 
              { 
                // A newly created JsonSerializerSettings is never a SingletonSerializerSettings,
                // so the 'as' gives null and the stored value comes from the ?? branch, a plain
                // new SingletonSerializerSettings.
                _fallbackInstance = new JsonSerializerSettings() 
                { 
                  TypeNameHandling = TypeNameHandling.None, 
                  NullValueHandling = NullValueHandling.Ignore, 
                  DefaultValueHandling = DefaultValueHandling.Include 
                } as SingletonSerializerSettings ?? new SingletonSerializerSettings(); 
              } catch (Exception ex) 
              { 
                Logger.Error(ex, "Error creating fallback instance"); 
                _fallbackInstance = new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.None } as SingletonSerializerSettings; 
              } 
            } 
            return _fallbackInstance; 
          } 

          /// <summary>
          /// The base AnyObjectJsonSerializerSettings constructor runs before this body, so its
          /// exceptions are not covered by this try; the try only wraps the TypeNameHandling
          /// assignment, and every other setting comes from the base.
          /// </summary>
          public SingletonSerializerSettings() 
          { 
            try 
            { 
              TypeNameHandling = TypeNameHandling.None; 
            } catch (TypeInitializationException ex) 
            { 
              Logger.Error($"TypeInitializationException in AnyObjectJsonSerializerSettings constructor: {ex.TypeName} - {ex.InnerException?.Message}"); 
              throw; 
            } 
          } 
      }
        /// <summary>
        /// Volatile because the watchdog task reads it on a thread pool thread while Dispose or
        /// TerminateImmediately set it on the caller's thread; once set it is never cleared.
        /// </summary>
        private volatile bool _isDisposed;
        /// <summary>
        /// Milliseconds: the watchdog tick interval and the per-attempt step of the linear backoff
        /// in AttemptReconnectionAsync.
        /// </summary>
        private const int ReconnectDelay = 1000;
        /// <summary>
        /// Number of failed watchdog reconnects that ends the process, and the attempt limit in
        /// AttemptReconnectionAsync.
        /// </summary>
        private const int MaxRetries = 5;
        /// <summary>
        /// Consecutive down ticks in one outage that end the process.
        /// </summary>
        private const int MaxChannelDisconnects = 5;
        /// <summary>
        /// 0 until the first StartChannelWatchdog call swaps it to 1; never reset, so at most one
        /// watchdog loop runs per instance.
        /// </summary>
        private int _watchdogState;

        /// <summary>
        /// Evaluated once per process; gates every macOS-only socket error tolerance in this class.
        /// </summary>
        private static readonly bool s_isMacOS = System.Runtime.InteropServices.RuntimeInformation
            .IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);

        #region Events

        /// <summary>
        /// Raised by TryPreProcessRequest with the re-serialized request bytes; the constructor
        /// adds OnMessageReceived as its first subscriber.
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        /// <summary>
        /// Carries no data; listeners receive EventArgs.Empty.
        /// </summary>
        public event EventHandler GarlanixServiceDisconnected;

        #endregion

        #region Constructor

        /// <summary>
        /// Validation runs before the handler is attached, so a failed check leaves no subscription
        /// and no instance is returned. A TypeInitializationException is wrapped in an
        /// InvalidOperationException naming the type; other exceptions are logged and rethrown as
        /// they are.
        /// </summary>
        public GarlanixLocalClient()
        {
            try
            {
                // Ensure the serializer settings are initialized
                ValidateStaticDependencies();

                // Subscribe to events immediately
                MessageReceived += this.OnMessageReceived;
            }
            catch (TypeInitializationException ex)
            {
                Logger.Error($"TypeInitializationException in GarlanixLocalClient constructor: {ex.TypeName} - {ex.InnerException?.Message}");
                Logger.Error($"Inner StackTrace: {ex.InnerException?.StackTrace}");
                throw new InvalidOperationException($"Failed to initialize GarlanixLocalClient. Static initialization error in type: {ex.TypeName}", ex);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in GarlanixLocalClient constructor");
                throw;
            }
        }

        /// <summary>
        /// Reading This forces the Lazy, or on failure the fallback, and serializing a small
        /// anonymous object then exercises the settings. A null result or empty output is only
        /// logged; exceptions go back to the constructor.
        /// </summary>
        private void ValidateStaticDependencies()
        {
            try
            {
                // Force evaluation of the static dependency to catch initialization errors early
                var settings = SingletonSerializerSettings.This;
                if (settings == null)
                {
                    Logger.Error("SingletonSerializerSettings.This returned null - this may cause issues");
                }

                // Test basic serialization to ensure it's working
                var testSerialization = JsonConvert.SerializeObject(new { test = "value" }, settings);
                if (string.IsNullOrEmpty(testSerialization))
                {
                    Logger.Error("AnyObjectJsonSerializerSettings test serialization failed");
                }
            }
            catch (TypeInitializationException ex)
            {
                Logger.Error($"TypeInitializationException in ValidateStaticDependencies: {ex.TypeName} - {ex.InnerException?.Message}");
                throw; // Re-throw to be caught by constructor
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in ValidateStaticDependencies");
                throw; // Re-throw to be caught by constructor
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// The base handler runs before listeners are told, so its state changes are done when
        /// GarlanixServiceDisconnected fires.
        /// </summary>
        protected override void OnClientDisconnected(string clientId)
        {
            Logger.Error($"Client {clientId} disconnected - keeping server alive to allow reconnection");
            base.OnClientDisconnected(clientId);

            // A listener that throws stops the listeners after it in the invocation list; the
            // exception is logged here and not passed up to the base class's caller.
            try
            {
                // Notify listeners that the service has disconnected
                this.GarlanixServiceDisconnected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in OnClientDisconnected");
            }
        }

        /// <summary>
        /// Deserialization here only confirms the bytes parse. The parsed request is not used
        /// further, and a throwing parse is logged and reported as false.
        /// </summary>
        private void OnMessageReceived(object sender, MessageReceivedEventArgs args)
        {
            try
            {
                // A null Message makes GetString throw, and that lands in the catch below, which
                // ends the process.
                var rawMessage = Encoding.UTF8.GetString(args.Message);

                // TryDeserializeMessage catches its own errors, so bad JSON only produces the log
                // line below and does not end the process.
                if (this.TryDeserializeMessage<ZalbevanMessageRequest>(rawMessage, out var request))
                {
                    return;  // Message handled successfully
                }

                Logger.Error($"Received non-JSON message (length: {args.Message.Length} bytes)");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error in OnMessageReceived");
                // Ends the process through Environment.Exit unless _isDisposed is already set, in
                // which case the handler just returns.
                TerminateImmediately("Background message processing error");
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Connects to the message server only when not already connected, then makes sure the
        /// watchdog runs; a call on a live connection only reaches the watchdog's already-started
        /// check.
        /// </summary>
        public bool Connect(string browserName)
        {
            try
            {
                if (!this.IsConnected)
                {
                    if (!this.Connect(ServiceStrings.MessageServerName, "internal client"))
                    {
                        // TerminateImmediately exits the process, so this false return is reached
                        // only when the instance was already disposed or terminating.
                        TerminateImmediately("Cannot connect to chrome message server");

                        return false;
                    }
                }

                // Start monitoring the Channel health
                this.StartChannelWatchdog();

                return true;
            }
            catch (Exception)
            {
                // Any exception from the base Connect or from starting the watchdog ends the
                // process the same way.
                TerminateImmediately("Cannot start Channel communication");

                return false;
            }
        }

        /// <summary>
        /// Starts the polling loop on a thread pool task and returns at once; the loop runs until
        /// _isDisposed is set or it ends the process itself.
        /// </summary>
        private void StartChannelWatchdog()
        {
            // Atomic swap from 0 to 1: only the caller that sees 0 starts a loop, even when
            // Connect runs on several threads at once.
            if (Interlocked.CompareExchange(ref this._watchdogState, 1, 0) != 0)
            {
                return;
            }
            // The returned task is not stored, so nothing awaits it and Connect never sees its
            // exceptions.
            Task.Run(async () =>
            {
                // Starts true so that a connection already down at the first tick counts as a new
                // outage.
                var wasConnected = true;
                // Down ticks in the current outage; set to 0 when an outage starts and after a
                // watchdog reconnect succeeds.
                var disconnectCount = 0;
                // Failed reconnects since the last successful watchdog reconnect. It is not reset
                // when the connection returns by other means, so failures from separate outages
                // add up.
                var reconnectFailures = 0;

                while (this._isDisposed == false)
                {
                    // The delay comes first, so the first check runs about one second after
                    // Connect; ConfigureAwait(false) keeps later ticks on pool threads.
                    await Task.Delay(ReconnectDelay).ConfigureAwait(false);
                    if (!this.IsConnected)
                    {
                        // First down tick after being up: a fresh count, so an earlier outage does
                        // not shorten this one.
                        if (wasConnected)
                        {
                            disconnectCount = 0;
                            wasConnected = false;
                        }

                        disconnectCount++;
                    }
                    else
                    {
                        // wasConnected turns true only on a tick that sees IsConnected true, even
                        // after a watchdog Connect has succeeded.
                        wasConnected = true;
                    }

                    // This branch runs on every tick while IsConnected is false, so a
                    // reconnect is attempted while the connection is still down.
                    if (!wasConnected)
                    {
                        // An outage that spans 5 or more ticks (about 5 seconds at
                        // ReconnectDelay 1000) ends the process with exit code 0 instead of
                        // reconnecting.
                        if (disconnectCount >= MaxChannelDisconnects)
                        {
                            // Trace of one outage with every reconnect failing, starting from zero
                            // failures: tick 1 gives count 1 and failures 1, up to tick 4 with
                            // count 4 and failures 4; tick 5 reaches count 5 and exits here before
                            // a fifth attempt.
                            Logger.Trace("Maximum channel disconnects reached, terminating service");
                            Environment.Exit(0);
                        }

                        // Attempt to reconnect
                        try
                        {
                            // Calls the base two-argument Connect, not this class's Connect, so no
                            // second watchdog start is attempted from here.
                            if (this.Connect(ServiceStrings.MessageServerName, "watchdog"))
                            {
                                Logger.Trace($"Reconnected to server");
                                disconnectCount = 0;  // Reset on successful reconnection
                                reconnectFailures = 0;
                                // Skips the failure count; a drop on the very next tick still
                                // finds wasConnected false, so it continues the same series from
                                // count 1.
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, $"Failed to reconnect to server");
                        }

                        // Pre-increment, so the fifth failure exits; an exception from Connect
                        // counts as a failure just like a false result.
                        if (++reconnectFailures >= MaxRetries)
                        {
                            Logger.Error("Failed to reconnect after multiple attempts, terminating service");
                            Environment.Exit(0);
                        }
                    }
                }
            });  // Close the Task.Run
        }  // Close StartChannelWatchdog()

        /// <summary>
        /// Returns silently after dispose. A TypeInitializationException ends the process; every
        /// other error is logged or filtered and not thrown to the caller.
        /// </summary>
        public void SendMessage(byte[] message)
        {
            if (this._isDisposed)
            {
                return;
            }

            try
            {
                // Check for null or empty input
                if (message == null || message.Length == 0)
                {
                    Logger.Error($"SendMessage received null or empty message");
                    return;
                }

                // First attempt: Direct deserialization
                string rawMessage;

                try
                {
                    // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of
                    // throwing, so malformed bytes reach the structure check below as text.
                    rawMessage = Encoding.UTF8.GetString(message);
                    if (string.IsNullOrEmpty(rawMessage))
                    {
                        Logger.Error($"SendMessage received empty message after UTF-8 decoding");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error decoding UTF-8 message");
                    return;
                }

                // Updated JSON validation using proper bracket balancing instead of simple contains check
                if (!IsValidJsonStructure(rawMessage))
                {
                    // This check gates all three parse attempts below, so input meant for the
                    // escaped or fallback path must still look balanced here; the log shows at
                    // most 40 characters.
                    Logger.Error($"Invalid JSON structure detected (first 40 chars: {rawMessage.Substring(0, Math.Min(40, rawMessage.Length))}...)");
                    return;
                }

                // Attempt to deserialize as a valid ZalbevanMessageRequest
                if (TryDeserializeMessage<ZalbevanMessageRequest>(rawMessage, out var request))
                {
                    // The timeout is measured only after the call returns, and nothing is
                    // cancelled. A slow call is only logged; on a false result the same request is
                    // preprocessed again.
                    if (!this.TryPreProcessRequestWithTimeout(request, out var response))
                    {
                        // TryPreProcessRequest returns false only after calling
                        // TerminateImmediately, so this retry runs only when the instance was
                        // already disposed or terminating.
                        Logger.Error("[SendMessage][SUB_2] Retrying preprocessing without timeout...");

                        if (!TryPreProcessRequest(request, out response))
                        {
                            Logger.Error("[SendMessage][SUB_2] Error serializing preprocessed request");
                        }
                    }

                    return;  // Message handled successfully, don't continue fallbacks
                }

                // Second attempt: Process potential escaped JSON
                var processedMessage = ProcessEscapedJson(rawMessage);

                // ProcessEscapedJson may return null, which skips this attempt; a parse here goes
                // straight to TryPreProcessRequest without the timing wrapper.
                if (processedMessage != null && this.TryDeserializeMessage<ZalbevanMessageRequest>(processedMessage, out var originalRequest))
                {
                    if (!this.TryPreProcessRequest(originalRequest, out var response))
                    {
                        Logger.Error("[SendMessage][SUB_3] Error serializing preprocessed JSON");
                    }

                    return;  // Message handled successfully, don't continue fallbacks
                }

                // Fallback attempts...
                ZalbevanMessageRequest fallbackRequest = this.GetZalbevanMessageFallback(message);

                // The fallback decodes the original bytes again rather than reusing rawMessage,
                // and ends the process itself if its cleaning throws.
                if (fallbackRequest != null)
                {
                    if (!this.TryPreProcessRequest(fallbackRequest, out var response))
                    {
                        Logger.Error("[SendMessage][SUB_FALLBACK] Error serializing fallback request");
                    }
                }
                else
                {
                    Logger.Error("All deserialization attempts failed (fallbackRequest is null)");
                }
            }
            catch (TypeInitializationException ex)
            {
                Logger.Error($"TypeInitializationException in SendMessage: {ex.TypeName} - {ex.InnerException?.Message}");
                Logger.Error($"Inner StackTrace: {ex.InnerException?.StackTrace}");
                TerminateImmediately($"TypeInitializationException in SendMessage: {ex.TypeName}");
            }
            catch (Exception ex)
            {
                // Else use macOS validation if flagged to tolerate network errors
                if (s_isMacOS && IsNSPOSIXSocketError(ex))
                {
                    // Only exceptions that IsNSPOSIXSocketError matches, and only on macOS, are
                    // dropped here; the same errors on other platforms reach the generic log
                    // below.
                    Logger.Error($"macOS NSPOSIXErrorDomain error in SendMessage: {ex.Message}");
                    Logger.Error($"Special handling for macOS NSPOSIXErrorDomain error");
                    return;
                }
                // ... else prevent crashes
                if (ex.Message.Contains("Epoch timestamp is invalid", StringComparison.OrdinalIgnoreCase))
                {
                    // Matched by message text ignoring case, so any exception type whose message
                    // holds this phrase takes this branch.
                    Logger.Error($"JSON timestamp validation error in SendMessage: {ex.Message}");
                    // Don't rethrow as this is a common error we can recover from
                    return;
                }

                Logger.Error(ex, $"Error in SendMessage");
            }
        }

        /// <summary>
        /// A quick pre-check, not a parser: it requires matching outer delimiters and balanced
        /// counts outside strings, and does not look at commas, colons, values or the nesting order
        /// of the two bracket kinds.
        /// </summary>
        private static bool IsValidJsonStructure(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            string trimmed = json.Trim();

            // Check basic validity
            if (!(trimmed.StartsWith("{") && trimmed.EndsWith("}") ||
                  trimmed.StartsWith("[") && trimmed.EndsWith("]") ||
                  trimmed.StartsWith("\"") && trimmed.EndsWith("\"")))
            {
                return false;
            }

            // Balance check
            int curlyBraces = 0;
            // Example: {"a":"}"} counts only the outer braces, since the quoted } sits inside a
            // string, and passes; [{]} also passes because each bracket kind is counted on its
            // own.
            int squareBrackets = 0;
            bool inString = false;
            bool escaping = false;

            foreach (char c in trimmed)
            {
                // Handle string detection
                if (escaping) { escaping = false; continue; }
                // A backslash hides the next character wherever it appears, so an escaped quote
                // does not end a string; outside strings it also hides the next character from the
                // counts.
                if (c == '\\') { escaping = true; continue; }
                if (c == '"') { inString = !inString; continue; }

                if (!inString)
                {
                    // Track bracket balance
                    if (c == '{') curlyBraces++;
                    else if (c == '}') curlyBraces--;
                    else if (c == '[') squareBrackets++;
                    else if (c == ']') squareBrackets--;

                    // Check for premature closure
                    if (curlyBraces < 0 || squareBrackets < 0)
                        return false;
                }
            }

            // An unterminated string or any unclosed bracket fails; a top-level string such as
            // "abc" passes with both counts at 0.
            return curlyBraces == 0 && squareBrackets == 0 && !inString;
        }

        private ZalbevanMessageRequest GetZalbevanMessageFallback(byte[] message)
        {
            try
            {
                // Regardless of platform, try to convert and clean the message
                var cleanedMessage = Encoding.UTF8.GetString(message)
                    .Replace(@"\u0022", "\"")  // Fix escaped quotes
                    .Trim();                   // Remove whitespace

                // Check and remove surrounding quotes if they exist
                if (cleanedMessage.StartsWith("\"") && cleanedMessage.EndsWith("\""))
                {
                    cleanedMessage = cleanedMessage.Substring(1, cleanedMessage.Length - 2);
                }

                // Try to deserialize the cleaned message
                if (this.TryDeserializeMessage<ZalbevanMessageRequest>(cleanedMessage, out var request))
                {
                    // A parse that succeeds but yields null is returned as null, which SendMessage
                    // logs as all attempts failed.
                    return request;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in EXPERIMENTAL [GetZalbevanMessageFallback] handling");
                TerminateImmediately("Message parsing error");
            }

            return null;
        }

        /// <summary>
        /// Delivers the request locally: it re-serializes the request and raises MessageReceived
        /// with the UTF-8 bytes instead of building a response. It returns true even when
        /// serialization reports false, in which case nothing is raised; false comes only from the
        /// catch, after TerminateImmediately.
        /// </summary>
        protected override bool TryPreProcessRequest(ZalbevanMessageRequest request, out object response)
        {
            try
            {
                var success = this.TrySerializeMessage(request, out var serializedMessage);

                if (success)
                {
                    var bytes = Encoding.UTF8.GetBytes(serializedMessage);
                    // Subscribers run synchronously on this thread; OnMessageReceived catches its
                    // own errors, but an exception from any other subscriber lands in the catch
                    // below and ends the process.
                    this.MessageReceived?.Invoke(this, new MessageReceivedEventArgs(bytes));
                }

                // No response needed for one-way messages
                response = null;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in TryPreProcessRequest");
                TerminateImmediately("Error in TryPreProcessRequest");
                response = null;
                return false;
            }
        }

        /// <summary>
        /// Elapsed time is checked only after TryPreProcessRequest returns. A call that blocks is
        /// never interrupted. The check only logs when it took more than 5 seconds.
        /// </summary>
        private bool TryPreProcessRequestWithTimeout(ZalbevanMessageRequest request, out object response)
        {
            // Example: a call taking 6.2 seconds logs 6.20 against the 5-second limit and still
            // returns its own result; at 5 seconds or less nothing is logged.
            const int TimeoutSeconds = 5;
            var timeout = TimeSpan.FromSeconds(TimeoutSeconds);
            // DateTime.UtcNow is wall-clock time, so a system clock change during the call shifts
            // the measured elapsed time.
            var startTime = DateTime.UtcNow;

            try
            {
                // Directly call without wrapping in another Task
                var success = this.TryPreProcessRequest(request, out response);

                var elapsed = DateTime.UtcNow - startTime;
                if (elapsed > timeout)
                {
                    Logger.Error($"TryPreProcessRequest took {elapsed.TotalSeconds:F2} seconds which exceeds timeout of {timeout.TotalSeconds} seconds");
                    return success;
                }

                return success;
            }
            catch (Exception ex)
            {
                var elapsed = DateTime.UtcNow - startTime;
                Logger.Error(ex, $"Error in TryPreProcessRequestWithTimeout after {elapsed.TotalSeconds:F2}s");
                response = null;
                return false;
            }
        }

        #endregion

        #region Local Methods

        /// <summary>
        /// Tries up to MaxRetries times, disconnecting first if still connected, then waiting
        /// ReconnectDelay times the attempt number: 1, 2, 3, 4 and 5 seconds, up to 15 seconds of
        /// waits in all. Success needs both Connect and ValidateConnectionHealth to pass.
        /// </summary>
        private async Task<bool> AttemptReconnectionAsync()
        {
            for (var i = 1; i <= MaxRetries; i++)
            {
                try
                {
                    Logger.Trace($"Reconnection attempt #{i} of {MaxRetries}");

                    // First close the existing connection if it exists
                    if (this.IsConnected)
                    {
                        try
                        {
                            // Validate connection health before disconnecting
                            if (!this.ValidateConnectionHealth())
                            {
                                Logger.Error($"Connection health validation failed, forcing disconnect");
                            }

                            // Disconnect runs whether or not the health check passed; that check
                            // only adds a log line here.
                            this.Disconnect();
                        }
                        catch (Exception ex)
                        {
                            if (s_isMacOS && IsNSPOSIXSocketError(ex))
                            {
                                Logger.Error($"NSPOSIXErrorDomain error during disconnect...");
                            }
                            else
                            {
                                Logger.Error(ex, $"Error disconnecting");
                            }
                        }
                    }

                    var backoffDelay = ReconnectDelay * i;
                    Logger.Trace($"Waiting {backoffDelay}ms before reconnection attempt #{i}");

                    // Add significant delay between reconnection attempts
                    await Task.Delay(backoffDelay);

                    // Then attempt to reconnect
                    var connected = this.Connect(ServiceStrings.MessageServerName, "reconnection attempt");
                    if (connected)
                    {
                        // Verify connection is actually working
                        if (this.ValidateConnectionHealth())
                        {
                            Logger.Trace($"Successfully reconnected on attempt #{i}");
                            return true;
                        }

                        Logger.Error($"Connection succeeded but failed health validation on attempt {i}");
                        connected = false;
                    }

                    if (!connected)
                    {
                        Logger.Error($"Reconnection attempt #{i} failed");
                        if (i == MaxRetries)
                        {
                            Logger.Error("Failed to reconnect after maximum retry attempts");
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A matching macOS socket error on an attempt before the last moves on to the
                    // next attempt; on the last it reaches the return false below, as other errors
                    // do.
                    if (s_isMacOS && IsNSPOSIXSocketError(ex))
                    {
                        Logger.Error($"NSPOSIXErrorDomain error on reconnection attempt #{i}: {ex.Message}");
                        if (i < MaxRetries)
                        {
                            Logger.Trace("Retrying reconnection after NSPOSIXErrorDomain error");
                            continue;
                        }
                    }
                    else
                    {
                        Logger.Error(ex, $"Error during reconnection attempt #{i}");
                    }

                    if (i == MaxRetries)
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Blocks the calling thread until the async loop finishes, which includes up to about 15
        /// seconds of backoff; exceptions from the loop are logged and turned into false.
        /// </summary>
        private bool AttemptReconnection()
        {
            try
            {
                var reconnectTask = this.AttemptReconnectionAsync();
                return reconnectTask.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error waiting for reconnection");
                return false;
            }
        }

        /// <summary>
        /// Health here means only IsConnected; the catch covers an IsConnected getter that throws.
        /// </summary>
        private bool ValidateConnectionHealth()
        {
            try
            {
                // Basic connection state check
                if (!this.IsConnected)
                {
                    Logger.Error("Connection health check failed: Not connected");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                if (s_isMacOS && IsNSPOSIXSocketError(ex))
                {
                    Logger.Error($"NSPOSIXErrorDomain error during connection health validation: {ex.Message}");
                    return false;
                }
                Logger.Error(ex, "Error during connection health validation");
                return false;
            }
        }

        private bool TrySerializeMessage(object request, out string serializedMessage)
        {
            try
            {
                // Serialization and deserialization in this class share these settings, so a
                // change to SingletonSerializerSettings affects both outgoing messages and the
                // re-parse in OnMessageReceived.
                serializedMessage = JsonConvert.SerializeObject(request, SingletonSerializerSettings.This);
                return true;
            }
            catch (Exception ex)
            {
                // A serialization error ends the process; serializedMessage is null on return only
                // when TerminateImmediately returned because the instance was already disposed.
                Logger.Error(ex, $"Error in TrySerializeMessage");
                TerminateImmediately("Error in message serialization for macOS");
                serializedMessage = null;
                return false;
            }
        }

        /// <summary>
        /// Any deserialization exception is logged and false is returned, so callers' "fallback"
        /// branches can run. A true result can still hold null, for example for the JSON text null.
        /// </summary>
        private bool TryDeserializeMessage<T>(string rawMessage, out T request)
        {
            try
            {
                request = JsonConvert.DeserializeObject<T>(rawMessage, SingletonSerializerSettings.This);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error deserializing message to {typeof(T).FullName}");
                request = default(T);
                return false;
            }
        }

        /// <summary>
        /// Sets the flag before exiting, so a later call returns at once. It does not run Dispose,
        /// so a Dispose call afterwards also returns early without unsubscribing or disposing the
        /// base.
        /// </summary>
        private void TerminateImmediately(string reason)
        {
            if (this._isDisposed)
            {
                return;
            }

            // The flag also stops the watchdog loop and makes SendMessage ignore input.
            // Termination then escalates from Environment.Exit with code 0 to killing the current
            // process to Environment.FailFast, each tried only if the one before throws.
            this._isDisposed = true;
            try
            {
                // Prevent crash by using graceful exit instead
                Environment.Exit(0);
            }
            catch (Exception)
            {
                // If even Environment.Exit fails, just terminate the process safely
                try
                {
                    // Last resort - force process termination
                    Process.GetCurrentProcess().Kill();
                }
                catch
                {
                    // If all else fails, use process exit functions
                    Environment.FailFast("Emergency process termination due to critical error");
                }
            }
        }

        /// <summary>
        /// Runs only once; the flag it sets stops the watchdog at its next check and makes
        /// SendMessage and TerminateImmediately return early.
        /// </summary>
        public override void Dispose()
        {
            if (this._isDisposed)
            {
                return;
            }

            this._isDisposed = true;
            try
            {
                // Unsubscribe from events first to prevent any callback issues
                try
                {
                    // Each cleanup step has its own catch, so a failing unsubscribe still lets
                    // base.Dispose run.
                    MessageReceived -= this.OnMessageReceived;
                }
                catch (Exception ex)
                {
                    // On macOS, be more tolerant of stream errors during cleanup
                    if (!s_isMacOS || !IsKnownDisconnectionException(ex))
                    {
                        // On macOS, errors that IsKnownDisconnectionException accepts are dropped
                        // without a log; on other platforms every error is logged.
                        Logger.Error(ex, "Error unsubscribing from events");
                    }
                }

                // Now dispose the base
                try
                {
                    base.Dispose();
                }
                catch (Exception ex)
                {
                    // On macOS, be more tolerant of certain disposal errors
                    if (!s_isMacOS || !IsKnownDisconnectionException(ex))
                    {
                        Logger.Error(ex, "Error disposing base client");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during StructuredClient cleanup");
            }
        }

        // Helper method to identify known disconnection exceptions that are safe to ignore on macOS
        private static bool IsKnownDisconnectionException(Exception ex)
        {
            // A broad match: besides the listed exception types, any exception whose message
            // contains socket, stream, pipe, connection or disposed, in any case, counts, and
            // inner exceptions are checked recursively.
            if (ex == null) return false;

            // Check for macOS NSPOSIXErrorDomain socket errors first
            if (s_isMacOS && IsNSPOSIXSocketError(ex))
            {
                return true;
            }

            // Common exceptions that occur during disconnection and are safe to ignore
            return ex is System.IO.IOException ||
                   ex is System.ObjectDisposedException ||
                   ex is System.InvalidOperationException ||
                   ex is System.Net.Sockets.SocketException ||
                   ex is System.Net.Http.HttpRequestException ||
                   ex is System.OperationCanceledException ||
                   (ex.InnerException != null && IsKnownDisconnectionException(ex.InnerException)) ||
                   ex.Message.Contains("socket", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("stream", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("pipe", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("connection", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("disposed", StringComparison.OrdinalIgnoreCase);
        }

        // Helper method to detect NSPOSIXErrorDomain socket errors on macOS
        private static bool IsNSPOSIXSocketError(Exception ex)
        {
            // Recognizes two message patterns, each needing all of its substrings, and recurses
            // through inner exceptions; a match is logged here, so callers that also log write two
            // lines.
            if (ex == null) return false;

            var message = ex.Message ?? string.Empty;
            
            // Check for specific NSPOSIXErrorDomain socket errors
            if (message.Contains("NSPOSIXErrorDomain", StringComparison.OrdinalIgnoreCase))
            {
                // Code=57 and read/recv data are matched case-sensitively, while the other phrases
                // ignore case.
                if (message.Contains("Code=57") && message.Contains("Socket is not connected", StringComparison.OrdinalIgnoreCase))
                {
                    // Additional validation to avoid treating legitimate errors as network issues
                    // Check if this is truly a network-related NSPOSIXErrorDomain error
                    if (message.Contains("read/recv data"))
                    {
                        Logger.Error($"Detected NSPOSIXErrorDomain network error: {message}");
                        return true;
                    }
                }
            }

            // Also check for other common NSPOSIXErrorDomain socket errors
            if (message.Contains("Code=61") && message.Contains("Connection refused", StringComparison.OrdinalIgnoreCase) && 
                message.Contains("write/write", StringComparison.OrdinalIgnoreCase))
            {
                // This pattern does not require NSPOSIXErrorDomain in the message; Code=61 is
                // matched case-sensitively, and both phrases ignore case.
                Logger.Error($"Detected NSPOSIXErrorDomain connection error: {message}");
                return true;
            }

            // Check inner exceptions for NSPOSIXErrorDomain errors
            if (ex.InnerException != null && IsNSPOSIXSocketError(ex.InnerException))
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
