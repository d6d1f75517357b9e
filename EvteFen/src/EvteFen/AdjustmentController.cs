/*
 * Turns dial-style adjustments into paced keyboard shortcut presses. UpdateParameters fills three
 * shortcut maps keyed by action name: left, right and reset. ApplyAdjustment only adds incoming
 * ticks to a capped pending count and starts a repeating timer. Each timer tick then sends one
 * left or right shortcut and moves the count one step toward zero. ApplyAdjustment and the timer
 * handler share the pending count and the last action name, and both lock on the timer object
 * because System.Timers.Timer raises Elapsed on a thread-pool thread.
 */
namespace EvteFen
{
    using Zalbevan;
    using System;
    using System.Collections.Generic;
    using System.Timers;

    //#############################################################################################
    //#############################################################################################
    //#############################################################################################
    // AdjustmentController
    //#############################################################################################
    //#############################################################################################
    //#############################################################################################

    internal class AdjustmentController : PluginDynamicAdjustment
    {
        //#######################################################################################
        // VARS
        //#######################################################################################

        private readonly DictionaryNoCase<KeyboardKey[]> m_shortcutsLeft = new DictionaryNoCase<KeyboardKey[]>();
        /// <summary>
        /// Holds the combinations sent for positive steps; the value may be null when an action
        /// supplies no right combination.
        /// </summary>
        private readonly DictionaryNoCase<KeyboardKey[]> m_shortcutsRight = new DictionaryNoCase<KeyboardKey[]>();
        /// <summary>
        /// Holds entries only for actions that have a reset combination, so RunCommand finds
        /// nothing for the others.
        /// </summary>
        private readonly DictionaryNoCase<KeyboardKey[]> m_shortcutsReset = new DictionaryNoCase<KeyboardKey[]>();
        private VirtualPluginApplication m_application;
        /// <summary>
        /// Caps the pending count in either direction; derived from the timer interval in OnLoad.
        /// </summary>
        private Int32 m_maxPendingAdjustments;
        /// <summary>
        /// Also serves as the lock object shared by ApplyAdjustment and OnAdjustmentTimerElapsed.
        /// </summary>
        private readonly Timer m_adjustTimer = new Timer();
        /// <summary>
        /// Action whose steps are being queued; null means no adjustment is in progress.
        /// </summary>
        private String m_lastAdjustmentName;
        /// <summary>
        /// Signed count of steps still to send: positive for right, negative for left.
        /// </summary>
        private Int32 m_pendingAdjustments;

        //#######################################################################################
        // CONSTRUCTORS
        //#######################################################################################

        //#############################################
        // constructor
        //#############################################

        public AdjustmentController() : base(true, DeviceType.All)
        {
            this.Name = @"DynamicAdjustment";
        }

        //#######################################################################################
        // METHODS
        //#######################################################################################

        //#############################################
        // OnLoad
        //#############################################

        protected override Boolean OnLoad()
        {
            // Falls back to default settings so the interval can still be computed when the plugin
            // has none.
            KeyboardShortcutSettings keyboardShortcutSettings = (this.Plugin.KeyboardShortcutSettings != null) ? this.Plugin.KeyboardShortcutSettings : new KeyboardShortcutSettings();
            // The interval is the time one shortcut needs plus the queue lag, e.g. 20 ms between
            // shortcuts, key-up enabled with 10 ms down-to-up, and lag 0 gives 30 ms.
            Int32 minIntervalMs = keyboardShortcutSettings.DelayBetweenShortcuts + (keyboardShortcutSettings.SendKeyUpEvent ? keyboardShortcutSettings.DelayBetweenKeyDownAndUp : 0) + this.Plugin.MinAdjustmentQueueLag;
            // Keeps the timer between 30 ms and 1 s, so the cap below ranges from 33 down to 0.
            minIntervalMs = Math.Clamp(minIntervalMs, 30, 1000);
            this.m_adjustTimer.Interval = minIntervalMs;
            this.m_adjustTimer.AutoReset = true;
            this.m_adjustTimer.Elapsed += this.OnAdjustmentTimerElapsed;
            this.m_adjustTimer.Enabled = false;
            // Limits the queue to about one second of steps, e.g. 999 / 50 ms = 19 steps, or 999 /
            // 30 ms = 33.
            this.m_maxPendingAdjustments = 999 / minIntervalMs;
            Tracer.Trace($"{this.Plugin.Name}: {keyboardShortcutSettings.DelayBetweenShortcuts}, {keyboardShortcutSettings.SendKeyUpEvent}, {keyboardShortcutSettings.DelayBetweenKeyDownAndUp}, {this.m_adjustTimer.Interval}, {this.m_maxPendingAdjustments}");
            return base.OnLoad();
        }

        //#############################################
        // OnUnload
        //#############################################

        protected override Boolean OnUnload()
        {
            // Stops the timer before detaching the handler so no further ticks send shortcuts
            // after unload.
            this.m_adjustTimer.Enabled = false;
            this.m_adjustTimer.Elapsed -= this.OnAdjustmentTimerElapsed;
            return base.OnUnload();
        }

        //#############################################
        // UpdateParameters
        //#############################################

        public void UpdateParameters(VirtualPluginApplication application, List<VirtualPluginAdjustment> actions, VirtualPluginShortcutSelector shortcutSelector)
        {
            this.m_application = application ?? throw new ArgumentNullException(nameof(application));
            // Everything is cleared first so actions that vanished from the configuration
            // disappear on reload.
            this.RemoveAllParameters();
            this.m_shortcutsLeft.Clear();
            this.m_shortcutsRight.Clear();
            this.m_shortcutsReset.Clear();
            foreach (VirtualPluginAdjustment action in actions)
            {
                // Actions not flagged for the current operating system are skipped silently and do
                // not appear in the warning or loaded count.
                if (action.OperatingSystem.HasFlag(Helpers.GetOperatingSystem()))
                {
                    if (action.TryGetAnyShortcuts(shortcutSelector, out KeyboardKeyCollection shortcutsLeft, out KeyboardKeyCollection shortcutsRight, out KeyboardKeyCollection shortcutsReset))
                    {
                        // The reset shortcut is optional; only actions with a reset combination
                        // offer a reset.
                        Boolean hasReset = shortcutsReset != null;
                        this.AddParameter(action.Name, action.DisplayName, action.GroupName).SetDescription(action.Description).SetHasReset(hasReset);
                        // Left and right entries are written even when null, so each loaded action
                        // has a key in both maps.
                        this.m_shortcutsLeft[action.Name] = shortcutsLeft?.ToArray();
                        this.m_shortcutsRight[action.Name] = shortcutsRight?.ToArray();
                        if (hasReset)
                        {
                            this.m_shortcutsReset[action.Name] = shortcutsReset?.ToArray();
                        }
                    }
                    else
                    {
                        Tracer.Warning("Ignored action <" + action.Name + "> \"" + action.DisplayName + "\" due to missing keyboard shortcuts");
                    }
                }
            }
            // Counts loaded actions by the left map against all actions, including those filtered
            // out by operating system.
            Tracer.Trace(this.m_shortcutsLeft.Count + "/" + actions.Count + " actions loaded into virtual plugin adjustment");
            // Signals the change only after the parameter list and maps are complete.
            this.ParametersChanged();
        }

        //#############################################
        // RunCommand
        //#############################################

        protected override void RunCommand(String actionParameter)
        {
            // Sends the reset combination once with a count of 1.
            this.m_application.ExecuteShortcuts(this.m_shortcutsReset, actionParameter, 1);
        }

        //#############################################
        // ApplyAdjustment
        //#############################################

        protected override void ApplyAdjustment(String actionParameter, Int32 diff)
        {
            lock (this.m_adjustTimer)
            {
                // add diff within <AdjustTimerIntervalMs> (auto-reset if command changed)
                if (!this.m_lastAdjustmentName.EqualsNoCase(actionParameter))
                {
                    this.m_lastAdjustmentName = actionParameter;
                    this.m_pendingAdjustments = diff;
                }
                else
                {
                    this.m_pendingAdjustments += diff;
                }

                // limit diff (limits rate/frequency of diffs during specified interval)
                if (Math.Abs(this.m_pendingAdjustments) > this.m_maxPendingAdjustments)
                {
                    // Clamps while keeping the direction, e.g. a cap of 19 and a pending count of
                    // -25 becomes -19.
                    this.m_pendingAdjustments = this.m_maxPendingAdjustments * Math.Sign(this.m_pendingAdjustments);
                }

                // enable repeater if pending diffs != 0
                this.m_adjustTimer.Enabled = this.m_pendingAdjustments != 0;
            }
        }

        //#############################################
        // OnAdjustmentTimerElapsed
        //#############################################

        private void OnAdjustmentTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            lock (this.m_adjustTimer)
            {
                // apply diff (positive or negative) and decrement pending diffs
                if ((this.m_lastAdjustmentName != null) && (this.m_pendingAdjustments != 0))
                {
                    // Sends exactly one step per tick, so a pending count of 3 takes three ticks.
                    Int32 diff = Math.Sign(this.m_pendingAdjustments);
                    this.m_pendingAdjustments -= diff;
                    // Positive steps use the right combination and negative ones the left.
                    this.m_application.ExecuteShortcuts((diff >= 0) ? this.m_shortcutsRight : this.m_shortcutsLeft, this.m_lastAdjustmentName, diff);
                }

                // disable repeater if pending diffs == 0
                if ((this.m_pendingAdjustments == 0) || (this.m_lastAdjustmentName == null))
                {
                    this.m_adjustTimer.Enabled = false;
                    // Clearing the name ensures the next ApplyAdjustment starts a new count
                    // instead of adding to an old one.
                    this.m_lastAdjustmentName = null;
                    this.m_pendingAdjustments = 0;
                }
            }
        }
    }
}
