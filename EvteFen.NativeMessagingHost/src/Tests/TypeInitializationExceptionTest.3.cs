/*
 * Runs four checks in a fixed order that touch external dependencies, create the local client and
 * build the native messaging handler, and reports one pass or fail result. Each check turns a
 * failure into a TypeInitializationException that names the step that failed, and the exception
 * propagates up to RunTestAsync. There it is logged with its inner cause and the list of loaded
 * assemblies, and false is returned. True is returned only when all four checks return without
 * throwing.
 */
using System;
using System.Threading.Tasks;
using Zalbevan;
using System.Net.Http;
using System.IO;
using Newtonsoft.Json;

namespace EvteFen.Tests
{
    /// <summary>
    /// Checks that the native messaging components can be initialized.
    /// Call <see cref="RunTestAsync"/> to execute the test.
    /// </summary>
    public static class TypeInitializationExceptionTest
    {
        #region Test

        public static async Task<Boolean> RunTestAsync()
        {
            // This is set to true only after the fourth check returns, so any exception from any
            // check leaves it false and skips the checks after it.
            var result = false;
            try
            {
                Logger.Trace("Starting TypeInitializationExceptionTest");
                
                // Test problematic static initializations
                Logger.Trace("Test1 - Testing assembly dependency loading");
                await TestDependencyLoading();
                
                Logger.Trace("Test2 - Testing static field initialization");
                await TestStaticInitialization();
                
                Logger.Trace("Test3 - Testing GarlanixLocalClient initialization");
                await TestGarlanixLocalClientInitialization();
                
                Logger.Trace("Test4 - Testing AsyncNativeMessagingHandler initialization");
                await TestAsyncHandlerInitialization();

                Logger.Trace("TypeInitializationExceptionTest succeeded");
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "TypeInitializationExceptionTest: exception");
                LogExceptionDetails(ex);
            }

            return result;
        }

        private static async Task TestDependencyLoading()
        {
            try
            {
                Logger.Trace("Testing ServiceStrings access (PluginApi dependency)");
                try
                {
                    // Any exception from this read is wrapped under the name
                    // TestDependencyLoading, so it keeps the TypeInitializationException type that
                    // the outer catch passes through unchanged.
                    var serverName = ServiceStrings.MessageServerName;
                    Logger.Trace($"ServiceStrings accessed successfully: {serverName}");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to access ServiceStrings - likely assembly dependency issue");
                    // The wrapper type matters here. The outer catch rethrows a
                    // TypeInitializationException as it is, while any other type would be wrapped
                    // a second time as an unexpected exception.
                    throw new TypeInitializationException("TestDependencyLoading", ex);
                }

                Logger.Trace("Testing Tracer access (ZalbevanShared dependency)");
                try
                {
                    Zalbevan.Tracer.Trace("Tracer test");
                    Logger.Trace("Tracer accessed successfully");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to access Tracer - likely EventCounter initialization issue");
                    throw new TypeInitializationException("Tracer.EventCounter", ex);
                }

                Logger.Trace("Testing JSON serializer settings");
                try
                {
                    // The settings object is created and then dropped. Only a failure in its
                    // constructor is detected by this step.
                    var settings = new Zalbevan.AnyObjectJsonSerializerSettings();
                    Logger.Trace("JSON serializer settings created successfully");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to create JSON settings");
                    throw new TypeInitializationException("AnyObjectJsonSerializerSettings", ex);
                }
            }
            catch (TypeInitializationException)
            {
                // This clause sits before the general catch so the three wrapped failures above
                // keep their type and their given name.
                throw;
            }
            catch (Exception ex)
            {
                // Only exceptions raised outside the three inner try blocks reach this point, such
                // as one thrown by a Logger.Trace call between them.
                throw new Exception("Unexpected exception in TestDependencyLoading", ex);
            }
        }

        private static async Task TestStaticInitialization()
        {
            // Test that might fail due to static field initialization
            try
            {
                Logger.Trace("Testing static field access pattern similar to WebHookHandler.Instance");
                
                for (int i = 0; i < 5; i++)
                {
                    using var client = new GarlanixLocalClient();
                    Logger.Trace($"GarlanixLocalClient instance {i} created successfully");
                    break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed during static client initialization");
                // This also covers the disposal that the using declaration runs when the loop body
                // is left. A TypeInitializationException raised by the client is wrapped again
                // too, so the outer exception carries this name and the original sits in
                // InnerException.
                throw new TypeInitializationException("StaticClientInit", ex);
            }
        }

        private static async Task TestGarlanixLocalClientInitialization()
        {
            try
            {
                Logger.Trace("Testing GarlanixLocalClient initialization directly");

                // This is declared outside the try so that the finally can dispose it. If the
                // constructor throws, it stays null, and the null-conditional call in the finally
                // does nothing.
                GarlanixLocalClient firstClient = null;
                try
                {
                    try
                    {
                        firstClient = new GarlanixLocalClient();
                        Logger.Trace("GarlanixLocalClient instance created successfully");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed during static client initialization");
                        throw new TypeInitializationException("StaticClientInit", ex);
                    }
                }
                finally
                {
                    firstClient?.Dispose();
                }
                // This line is reached only if both creation and disposal of the first client
                // returned normally.
                Logger.Trace("GarlanixLocalClient instance disposed successfully");

                try
                {
                    // A second client is created after the first has been disposed. The using
                    // declaration disposes it when this try block ends, so a failure during
                    // disposal is also wrapped under the name GarlanixLocalClient.
                    using var client = new GarlanixLocalClient();
                    Logger.Trace("GarlanixLocalClient created successfully in test");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to initialize GarlanixLocalClient - this is likely the root cause");
                    throw new TypeInitializationException("GarlanixLocalClient", ex);
                }
            }
            catch (TypeInitializationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // An exception thrown by the first client's Dispose in the finally above is not
                // inside an inner catch, so it ends up here, wrapped as unexpected.
                throw new Exception("Unexpected exception in TestGarlanixLocalClientInitialization", ex);
            }
        }

        private static async Task TestAsyncHandlerInitialization()
        {
            try
            {
                Logger.Trace("Testing AsyncNativeMessagingHandler initialization");
                // Using declarations are disposed in reverse order when the try block ends: first
                // the client, then output, then input. The handler is disposed earlier, in the
                // finally below, so it is released before the client and the streams it was given.
                using var input = new MemoryStream();
                using var output = new MemoryStream();
                using var client = new GarlanixLocalClient();

                AsyncNativeMessagingHandler handler = null;
                try
                {
                    try
                    {
                        handler = new AsyncNativeMessagingHandler(client, input, output, 10, 10, 10);
                        Logger.Trace("AsyncNativeMessagingHandler created successfully");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed to initialize AsyncNativeMessagingHandler");
                        throw new TypeInitializationException("AsyncNativeMessagingHandler", ex);
                    }
                }
                finally
                {
                    handler?.Dispose();
                }
            }
            catch (TypeInitializationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("Unexpected exception in TestAsyncHandlerInitialization", ex);
            }
        }

        private static void LogExceptionDetails(Exception ex)
        {
            Logger.Error("=== ROOT CAUSE ANALYSIS ===");

            Logger.Error($"Exception type: {ex.GetType().FullName}");
            Logger.Error($"Exception message: {ex.Message}");

            // This branch logs the real cause behind each step's wrapper. For example, if
            // Tracer.Trace fails, TypeName is Tracer.EventCounter and the inner lines show what
            // Tracer.Trace threw. An exception wrapped as unexpected is a plain Exception, so its
            // inner exception is not logged here.
            if (ex is TypeInitializationException tie)
            {
                Logger.Error($"TypeInitializationException for: {tie.TypeName}");

                if (tie.InnerException != null)
                {
                    Logger.Error($"Inner exception type: {tie.InnerException.GetType().FullName}");
                    Logger.Error($"Inner exception message: {tie.InnerException.Message}");
                    Logger.Error($"Inner stack trace: {tie.InnerException.StackTrace}");
                }
            }

            Logger.Error($"Stack trace: {ex.StackTrace}");
            
            Logger.Error("=== ASSEMBLY CONTEXT ===");
            // This lists every assembly loaded in the current domain at this moment, and FullName
            // shows the version of each one.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            
            for (int i = 0; i < assemblies.Length; i++)
            {
                var assembly = assemblies[i];
                // Reading Location can throw for some assemblies, such as dynamic ones. Each entry
                // therefore has its own try, so the catch logs the name with the error message and
                // the listing carries on.
                try
                {
                    Logger.Error($"Assembly: {assembly.FullName} - Location: {assembly.Location}");
                }
                catch (Exception asmEx)
                {
                    Logger.Error($"Assembly: {assembly.FullName} - Location inaccessible: {asmEx.Message}");
                }
            }
        }
        #endregion
    }
}
