/*
 * Walks an exception's InnerException chain and writes one error line per level, adding the
 * failing type name for each TypeInitializationException. It then logs the innermost exception and
 * the stack trace of the outer one.
 */
namespace EvteFen.Tests
{
    using System;

    public static partial class TypeInitializationExceptionSafetyTest
    {
        /// <summary>
        /// Logs the exception chain down to its root cause, naming each type whose initializer failed.
        /// </summary>
        private static void LogDetailedExceptionAnalysis(Exception ex)
        {
            Logger.Error("=== DETAILED EXCEPTION ANALYSIS ===");
            var depth = 0;
            // Depth starts at 0 for the outer exception and rises by one per inner exception, so a
            // wrapper around one cause logs levels 0 and 1.
            for (var current = ex; current != null; current = current.InnerException, depth++)
            {
                Logger.Error($"[{depth}] {current.GetType().FullName}: {current.Message}");
                if (current is TypeInitializationException typeInitializationException)
                {
                    Logger.Error($"[{depth}] Type initializer failed for: {typeInitializationException.TypeName}");
                }
            }

            Logger.Error($"Root cause: {ex.GetBaseException().GetType().FullName}: {ex.GetBaseException().Message}");
            Logger.Error($"Stack trace: {ex.StackTrace}");
        }
    }
}
