/*
 * Immutable event data holding the adjustment and command names for a wheel whose rotation
 * stopped; both are stored as given, null included.
 */
namespace EvteFen
{
    using System;

    public class ContextualWheelRotationStoppedEventArgs : EventArgs
    {
        private readonly String adjustmentName;
        private readonly String commandName;

        public String AdjustmentName => this.adjustmentName;
        public String CommandName => this.commandName;

        public ContextualWheelRotationStoppedEventArgs(String adjustmentName, String commandName)
        {
            this.adjustmentName = adjustmentName;
            this.commandName = commandName;
        }
    }
}
