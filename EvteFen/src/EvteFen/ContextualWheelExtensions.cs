namespace EvteFen
{
    using System;

    /// <summary>
    /// IsSameAs treats a null on either side, or on both sides, as not the same. Otherwise it
    /// compares application, mode and adjustment names ignoring case, and ignores the command and
    /// click rate limit.
    /// </summary>
    public static class ContextualWheelExtensions
    {
        /// <summary>
        /// A null state counts as inactive. The named overload checks this first, so it never reads
        /// names from a null state.
        /// </summary>
        public static Boolean IsActive(this ContextualWheelState contextualWheelState)
            => contextualWheelState?.IsAdjustmentSet == true;

        /// <summary>
        /// Determines whether this ContextualWheel is (or is about to become) active for the specified Adjustment - AdjustmentName format (e.g. ContextualWheel_SharedRemote_997919c2-e178-4321-bf7a-9150943f5407) - or its proxy command (CommandName)
        /// </summary>
        /// <param name="contextualWheelState"></param>
        /// <param name="adjustmentName">AdjustmentName format (e.g. ContextualWheel_SharedRemote_997919c2-e178-4321-bf7a-9150943f5407)</param>
        /// <returns></returns>
        public static Boolean IsActive(this ContextualWheelState contextualWheelState, String adjustmentName)
            => contextualWheelState.IsActive() == true &&
               (contextualWheelState.AdjustmentName.EqualsNoCase(adjustmentName) || // Service Adjustment
                contextualWheelState.CommandName.EqualsNoCase(adjustmentName));     // Plugin Adjustment

        // ReSharper disable once InconsistentNaming
        public static Boolean IsSameAs(this ContextualWheelState @this, ContextualWheelState that)
            => (@this != null && that == null) == false &&
               (@this == null && that != null) == false &&
               (@this == null && that == null) == false
                   ? @this.ApplicationName.EqualsNoCase(that.ApplicationName) &&
                     @this.ModeName.EqualsNoCase(that.ModeName) &&
                     @this.AdjustmentName.EqualsNoCase(that.AdjustmentName)
                   : false;
    }
}
