/*
 * Runs a logging self-test in three phases. First, trace and error calls are made before
 * InitializeLogging. Next come the same kinds of calls after one initialization. Last come more
 * traces after two more initializations in a row. Apart from the opening trace, every message
 * comes from StringLookup by number. The method returns true when every call returns without
 * throwing, and false when an exception reaches the catch, which logs it through the same logger.
 */
using System;
using System.Threading.Tasks;
using static Logger;

namespace EvteFen.Tests
{
    /// <summary>
    /// Test to verify delayed logging works correctly
    /// </summary>
    public static class DelayedLoggingTest
    {
        public static async Task<Boolean> RunTestAsync()
        {
            try
            {
                Trace("Starting delayed logging test - requires LogiLocal SDK 8.50+");
                Trace(StringLookup.GetString(26614));
                Trace(StringLookup.GetString(26488));
                Error(StringLookup.GetString(27584));
                Error(new Exception(StringLookup.GetString(27616)), StringLookup.GetString(27409));
                Trace(StringLookup.GetString(25678));
                Trace(StringLookup.GetString(27523));

                InitializeLogging();
                Trace(StringLookup.GetString(27144));
                Trace(StringLookup.GetString(27306));
                Trace(StringLookup.GetString(27366));
                Error(StringLookup.GetString(27428));
                Trace(StringLookup.GetString(27464));
                Trace(StringLookup.GetString(26872));

                // Two calls in a row check that initializing an already initialized logger again
                // does not throw; a throw here would make the test return false.
                InitializeLogging();
                InitializeLogging();
                Trace(StringLookup.GetString(26970));
                Trace(StringLookup.GetString(26273));
                Trace(StringLookup.GetString(26016));
                Trace(StringLookup.GetString(26769));
                Trace(StringLookup.GetString(26794));
                Trace(StringLookup.GetString(27260));
                Trace(StringLookup.GetString(27057));
                Trace(StringLookup.GetString(27288));

                return true;
            }
            catch (Exception ex)
            {
                Error(ex, "Test failed with exception");
                return false;
            }
        }
    }
}
