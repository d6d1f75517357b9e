/*
 * Writes trace and error log entries in three phases: before Log.InitializeLogging is called,
 * after one call, and after two more calls in a row. This lets logging before setup and repeated
 * setup happen in one run. The result is true when every call returns without throwing; any
 * exception is logged and the result becomes false.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;

namespace EvteFen.Tests
{
    public static class DelayedLoggingTest
    {
        public static async Task<Boolean> RunTestAsync()
        {
            try
            {
                Log.Trace(StringLookup.Lookup(14700));
                Log.Trace(StringLookup.Lookup(15075));
                Log.Trace(StringLookup.Lookup(15495));

                Log.Error(StringLookup.Lookup(14602));
                // Logs an error that carries an exception object built only for this call; nothing
                // throws it.
                Log.Error(new Exception(StringLookup.Lookup(14634)), StringLookup.Lookup(14809));
                Log.Trace(StringLookup.Lookup(16262));
                Log.Trace(StringLookup.Lookup(15943));

                Log.InitializeLogging();
                Log.Trace(StringLookup.Lookup(16036));
                Log.Trace(StringLookup.Lookup(14849));
                Log.Trace(StringLookup.Lookup(15053));
                Log.Error(StringLookup.Lookup(8992));
                Log.Trace(StringLookup.Lookup(9204));
                Log.Trace(StringLookup.Lookup(8486));

                // Initialization is called twice more back to back, so the traces that follow are
                // written after repeated setup.
                Log.InitializeLogging();
                Log.InitializeLogging();
                Log.Trace(StringLookup.Lookup(16069));
                Log.Trace(StringLookup.Lookup(14475));
                Log.Trace(StringLookup.Lookup(15195));
                Log.Trace(StringLookup.Lookup(14830));
                Log.Trace(StringLookup.Lookup(14773));
                Log.Trace(StringLookup.Lookup(16153));
                Log.Trace(StringLookup.Lookup(16337));
                Log.Trace(StringLookup.Lookup(15935));

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringLookup.Lookup(8786));
                return false;
            }
        }
    }
}
