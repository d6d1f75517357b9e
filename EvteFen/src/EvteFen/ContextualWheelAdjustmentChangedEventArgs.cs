/*
 * Gathers the distinct, non-empty adjustment and command names from an old and a new contextual
 * wheel state into one list, so a listener sees every action the change touches. Either state may
 * be null. Names are added in the order old adjustment, old command, new adjustment, new command,
 * and only the first occurrence of each name is kept.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class ContextualWheelAdjustmentChangedEventArgs : EventArgs
    {
        public List<String> ActionNames
            => this.actionNames;

        private readonly List<String> actionNames = new List<String>();

        public ContextualWheelAdjustmentChangedEventArgs(ContextualWheelState oldState, ContextualWheelState newState)
        {
            // A null state reaches this helper as a null name through the ?. calls. Null or empty
            // names are dropped, and a name already present, as ContainsNoCase judges it, is
            // skipped.
            void AddActionName(String name)
            {
                // Proceed only if there's a name
                if (String.IsNullOrEmpty(name))
                {
                    return;
                }

                // Only add it once
                if (!this.ActionNames.ContainsNoCase(name))
                {
                    this.ActionNames.Add(name);
                }
            }

            // Add the old and the new state (adjustment & [plugin/service] command) AdjustmentName
            AddActionName(oldState?.AdjustmentName);
            AddActionName(oldState?.CommandName);
            AddActionName(newState?.AdjustmentName);
            AddActionName(newState?.CommandName);
        }
    }
}
