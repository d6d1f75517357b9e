/*
 * Runs a fixed sequence of four start-up checks: referenced libraries, the handler type's
 * metadata, and construction of LogiLocalClient and AsyncNativeMessagingHandler. Each check wraps
 * its own failure in a TypeInitializationException whose type-name argument names the step that
 * broke. Other errors are wrapped in a plain Exception with the check's context. RunTestAsync runs
 * the checks in order and stops at the first exception. It logs the details and assembly list
 * through LogExceptionDetails and reports the result as a bool instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace EvteFen.Tests
{
    public static class TypeInitializationExceptionTest
    {
        /// <summary>
        /// Any exception from any step is caught below, so callers get false rather than an
        /// exception. true means all four steps returned.
        /// </summary>
        public static async Task<bool> RunTestAsync()
        {
            try
            {
                Logger.Trace("Starting TypeInitializationException test");

                // Step 1: Test dependency loading
                Logger.Trace("Test step 1: Testing dependency loading...");
                // The steps run one after another, and the first one that throws skips all later
                // steps.
                await TestDependencyLoading();

                // Step 2: Test static initialization
                Logger.Trace("Test step 2: Testing static constructor initialization...");
                await TestStaticInitialization();

                // Step 3: Test LogiLocalClient constructor
                Logger.Trace("Test step 3: Testing LogiLocalClient initialization...");
                await TestLogiLocalClientInitialization();

                // Step 4: Test AsyncNativeMessagingHandler constructor
                Logger.Trace("Test step 4: Testing AsyncNativeMessagingHandler initialization...");
                await TestAsyncHandlerInitialization();

                Logger.Trace("All tests passed successfully");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Test failed");
                // LogExceptionDetails runs after the summary error so the step name, inner
                // exception and loaded assemblies follow it in the log.
                LogExceptionDetails(ex);
                return false;
            }
        }

        /// <summary>
        /// Each of the three probes has its own try. A failure is reported under a distinct label,
        /// such as "PluginApi reference", which later appears as TypeName in the detail log.
        /// </summary>
        private static async Task TestDependencyLoading()
        {
            try
            {
                // Force load critical dependencies
                Logger.Trace("Loading ZalbevanShared reference...");
                try
                {
                    // Reading this static property makes the runtime load the assembly that
                    // defines ServiceStrings and run its type initialization. A failure in either
                    // is caught just below.
                    string serverName = ServiceStrings.MessageServerName;
                    Logger.Trace("Server name from ZalbevanShared: " + serverName);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "ZalbevanShared reference failed");
                    // The label passed here becomes TypeInitializationException.TypeName, so the
                    // log shows which dependency failed rather than a real type name.
                    throw new TypeInitializationException("ZalbevanShared reference", ex);
                }

                // Try to load PluginApi
                Logger.Trace("Loading PluginApi reference...");
                try
                {
                    // Use a minimal function call to force loading
                    Tracer.Trace("Testing PluginApi reference");
                    Logger.Trace("PluginApi reference succeeded");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "PluginApi reference failed");
                    throw new TypeInitializationException("PluginApi reference", ex);
                }

                // Load Newtonsoft.Json
                Logger.Trace("Loading Newtonsoft.Json reference...");
                try
                {
                    // Force initialization of a simple Newtonsoft type
                    var settings = new AnyObjectJsonSerializerSettings();
                    Logger.Trace("Newtonsoft.Json reference succeeded");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Newtonsoft.Json reference failed");
                    throw new TypeInitializationException("Newtonsoft.Json reference", ex);
                }
            }
            catch (TypeInitializationException)
            {
                // Rethrow our specialized type
                throw;
            }
            catch (Exception ex)
            {
                // Otherwise wrap with contextual message
                throw new Exception("Error in dependency loading test", ex);
            }
        }

        /// <summary>
        /// Resolving the type and reading its assembly identity needs the assembly holding
        /// AsyncNativeMessagingHandler to load. Any exception is relabelled "Static
        /// initialization".
        /// </summary>
        private static async Task TestStaticInitialization()
        {
            try
            {
                // typeof resolves the type's metadata, and the two log lines record its full name
                // and the exact assembly identity that was bound.
                var handlerType = typeof(AsyncNativeMessagingHandler);
                Logger.Trace($"Type information: {handlerType.FullName}");
                Logger.Trace($"Core assembly: {handlerType.Assembly.FullName}");

                Logger.Trace("Forcing static initialization...");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Static initialization failed");
                throw new TypeInitializationException("Static initialization", ex);
            }
        }

        /// <summary>
        /// Builds a client and disposes it, then builds a second one. This checks that the type can
        /// be constructed again after an earlier instance was disposed.
        /// </summary>
        private static async Task TestLogiLocalClientInitialization()
        {
            try
            {
                Logger.Trace("Creating LogiLocalClient...");
                // Starting from null means the finally only disposes when the constructor actually
                // returned an instance. If construction throws, there is nothing to clean up.
                LogiLocalClient client = null;
                try
                {
                    try
                    {
                        // Try to initialize the client
                        client = new LogiLocalClient();
                        Logger.Trace("LogiLocalClient created successfully");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed to initialize LogiLocalClient");
                        throw new TypeInitializationException("LogiLocalClient initialization", ex);
                    }
                }
                finally
                {
                    if (client != null)
                    {
                        client.Dispose();
                    }
                }
                // Reached only when the first construction succeeded and its Dispose returned
                // without throwing.
                Logger.Trace("LogiLocalClient disposed successfully");

                try
                {
                    // The using block disposes the second client as soon as it is created, so no
                    // instance outlives this step.
                    using (var secondClient = new LogiLocalClient())
                    {
                        Logger.Trace("Second LogiLocalClient created successfully");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to re-create LogiLocalClient");
                    throw new TypeInitializationException("LogiLocalClient re-initialization", ex);
                }
            }
            catch (TypeInitializationException)
            {
                // Rethrow our specialized type
                throw;
            }
            catch (Exception ex)
            {
                // Otherwise wrap with contextual message
                throw new Exception("Error in LogiLocalClient test", ex);
            }
        }

        /// <summary>
        /// The handler needs a client and an input and output stream, so all three are created
        /// first. The using declarations dispose them at method exit in reverse order: client,
        /// output stream, then input stream. This happens after the handler's own disposal in the
        /// finally block.
        /// </summary>
        private static async Task TestAsyncHandlerInitialization()
        {
            try
            {
                // Test AsyncNativeMessagingHandler constructor
                Logger.Trace("Creating AsyncNativeMessagingHandler...");
                using var inputStream = new MemoryStream();
                using var outputStream = new MemoryStream();
                using var logiLocalClient = new LogiLocalClient();

                // Null until the constructor returns, so the null-conditional Dispose below skips
                // cleanup when construction fails.
                AsyncNativeMessagingHandler handler = null;
                try
                {
                    try
                    {
                        handler = new AsyncNativeMessagingHandler(
                            logiLocalClient,
                            inputStream,
                            outputStream,
                            1048576,  // 1MB chunk size
                            65536,    // 64KB message size
                            2097152   // 2MB buffer size
                        );
                        Logger.Trace("AsyncNativeMessagingHandler created successfully");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed to initialize AsyncNativeMessagingHandler");
                        throw new TypeInitializationException("AsyncNativeMessagingHandler initialization", ex);
                    }
                }
                finally
                {
                    // Ensure we clean up the handler if it was created
                    handler?.Dispose();
                }
            }
            catch (TypeInitializationException)
            {
                // Rethrow our specialized type
                throw;
            }
            catch (Exception ex)
            {
                // Otherwise wrap with contextual message
                throw new Exception("Error in AsyncNativeMessagingHandler test", ex);
            }
        }

        /// <summary>
        /// Writes a block of error lines: the exception's type, message and stack. For step
        /// failures it also writes the step label and the inner exception's type, message and
        /// stack. It ends with every assembly loaded in the current AppDomain.
        /// </summary>
        private static void LogExceptionDetails(Exception ex)
        {
            Logger.Error("==== TypeInitializationException Details ====");
            Logger.Error($"Exception type: {ex.GetType().FullName}");
            Logger.Error($"Message: {ex.Message}");

            // Only exceptions raised by a step carry a label. Plain wrapped exceptions skip this
            // block, so only their outer message and stack are logged.
            if (ex is TypeInitializationException tie)
            {
                Logger.Error($"Type name: {tie.TypeName}");
                if (tie.InnerException != null)
                {
                    Logger.Error($"Inner exception: {tie.InnerException.GetType().FullName}");
                    Logger.Error($"Inner message: {tie.InnerException.Message}");
                    Logger.Error($"Inner stack: {tie.InnerException.StackTrace}");
                }
            }

            Logger.Error($"Stack trace: {ex.StackTrace}");

            // List assemblies that might be involved
            Logger.Error("Loaded assemblies:");
            // The assembly list shows which versions and file paths were actually bound when the
            // failure happened.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                var assembly = assemblies[i];
                // Each assembly gets its own try, so one unreadable Location does not cut the list
                // short. The entry is still logged, with the error message in place of the path.
                try
                {
                    Logger.Error($"  {assembly.FullName} - {assembly.Location}");
                }
                catch (Exception e)
                {
                    // Some assemblies might not have accessible locations
                    Logger.Error($"  {assembly.FullName} - <error getting location: {e.Message}");
                }
            }
        }
    }
}
