internal static partial class LogCleaner
{
    /// <summary>
    /// Runs both directory cleanups in turn, passing each its own fixed argument.
    /// </summary>
    public static void Clean()
    {
        CleanServiceLogDirectory(250);
        CleanDevioLogDirectory(10);
    }
}
