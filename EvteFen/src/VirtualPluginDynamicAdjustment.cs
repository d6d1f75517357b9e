using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using Zalbevan;
using EvteFen;
using Timer = System.Timers.Timer;

/// <summary>
/// Queues dial steps for one parameter at a time and sends them one shortcut per timer tick, so
/// keys are never sent faster than the configured delays allow.
/// </summary>
internal class VirtualPluginDynamicAdjustment : PluginDynamicAdjustment
{
    #region Private Fields

    /// <summary>
    /// The dictionary of of shortcuts for positive adjustment.
    /// </summary>
    private readonly DictionaryNoCase<KeyboardKey[]> _positiveShortcuts = new DictionaryNoCase<KeyboardKey[]>();

    /// <summary>
    /// The dictionary of of shortcuts for negative adjustment.
    /// </summary>
    private readonly DictionaryNoCase<KeyboardKey[]> _negativeShortcuts = new DictionaryNoCase<KeyboardKey[]>();

    /// <summary>
    /// The dictionary of of shortcuts for reset adjustment.
    /// </summary>
    private readonly DictionaryNoCase<KeyboardKey[]> _resetShortcuts = new DictionaryNoCase<KeyboardKey[]>();

    private VirtualPluginApplication _clientApplication;
    private Int32 _maxAdjustmentAmount;

    // Adjustments
    private readonly Timer _adjustmentTimer = new Timer();

    private String _lastActionParameter;
    private Int32 _currentDifferenceAmount;

    #endregion Private Fields

    #region Constructors

    public VirtualPluginDynamicAdjustment()
        : base(true)
    {
        this.Name = "Dynamic Adjustment";
    }

    #endregion Constructors

    #region Protected and private methods

    protected override Boolean OnLoad()
    {
        var keyboardShortcutSettings = this.Plugin.KeyboardShortcutSettings ?? new KeyboardShortcutSettings();
        var intervalMs = keyboardShortcutSettings.DelayBetweenShortcuts +
                         (keyboardShortcutSettings.SendKeyUpEvent
                             ? keyboardShortcutSettings.DelayBetweenKeyDownAndUp
                             : 0) + this.Plugin.MinAdjustmentQueueLag;

        // The lower bound also keeps the divisor below non-zero. For example, 100 + 50 + 100 = 250
        // ms is raised to 300, giving 4000 / 300 = 13 queued steps at most.
        intervalMs = Math.Clamp(intervalMs, 300, 2000);            

        this._adjustmentTimer.Interval = intervalMs;
        // The timer keeps firing until the elapsed handler disables it once nothing is pending.
        this._adjustmentTimer.AutoReset = true;
        this._adjustmentTimer.Elapsed += this.OnAdjustmentTimerElapsed;
        // The timer only starts when ApplyAdjustment has queued a non-zero amount.
        this._adjustmentTimer.Enabled = false;

        // Calculate the maximum adjustment amount that can be done while the timer is on over a 4 second span
        // This accounts for the fact that some dynamic adjustments, like brush size, can adjust by 10s or more
        // and it may take perhaps 2 seconds to get back down to the minimum once the mouse wheel or rotary
        // encoder is released.
        this._maxAdjustmentAmount = 4000 / intervalMs;

        Tracer.Trace(
            $"{this.Plugin.Name} adjustment timing (DelayBetweenShortcuts, SendKeyUpEvent, DelayBetweenKeyDownAndUp, interval, max adjustment): " +
            $"{keyboardShortcutSettings.DelayBetweenShortcuts}, " +
            $"{keyboardShortcutSettings.SendKeyUpEvent}, " +
            $"{keyboardShortcutSettings.DelayBetweenKeyDownAndUp}, " +
            $"{this._adjustmentTimer.Interval}, " +
            $"{this._maxAdjustmentAmount}");

        return base.OnLoad();
    }

    protected override Boolean OnUnload()
    {
        this._adjustmentTimer.Enabled = false;
        this._adjustmentTimer.Elapsed -= this.OnAdjustmentTimerElapsed;

        return base.OnUnload();
    }

    public void UpdateParameters(VirtualPluginApplication clientApplication, List<VirtualPluginAdjustment> adjustments, VirtualPluginShortcutSelector virtualPluginShortcutSelector)
    {
        // This throws before anything is cleared, so a bad call keeps the previous parameters and
        // shortcuts.
        this._clientApplication = clientApplication ?? throw new ArgumentNullException(nameof(clientApplication));

        // Remove all of the parameters and re-add them.
        this.RemoveAllParameters();
        this._negativeShortcuts.Clear();
        this._positiveShortcuts.Clear();
        this._resetShortcuts.Clear();

        foreach (var adjustment in adjustments)
        {
            // Adjustments for another operating system are skipped without a warning.
            if (adjustment.OperatingSystem.HasFlag(Helpers.GetOperatingSystem()))
            {
                // First try to find both positive and negative shortcuts.
                if (adjustment.TryGetAnyShortcuts(
                        virtualPluginShortcutSelector,
                        out var negativeShortcuts,
                        out var positiveShortcuts,
                        out var resetShortcuts))
                {
                    // SetHasReset follows whether a reset list was found, so reset is only offered
                    // where _resetShortcuts has an entry.
                    var hasReset = resetShortcuts != null;

                    this.AddParameter(adjustment.Name, adjustment.DisplayName, adjustment.GroupName)
                        .SetDescription(adjustment.Description)
                        .SetHasReset(hasReset);

                    // Add positive and negative adjustments for this shortcut.
                    this._positiveShortcuts[adjustment.Name] = positiveShortcuts?.ToArray();
                    this._negativeShortcuts[adjustment.Name] = negativeShortcuts?.ToArray();
                    if (hasReset)
                    {
                        this._resetShortcuts[adjustment.Name] = resetShortcuts?.ToArray();
                    }
                }
                else
                {
                    Tracer.Warning($"Dynamic adjustment: {adjustment.Name}, name: {adjustment.DisplayName}, skipped because it has no plus or minus shortcuts.");
                }
            }
        }

        // The positive table gets exactly one entry per added parameter, so its count is the
        // number added.
        Tracer.Trace($"{this._positiveShortcuts.Count} dynamic adjustments added out of {adjustments.Count}.");

        // Raised only after all three tables are filled, so listeners never see a parameter
        // without its shortcuts.
        this.ParametersChanged();
    }

    #endregion Private methods

    /// <summary>
    /// A press sends the parameter's reset shortcut once. It does nothing if the parameter has no
    /// reset entry.
    /// </summary>
    protected override void RunCommand(String actionParameter)
    {
        this._clientApplication.ExecuteShortcuts(
            this._resetShortcuts,
            actionParameter,
            1);
    }

    /// <summary>
    /// Steps add up while the same parameter keeps turning. Switching to another parameter drops
    /// any pending steps of the previous one. For example, +3 then -1 leaves 2 pending, and a
    /// following +1 on another parameter leaves just 1 for that one.
    /// </summary>
    protected override void ApplyAdjustment(String actionParameter, Int32 difference)
    {
        // The same lock is taken by the elapsed handler, which runs on a thread-pool thread.
        lock (this._adjustmentTimer)
        {
            if (this._lastActionParameter.EqualsNoCase(actionParameter))
            {
                this._currentDifferenceAmount += difference;
            }
            else
            {
                this._lastActionParameter = actionParameter;
                this._currentDifferenceAmount = difference;
            }

            // Clamp the adjustment to make sure the timer can expire.
            if (Math.Abs(this._currentDifferenceAmount) > this._maxAdjustmentAmount)
            {
                // For example, with a maximum of 13, a pending +20 becomes +13 and -20 becomes
                // -13.
                this._currentDifferenceAmount = this._maxAdjustmentAmount * Math.Sign(this._currentDifferenceAmount);
            }

            // Turning back and forth to a net of zero stops the timer, and the next tick does not
            // fire to send anything.
            this._adjustmentTimer.Enabled = this._currentDifferenceAmount != 0;
        }
    }

    /// <summary>
    /// Each tick sends one step and moves the pending amount one toward zero.
    /// </summary>
    private void OnAdjustmentTimerElapsed(Object sender, ElapsedEventArgs e)
    {
        Int32 sign;
        lock (this._adjustmentTimer)
        {
            if (this._lastActionParameter != null)
            {
                if (this._currentDifferenceAmount != 0)
                {
                    sign = Math.Sign(this._currentDifferenceAmount);
                    this._currentDifferenceAmount -= sign;

                    // Read the dictionary inside the lock since these values are entirely mutable
                    var shortcuts = sign >= 0
                        ? this._positiveShortcuts
                        : this._negativeShortcuts;

                    // Sending happens under the lock, so new dial input waits until this step's
                    // keys have gone out. The sign is ±1, so one shortcut is sent per tick.
                    this._clientApplication.ExecuteShortcuts(
                        shortcuts,
                        this._lastActionParameter,
                        sign);
                }
            }

            // Clearing the parameter means the next turn starts a fresh count, even on the same
            // parameter.
            if (this._currentDifferenceAmount == 0 || this._lastActionParameter == null)
            {
                // Nothing left to send; stop the timer and reset the state.
                this._adjustmentTimer.Enabled = false;
                this._lastActionParameter = null;
                this._currentDifferenceAmount = 0;
            }
        }
    }
}
