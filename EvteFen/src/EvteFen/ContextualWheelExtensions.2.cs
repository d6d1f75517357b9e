/*
 * Null-tolerant checks on a wheel state: whether an adjustment is set, whether it matches a given
 * name, and whether two states point at the same application and adjustment.
 */
namespace EvteFen
{
    using System;

    public static class ContextualWheelExtensions
    {
        public static Boolean IsActive(this ContextualWheelState contextualWheelState) => contextualWheelState?.IsAdjustmentSet ?? false;

        public static Boolean IsActive(this ContextualWheelState contextualWheelState, String adjustmentName) => contextualWheelState.IsActive()
            && (adjustmentName.EqualsNoCase(contextualWheelState.AdjustmentName)
                || adjustmentName.EqualsNoCase(contextualWheelState.CommandName)
            );

        /// <summary>
        /// False if either side is null; ModeName and CommandName play no part in the comparison.
        /// </summary>
        public static Boolean IsSameAs(this ContextualWheelState @this, ContextualWheelState that) => @this != null && that != null
            && @this.ApplicationName.EqualsNoCase(that.ApplicationName)
            && @this.AdjustmentName.EqualsNoCase(that.AdjustmentName);
    }
}
