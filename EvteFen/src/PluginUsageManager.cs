/*
 * Collects usage per action id in memory and turns it into plugin-use telemetry events once per
 * day and at shutdown. IncreaseActionCounter counts calls and distinct minutes of use. When the
 * current date differs from the one stored by Start or the last flush, it starts a background task
 * that runs CreatePluginUseEvents. That method runs under a lock, sends one event per action, then
 * clears all three dictionaries and stores the current date; Stop runs the same flush
 * synchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Zalbevan;
using EvteFen;


internal class PluginUsageManager : EvteFenManagerBase
{
    /// <summary>
    /// Date without time at which the current collection period began; IncreaseActionCounter
    /// compares it with today to trigger the daily flush.
    /// </summary>
    private DateTime lastStartStopEventCreatedDate;
    /// <summary>
    /// Stops a second background flush from starting while one is still pending; it is reset in
    /// that task's finally block.
    /// </summary>
    private bool isRefreshingPluginUseEvents;

    /// <summary>
    /// Per-action number of calls, reported as the event's call count.
    /// </summary>
    private readonly ConcurrentDictionaryNoCase<int> actionExecutionCounts = new ConcurrentDictionaryNoCase<int>();

    /// <summary>
    /// Per-action minute of last use, encoded as hour &lt;&lt; 6 | minute; -1 means no entry yet.
    /// </summary>
    private readonly ConcurrentDictionaryNoCase<int> actionLastExecuteTime = new ConcurrentDictionaryNoCase<int>();

    /// <summary>
    /// Per-action number of distinct minutes of use, reported as the event's duration.
    /// </summary>
    private readonly ConcurrentDictionaryNoCase<int> actionExecutionMinutes = new ConcurrentDictionaryNoCase<int>();

    private readonly object refreshPluginUseLock = new object();


    internal PluginUsageManager(INativeApi nativeApi, Zalbevan.EvteFen evteFen)
        : base(nativeApi, evteFen)
    {
    }

    /// <summary>
    /// Until Start runs, the stored date is the default value, which differs from today, so the
    /// first counted call would start a flush.
    /// </summary>
    public bool Start()
    {
        this.lastStartStopEventCreatedDate = DateTime.Now.Date;

        return true;
    }

    /// <summary>
    /// Flushes whatever was collected; an error is traced and not rethrown, so shutdown continues.
    /// </summary>
    public void Stop()
    {
        try
        {
            this.CreatePluginUseEvents();
        }
        catch (Exception ex)
        {
            Tracer.Error($"Failed to stop telemetry manager: {ex}");
        }
    }

    public void IncreaseActionCounter(string actionId, int executionDuration)
    {
        // Get required variables and return if something is wrong.
        if (String.IsNullOrEmpty(actionId))
        {
            return;
        }

        var now = DateTime.Now;

        // Check if no refresh of plugin use events is running yet.
        if (this.isRefreshingPluginUseEvents == false)
        {
            // Check if 00:00 after service start.
            if (this.lastStartStopEventCreatedDate != now.Date)
            {
                // Set before the task starts, so later calls skip starting another flush while
                // this one waits for the lock or runs.
                this.isRefreshingPluginUseEvents = true;

                // Run task in new thread to make execution of IncreaseActionCounter faster.
                Helpers.StartNewTask(
                    () =>
                    {
                        try
                        {
                            this.CreatePluginUseEvents();
                        }
                        catch (Exception ex)
                        {
                            Tracer.Trace($"Failed to update plugin use events: {ex}");
                        }
                        finally
                        {
                            this.isRefreshingPluginUseEvents = false;
                        }
                    },
                    TaskCreationOptions.LongRunning);
            }
        }

        // Only zero-duration calls add to actionExecutionCounts.
        if (executionDuration == 0)
        {
            var currentActionCount = actionExecutionCounts.GetValueSafe(actionId, 0);
            currentActionCount += 1;

            actionExecutionCounts[actionId] = currentActionCount;
        }

        // Minutes fit in the low 6 bits because 59 < 64, so each minute of the day gets its own
        // value; for example, 13:45 gives 13*64+45 = 877.
        var time = now.Hour << 6 | now.Minute;

        var lastExecuteTime = actionLastExecuteTime.GetValueSafe(actionId, -1);

        // Minute was changed.
        if (time != lastExecuteTime)
        {
            var executionMinutes = actionExecutionMinutes.GetValueSafe(actionId, 0);

            // Count this minute.
            executionMinutes += 1;
            actionExecutionMinutes[actionId] = executionMinutes;

            // Save last execution's time information.
            actionLastExecuteTime[actionId] = time;
        }
    }

    private void CreatePluginUseEvents()
    {
        lock (this.refreshPluginUseLock)
        {
            // Chech if we have some data.
            if (this.actionExecutionMinutes.Count == 0)
            {
                return;
            }

            // Send events for each executed action.
            var currTime = this.lastStartStopEventCreatedDate.ToString("yyyyMMdd");

            Tracer.Trace($"Adding plugin use events for {this.actionExecutionMinutes.Count} actions of time {currTime}.");

            foreach (var actionId in this.actionExecutionMinutes.Keys)
            {
                try
                {
                    // The version is null when no plugin matches this action id; the event is
                    // still sent.
                    var pluginVersion = this.EvteFen.PluginManager.TryGetPlugin(actionId, out var plugin) ? plugin.Info.Version.ToString() : null;
                    var plugInsExecutionCount = this.actionExecutionCounts.GetValueSafe(actionId, 0);
                    var plugInsExecutionDuration = this.actionExecutionMinutes.GetValueSafe(actionId, 0);

                    Tracer.Trace($"Adding plugin use event, ActionId: {actionId}, Callings: {plugInsExecutionCount}" +
                                 $", Duration: {plugInsExecutionDuration}");

                    ServiceTelemetrySender.PluginUse(actionId, pluginVersion, plugInsExecutionCount, plugInsExecutionDuration);
                }
                catch (Exception ex)
                {
                    // A failure for one action is caught here, so events for the remaining actions
                    // are still sent.
                    Tracer.Error($"Failed to create plugin use event for actionId {actionId}. Exception: {ex}");
                }
            }

            // Clear dictionaries because new session was started.
            try
            {
                // All three dictionaries are cleared together, and the next period's date is taken
                // after sending rather than before.
                this.actionExecutionCounts.Clear();
                this.actionExecutionMinutes.Clear();
                this.actionLastExecuteTime.Clear();

                this.lastStartStopEventCreatedDate = DateTime.Now.Date;
            }
            catch (Exception ex)
            {
                Tracer.Error($"Failed to clear telemetry dictionaries' data. Exception: {ex}");
            }
        }
    }
}
