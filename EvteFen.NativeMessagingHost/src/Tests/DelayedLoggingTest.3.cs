/*
 * Drives the logger through a fixed sequence of trace and error calls before, between and after
 * calls to InitializeLogging, so that the resulting log output can be inspected by hand. Logging
 * happens both before initialization and after it, and initialization is then called twice more in
 * a row. The result is true whenever no call throws; any exception is logged and turns the result
 * to false.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace EvteFen.Tests
{
    /// <summary>
    /// Tests for delayed logging functionality.
    /// </summary>
    public static class DelayedLoggingTest
    {
        /// <summary>
        /// Tests that logging is properly delayed until explicitly initialized.
        /// </summary>
        public static async Task<Boolean> RunTestAsync()
        {
            Logger.Trace("=== Testing Delayed Logging ===");
            
            try
            {
                Logger.Trace("Delayed logging test: trace 1");
                Logger.Trace("Delayed logging test: trace 2");

                // Issued before the first InitializeLogging call, so by its own text this entry is
                // the one expected to stay out of file logs.
                Logger.Error("This error message should NOT appear in file logs yet (logging not initialized)");
                // Covers the overload that takes an exception, also before initialization.
                Logger.Error(new Exception("Delayed logging test exception"), "Delayed logging test: error with exception");

                Logger.Trace("Delayed logging test: trace 3");

                Logger.Trace("Now explicitly initializing logging...");
                // First explicit initialization; every call after this point is logged with
                // logging initialized.
                Logger.InitializeLogging();
                Logger.Trace("Delayed logging test: trace 4");
                Logger.Trace("Delayed logging test: trace 5");
                Logger.Trace("Delayed logging test: trace 6");

                Logger.Error("This error message SHOULD appear in file logs after initialization");
                Logger.Trace("Delayed logging test: trace 7");

                Logger.Trace("Delayed logging test: trace 8");
                // Two more initializations in a row, with no logging between them, exercise
                // repeated initialization; a throw here is caught below and gives false.
                Logger.InitializeLogging();
                Logger.InitializeLogging();
                Logger.Trace("Delayed logging test: trace 9");

                Logger.Trace("Delayed logging test: trace 10");
                Logger.Trace("Delayed logging test: trace 11");
                Logger.Trace("Delayed logging test: trace 12");
                Logger.Trace("Delayed logging test: trace 13");
                Logger.Trace("Delayed logging test: trace 14");
                Logger.Trace("Delayed logging test: trace 15");
                Logger.Trace("Delayed logging test: trace 16");

                // True only records that no call threw; whether entries reached the file must be
                // checked in the log itself.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in delayed logging test");
                return false;
            }
        }
    }
}
