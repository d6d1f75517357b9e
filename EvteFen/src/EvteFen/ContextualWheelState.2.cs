/*
 * Holds the contextual wheel state for one application and mode: which adjustment is bound, its
 * command name, the plugin adjustment and a click rate limit. Setters are private, so values
 * change only through SetAdjustment or are set by the JSON constructor, the factories and
 * CreateCopy. SetAdjustment keeps AdjustmentName, CommandName, the plugin fields and
 * IsAdjustmentSet consistent with each other.
 */
namespace EvteFen
{
    using System;

    using Newtonsoft.Json;

    public class ContextualWheelState
    {
        public String ApplicationName
        {
            get;
            private set;
        }

        public String ModeName
        {
            get;
            private set;
        }

        public String AdjustmentName
        {
            get;
            private set;
        }
        public String PluginAdjustmentName
        {
            get;
            private set;
        }
        public ActionString PluginAdjustmentActionString
        {
            get;
            private set;
        }

        public String CommandName
        {
            get;
            private set;
        }

        public Boolean IsAdjustmentSet
        {
            get;
            private set;
        }

        public Int32 ClickRateLimit
        {
            get;
            private set;
        }
        private ContextualWheelState()
        { }
        /// <summary>
        /// Lets Newtonsoft.Json fill the private-set properties; PluginAdjustmentActionString is
        /// built from pluginAdjustmentName rather than read from JSON.
        /// </summary>
        [JsonConstructor]
        public ContextualWheelState(String applicationName, String modeName, String adjustmentName, String commandName, Boolean isAdjustmentSet, Int32 clickRateLimit, String pluginAdjustmentName)
        {
            this.ApplicationName = applicationName;
            this.ModeName = modeName;
            this.AdjustmentName = adjustmentName;
            this.CommandName = commandName;
            this.IsAdjustmentSet = isAdjustmentSet;
            this.ClickRateLimit = clickRateLimit;
            this.PluginAdjustmentName = pluginAdjustmentName;
            this.PluginAdjustmentActionString = new ActionString(pluginAdjustmentName);
        }

        public void SetAdjustment(String adjustmentName, Int32 clickRateLimit, String pluginAdjustmentName)
        {
            // A no-action name clears every adjustment field and marks the state unset, but
            // ClickRateLimit keeps its previous value.
            if (ActionString.IsNoAction(adjustmentName))
            {
                this.AdjustmentName = null;
                this.CommandName = null;
                this.PluginAdjustmentName = null;
                this.PluginAdjustmentActionString = null;

                this.IsAdjustmentSet = false;
            }
            else
            {
                this.AdjustmentName = adjustmentName;
                // CommandName is built as an action string from GenericActions.PluginName, the
                // "ContextualWheel" group and the adjustment name, so a state can be matched by
                // either name.
                this.CommandName = ActionString.ToString(GenericActions.PluginName, "ContextualWheel", adjustmentName);
                this.PluginAdjustmentName = pluginAdjustmentName;
                this.PluginAdjustmentActionString = new ActionString(pluginAdjustmentName);
                this.IsAdjustmentSet = true;
                this.ClickRateLimit = clickRateLimit;
            }
        }

        /// <summary>
        /// The private constructor and object initializer give the new state every property as it
        /// stands, including PluginAdjustmentActionString, which is not rebuilt.
        /// </summary>
        public ContextualWheelState CreateCopy() => new ContextualWheelState()
        {
            ApplicationName = this.ApplicationName,
            ModeName = this.ModeName, 
            AdjustmentName = this.AdjustmentName,
            CommandName = this.CommandName, 
            PluginAdjustmentName = this.PluginAdjustmentName, 
            PluginAdjustmentActionString = this.PluginAdjustmentActionString,
            IsAdjustmentSet = this.IsAdjustmentSet,
            ClickRateLimit = this.ClickRateLimit
        };
        
        /// <summary>
        /// Requires a non-empty application name, then calls SetAdjustment with no adjustment and a
        /// rate limit of -1.
        /// </summary>
        public static ContextualWheelState FromApplicationName(String applicationName, String modeName)
        {
            var state = new ContextualWheelState
            {
                ApplicationName = applicationName.CheckNullOrEmptyArgument(nameof(applicationName)),
                ModeName = modeName
            };

            state.SetAdjustment(null, -1, null);

            return state;
        }

        public static ContextualWheelState FromAdjustmentName(String applicationName, String modeName, String adjustmentName, Int32 clickRateLimit, String pluginAdjustmentName)
        {
            var state = new ContextualWheelState
            {
                ApplicationName = applicationName,
                ModeName = modeName
            };

            // Both names must be non-empty; applicationName is not checked here, unlike in
            // FromApplicationName.
            state.SetAdjustment(
                adjustmentName.CheckNullOrEmptyArgument(nameof(adjustmentName)),
                clickRateLimit,
                pluginAdjustmentName.CheckNullOrEmptyArgument(nameof(pluginAdjustmentName))
            );
            // Sets the rate limit even when SetAdjustment took its no-action branch, which leaves
            // ClickRateLimit untouched.
            state.ClickRateLimit = clickRateLimit;

            return state;
        }
    }
}
