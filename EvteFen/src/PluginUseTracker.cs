/*
 * Counts plugin action runs for each day and reports them as one plugin-use event per action.
 * IncreaseActionCounter records, for each action id, how many type-0 runs happened and in how many
 * distinct minutes any run happened. The first call on a day later than the stored date starts a
 * background flush, and Stop flushes too. A flush reports each action with its plugin version,
 * then clears all three maps and stores today's date.
 */
using System;
using System.Threading.Tasks;

using Zalbevan;
using EvteFen;

internal class PluginUseTracker : EvteFenManagerBase
{
    /// <summary>
    /// Day the current counts belong to; Start sets it, each flush resets it, and
    /// IncreaseActionCounter compares it with today.
    /// </summary>
    private DateTime _actionRunMapDate;
    /// <summary>
    /// Set while a background flush is pending, so that further calls do not start another one
    /// until it finishes.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Number of type-0 runs for each action id; keys ignore case.
    /// </summary>
    private readonly ConcurrentDictionaryNoCase<Int32> _actionRunCounterMap = new ConcurrentDictionaryNoCase<Int32>();
    /// <summary>
    /// Last minute seen for each action, coded as hour and minute.
    /// </summary>
    private readonly ConcurrentDictionaryNoCase<Int32> _actionRunHourMap = new ConcurrentDictionaryNoCase<Int32>();
    /// <summary>
    /// Number of distinct minutes with at least one run of any type.
    /// </summary>
    private readonly ConcurrentDictionaryNoCase<Int32> _actionRunHourMinuteMap = new ConcurrentDictionaryNoCase<Int32>();
    private readonly Object _actionRunMapLock = new Object();

    internal PluginUseTracker(INativeApi nativeApi, Zalbevan.EvteFen service)
        : base(nativeApi, service)
    {
    }

    /// <summary>
    /// Always returns true.
    /// </summary>
    public Boolean Start()
    {
        // Resets the plugin usage
        this._actionRunMapDate = DateTime.Now.Date;

        return true;
    }

    public void Stop()
    {
        try
        {
            this.CreatePluginUseEvents();
        }
        catch (Exception ex)
        {
            Tracer.Error($"{nameof(PluginUseTracker)}.{nameof(this.Stop)}: " + ex);
        }
    }

    public void IncreaseActionCounter(String actionId, Int32 type)
    {
        if (String.IsNullOrEmpty(actionId))
        {
            return;
        }

        var currentDate = DateTime.Now;

        // A day change makes this call flush the stored day's counts on a long-running task.
        if (!this._initialized && this._actionRunMapDate != currentDate.Date)
        {
            this._initialized = true;
            Helpers.StartNewTask(this.RunCreatePluginUseEvents, TaskCreationOptions.LongRunning);
        }

        if (type == 0)
        {
            var actionHourCount = this._actionRunCounterMap.GetValueSafe(actionId, 0);
            actionHourCount += 1;
            this._actionRunCounterMap[actionId] = actionHourCount;
        }

        // The hour goes in the high byte and the minute in the low byte: 14:05 gives 14*256+5 =
        // 3589, and since minutes never reach 256 each minute of a day gets its own code.
        var actionHour = (currentDate.Hour << 8) | currentDate.Minute;

        // A minute is counted only when it differs from the last one stored, so three runs at
        // 14:05 add one.
        if (this._actionRunHourMap.GetValueSafe(actionId, -1) != actionHour)
        {
            var actionCount = this._actionRunHourMinuteMap.GetValueSafe(actionId, 0);
            actionCount += 1;
            this._actionRunHourMinuteMap[actionId] = actionCount;
            this._actionRunHourMap[actionId] = actionHour;
        }
    }

    private void CreatePluginUseEvents()
    {
        lock (this._actionRunMapLock)
        {
            // With nothing recorded it returns at once, leaving the maps and the stored date as
            // they are.
            if (this._actionRunHourMinuteMap.Count == 0)
            {
                return;
            }

            var currentDate = this._actionRunMapDate.ToString(CmdLineSwitchesConstants.TELEMETRY_DATE_FORMAT);

            Tracer.Trace($"{nameof(PluginUseTracker)}.{nameof(this.CreatePluginUseEvents)}: PluginUseKeys='{this._actionRunHourMinuteMap.Count}'. Date '{currentDate}'");

            foreach (var pluginId in this._actionRunHourMinuteMap.Keys)
            {
                try
                {
                    // The version is null when no plugin with this id is found.
                    var version = EvteFen.PluginManager.TryGetPlugin(pluginId, out var plugin) ? plugin.Info.Version.ToString() : null;
                    var hourPluginCount = this._actionRunCounterMap.GetValueSafe(pluginId, 0);
                    var minutePluginCount = this._actionRunHourMinuteMap.GetValueSafe(pluginId, 0);

                    Tracer.Trace($"{nameof(PluginUseTracker)}.{nameof(this.CreatePluginUseEvents)}: ActionId = '{pluginId}'. Count = {hourPluginCount}. Minutes = {minutePluginCount}");

                    ServiceTelemetrySender.PluginUse(pluginId, version, hourPluginCount, minutePluginCount);
                }
                catch (Exception ex)
                {
                    // A failure for one action is logged and the loop moves on to the next.
                    Tracer.Error($"{nameof(PluginUseTracker)}.{nameof(this.CreatePluginUseEvents)}: ActionId = '{pluginId}'. Exception: " + ex);
                }
            }

            try
            {
                this._actionRunCounterMap.Clear();
                this._actionRunHourMap.Clear();
                this._actionRunHourMinuteMap.Clear();
                // Counting starts again for today once the flush is done.
                this._actionRunMapDate = DateTime.Now.Date;
            }
            catch (Exception ex)
            {
                Tracer.Error($"{nameof(PluginUseTracker)}.{nameof(this.CreatePluginUseEvents)}: " + ex);
            }
        }
    }

    private void RunCreatePluginUseEvents()
    {
        try
        {
            this.CreatePluginUseEvents();
        }
        catch (Exception ex)
        {
            Tracer.Trace($"{nameof(PluginUseTracker)}.{nameof(this.RunCreatePluginUseEvents)}: " + ex);
        }
        finally
        {
            // This is reset in finally, so a later day change can start a new flush even after an
            // error.
            this._initialized = false;
        }
    }
}
