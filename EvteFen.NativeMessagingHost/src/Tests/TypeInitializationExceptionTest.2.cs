/*
 * Runs a sequence of startup checks that touch the ServiceStrings, Tracer,
 * AnyObjectJsonSerializerSettings, LogiLocalClient and AsyncNativeMessagingHandler types, so that
 * any failure in their static or instance construction shows up in the log. RunTestAsync calls
 * four check methods in a fixed order. Each check wraps a failing step in a
 * TypeInitializationException with a descriptive label, passes such exceptions upward unchanged,
 * and wraps anything else in a plain Exception. The first failure stops the sequence, gets logged
 * with its details and the loaded assemblies, and becomes a false result; the checks share no
 * state.
 */
using Zalbevan;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace EvteFen.Tests
{
    public static class TypeInitializationExceptionTest
    {
        /// <summary>
        /// Returns true only if all four checks finish without throwing; any exception from any
        /// check is caught here rather than propagated, so callers see only the boolean and the
        /// log.
        /// </summary>
        public static async Task<bool> RunTestAsync()
        {
            Log.Trace("=== Starting TypeInitializationException Test ===");
            
            try
            {
                Log.Trace("Test 1: Direct DLL dependency loading");
                // The check methods contain no await, so each runs synchronously, and a throw
                // inside one comes back as a faulted task that this await rethrows into the catch
                // below.
                await TestDependencyLoading();
                
                Log.Trace("Test 2: Static initialization with returns");
                await TestStaticInitialization();
                
                Log.Trace("Test 3: LogiLocalClient initialization");
                await TestLogiLocalClientInitialization();
                
                Log.Trace("Test 4: AsyncNativeMessagingHandler initialization");
                await TestAsyncHandlerInitialization();
                
                Log.Trace("=== TypeInitializationException Test Completed Successfully ===");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TypeInitializationException Test FAILED");
                
                // Log detailed information about the exception
                LogExceptionDetails(ex);
                return false;
            }
        }
        
        private static async Task TestDependencyLoading()
        {
            try
            {
                Log.Trace("Testing LogiLocalClient and SDK dependency loading...");
                
                // Test loading of ServiceStrings dependency
                try
                {
                    // Reading a static member runs the ServiceStrings static initializer the first
                    // time; if that throws, the runtime raises its own
                    // TypeInitializationException, which the catch below wraps once more.
                    var serviceString = ServiceStrings.MessageServerName;
                    Log.Trace($"ServiceStrings loaded successfully: {serviceString}");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "ServiceStrings loading failed");
                    // The first constructor argument of TypeInitializationException is the type
                    // name, so this label, rather than a real type name, is what
                    // LogExceptionDetails later prints as TypeName.
                    throw new TypeInitializationException("ServiceStrings initialization failed", ex);
                }
                
                // Test Tracer dependency
                Log.Trace("Testing Tracer dependency...");
                try
                {
                    // A throw from this call, including one caused by the Zalbevan assembly
                    // failing to load, is turned into a labeled TypeInitializationException.
                    Zalbevan.Tracer.Trace("Testing Tracer availability");
                    Log.Trace("Companion Tracer available");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Tracer loading failed");
                    throw new TypeInitializationException("Tracer initialization failed", ex);
                }
                
                // Test AnyObjectJsonSerializerSettings
                Log.Trace("Testing AnyObjectJsonSerializerSettings...");
                try
                {
                    // The instance is only constructed and not used, so this check covers the
                    // type's static and instance construction alone.
                    var serializerSettings = new AnyObjectJsonSerializerSettings();
                    Log.Trace("AnyObjectJsonSerializerSettings loaded successfully");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "AnyObjectJsonSerializerSettings loading failed");
                    throw new TypeInitializationException("JSON serializer initialization failed", ex);
                }
            }
            catch (TypeInitializationException)
            {
                throw; // Re-throw as-is
            }
            catch (Exception ex)
            {
                throw new Exception("Dependency loading failed", ex);
            }
        }
        
        private static async Task TestStaticInitialization()
        {
            Log.Trace("Testing static initialization patterns...");
            
            // Test accessing ServiceStrings static constructor (now fixed)
            try
            {
                // The static initializer runs at most once, so if Test 1 succeeded this read
                // returns the already initialized value; if Test 1 failed, the sequence never
                // reaches this line.
                var serviceString = ServiceStrings.MessageServerName;
                Log.Trace($"ServiceStrings accessed successfully (fixed): {serviceString}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ServiceStrings access failed");
                throw new TypeInitializationException("ServiceStrings access failed", ex);
            }
        }
        
        private static async Task TestLogiLocalClientInitialization()
        {
            try
            {
                Log.Trace("Testing LogiLocalClient initialization...");
                
                // The loop body runs exactly once: it either throws out of the catch or reaches
                // the break.
                while (true)
                {
                    LogiLocalClient client = null;
                    try
                    {
                        client = new LogiLocalClient();
                        Log.Trace("LogiLocalClient instantiated successfully");
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "LogiLocalClient instantiation failed");
                        throw new TypeInitializationException("LogiLocalClient instantiation failed", ex);
                    }
                    finally
                    {
                        // Disposal runs whether or not construction succeeded; when the
                        // constructor threw, client is still null and the null-conditional call
                        // skips it. A throw from Dispose here escapes the inner catch and is
                        // wrapped by the generic handler as a plain Exception.
                        client?.Dispose();
                    }
                    Log.Trace("LogiLocalClient instantiation check completed");
                    break; // Success - exit loop
                }
                
                try
                {
                    // Creates a second, separate client and relies on using for disposal; here a
                    // throw from Dispose lands in the same catch as a constructor failure.
                    using (var client = new LogiLocalClient())
                    {
                        Log.Trace("LogiLocalClient constructor executed successfully");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "LogiLocalClient constructor failed");
                    throw new TypeInitializationException("LogiLocalClient constructor failed", ex);
                }
            }
            catch (TypeInitializationException)
            {
                throw; // Re-throw as-is
            }
            catch (Exception ex)
            {
                throw new Exception("LogiLocalClient initialization failed", ex);
            }
        }
        
        private static async Task TestAsyncHandlerInitialization()
        {
            try
            {
                Log.Trace("Testing AsyncNativeMessagingHandler initialization with LogiLocalClient...");
                
                // The using blocks dispose in reverse order, so the client and both streams
                // outlive the handler, which is disposed in the finally below. The empty memory
                // streams give the handler streams to hold without any real input or output.
                using (var inputStream = new MemoryStream())
                using (var outputStream = new MemoryStream())
                using (var logiLocalClient = new LogiLocalClient())
                {
                    AsyncNativeMessagingHandler handler = null;
                    try
                    {
                        handler = new AsyncNativeMessagingHandler(logiLocalClient, inputStream, outputStream);
                        Log.Trace("AsyncNativeMessagingHandler with LogiLocalClient created successfully");
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "AsyncNativeMessagingHandler constructor failed");
                        // This catch covers only the handler constructor; failures while creating
                        // the client or streams above skip it and reach the generic handler, which
                        // wraps them in a plain Exception.
                        throw new TypeInitializationException("AsyncNativeMessagingHandler constructor failed", ex);
                    }
                    finally
                    {
                        handler?.Dispose();
                    }
                }
            }
            catch (TypeInitializationException)
            {
                throw; // Re-throw as-is
            }
            catch (Exception ex)
            {
                throw new Exception("AsyncNativeMessagingHandler initialization failed", ex);
            }
        }
        
        /// <summary>
        /// Writes error-level diagnostics for the exception that stopped the run. For example, in
        /// the ServiceStrings case TypeName is "ServiceStrings initialization failed" and the inner
        /// exception is the runtime's own TypeInitializationException, whose inner exception is not
        /// printed because only one level is followed.
        /// </summary>
        private static void LogExceptionDetails(Exception ex)
        {
            Log.Error("=== Exception Details ===");
            Log.Error($"Exception Type: {ex.GetType().FullName}");
            Log.Error($"Exception Message: {ex.Message}");
            
            // Plain Exception wrappers from the generic handlers fail this check, so for them only
            // the outer type, message and stack trace are logged, not the inner exception.
            var typeInitException = ex as TypeInitializationException;
            if (typeInitException != null)
            {
                Log.Error($"Type that was being initialized: {typeInitException.TypeName}");
                
                if (typeInitException.InnerException != null)
                {
                    Log.Error($"Inner Exception Type: {typeInitException.InnerException.GetType().FullName}");
                    Log.Error($"Inner Exception Message: {typeInitException.InnerException.Message}");
                    Log.Error($"Inner Exception Stack Trace: {typeInitException.InnerException.StackTrace}");
                }
            }
            
            // Log stack trace
            Log.Error($"Exception Stack Trace: {ex.StackTrace}");
            
            // Log loaded assemblies for debugging
            Log.Error("=== Loaded Assemblies ===");
            // Lists every assembly loaded in the current application domain at the time of
            // failure, each with its index.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                // Location can throw for some assemblies, such as dynamically generated ones, so
                // each entry has its own catch and the listing continues past it.
                try
                {
                    Log.Error($"Assembly {i}: {assemblies[i].FullName} - {assemblies[i].Location}");
                }
                catch (Exception assemblyEx)
                {
                    Log.Error($"Assembly {i}: {assemblies[i].FullName} - Error getting location: {assemblyEx.Message}");
                }
            }
        }
    }
}
