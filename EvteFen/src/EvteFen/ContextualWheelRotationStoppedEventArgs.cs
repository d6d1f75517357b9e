/*
 * Carries the adjustment name and command name for a wheel whose rotation stopped. Both are stored
 * as given, null included, and cannot change after construction.
 */
namespace EvteFen
{
    using System;

    public class ContextualWheelRotationStoppedEventArgs : EventArgs
    {
        private readonly String adjustmentName;
        public String AdjustmentName
            => this.adjustmentName;

        private readonly String commandName;
        public String CommandName
            => this.commandName;

        public ContextualWheelRotationStoppedEventArgs(String adjustmentName, String commandName)
        {
            this.adjustmentName = adjustmentName;
            this.commandName = commandName;
        }
    }
}
