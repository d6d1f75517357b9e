/*
 * Holds the contextual wheel state for one application and mode: the adjustment that is set, a
 * plugin command name derived from it, the plugin adjustment and its parsed ActionString, and a
 * click rate limit. A state comes from the JSON constructor or from one of the two factories,
 * which start from the private constructor and then call SetAdjustment. After creation,
 * SetAdjustment is the only way these fields change. CreateCopy gives a separate object that still
 * shares its ActionString instance.
 */
namespace EvteFen
{
    using System;

    using Newtonsoft.Json;

    public class ContextualWheelState
    {
        public String ApplicationName { get; private set; }
        public String ModeName { get; private set; }
        public String AdjustmentName { get; private set; }
        public String PluginAdjustmentName { get; private set; }
        public ActionString PluginAdjustmentActionString { get; private set; }
        public String CommandName { get; private set; }

        /// <summary>
        /// SetAdjustment sets this to match whether a real adjustment name was given. The JSON
        /// constructor takes the value as is, without checking the names.
        /// </summary>
        public Boolean IsAdjustmentSet { get; private set; }

        // Click rate limit
        public Int32 ClickRateLimit { get; private set; }

        private ContextualWheelState()
        {
        }

        [JsonConstructor]
        public ContextualWheelState(
            String applicationName, String modeName, String adjustmentName, String commandName, Boolean isAdjustmentSet, Int32 clickRateLimit, String pluginAdjustmentName)
        {
            this.ApplicationName = applicationName;
            this.ModeName = modeName;
            this.AdjustmentName = adjustmentName;
            this.CommandName = commandName;
            this.PluginAdjustmentName = pluginAdjustmentName;
            // An ActionString is built here even when pluginAdjustmentName is null, whereas the
            // clear path in SetAdjustment stores null instead.
            this.PluginAdjustmentActionString = new ActionString(pluginAdjustmentName);

            this.IsAdjustmentSet = isAdjustmentSet;
            this.ClickRateLimit = clickRateLimit;
        }

        public void SetAdjustment(String adjustmentName, Int32 clickRateLimit, String pluginAdjustmentName)
        {
            // Clear adjustment?
            if (ActionString.IsNoAction(adjustmentName))
            {
                this.AdjustmentName = null;
                this.CommandName = null;
                this.PluginAdjustmentName = null;
                this.PluginAdjustmentActionString = null;

                this.IsAdjustmentSet = false;

                return;
            }

            this.AdjustmentName = adjustmentName;
            // The command name wraps the adjustment name in a plugin action string for
            // ContextualWheel.AdjustmentCommandName. That lets IsActive match a plugin adjustment
            // by either name.
            this.CommandName = ActionString.ToString(GenericActions.PluginName, ContextualWheel.AdjustmentCommandName, adjustmentName);
            this.ClickRateLimit = clickRateLimit;
            this.PluginAdjustmentName = pluginAdjustmentName;
            this.PluginAdjustmentActionString = new ActionString(pluginAdjustmentName);

            this.IsAdjustmentSet = true;
        }

        /// <summary>
        /// Copies field by field, so PluginAdjustmentActionString refers to the same object in the
        /// original and the copy.
        /// </summary>
        public ContextualWheelState CreateCopy()
            => new ContextualWheelState
            {
                ApplicationName = this.ApplicationName,
                ModeName = this.ModeName,
                AdjustmentName = this.AdjustmentName,
                CommandName = this.CommandName,
                PluginAdjustmentName = this.PluginAdjustmentName,
                PluginAdjustmentActionString = this.PluginAdjustmentActionString,
                IsAdjustmentSet = this.IsAdjustmentSet,
                ClickRateLimit = this.ClickRateLimit,
            };

        public static ContextualWheelState FromApplicationName(String applicationName, String modeName)
        {
            var state = new ContextualWheelState
            {
                ApplicationName = applicationName.CheckNullOrEmptyArgument(nameof(applicationName)),
                ModeName = modeName, // May be null
            };

            // Resets the adjustment fields through SetAdjustment with a null name. ApplicationName
            // must be non-empty, checked just above.
            state.SetAdjustment(null, -1, null);
            return state;
        }

        public static ContextualWheelState FromAdjustmentName(
            String applicationName, String modeName, String adjustmentName, Int32 clickRateLimit, String pluginAdjustmentName)
        {
            // Prepare the minimum the actions require
            var state = new ContextualWheelState
            {
                ApplicationName = applicationName,
                ModeName = modeName,
            };

            // Apply the required adjustment state
            state.SetAdjustment(
                             adjustmentName.CheckNullOrEmptyArgument(nameof(adjustmentName)),
                             clickRateLimit,
                             pluginAdjustmentName.CheckNullOrEmptyArgument(nameof(pluginAdjustmentName)));

            // Update properties
            state.ClickRateLimit = clickRateLimit;

            return state;
        }
    }
}
