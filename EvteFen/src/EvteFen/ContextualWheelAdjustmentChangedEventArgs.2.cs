/*
 * Gathers the adjustment and command names of the old and new contextual wheel states into one
 * list that the event handlers receive.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class ContextualWheelAdjustmentChangedEventArgs : EventArgs
    {
        private readonly List<String> actionNames = new List<String>();

        public List<String> ActionNames => this.actionNames;

        public ContextualWheelAdjustmentChangedEventArgs(ContextualWheelState oldState, ContextualWheelState newState)
        {
            // Skips null or empty names and any name ContainsNoCase already finds in the list, so
            // a name shared by both states appears once.
            void AddActionName(String name)
            {
                if (!String.IsNullOrEmpty(name) && !this.ActionNames.ContainsNoCase(name))
                {
                    this.ActionNames.Add(name);
                }
            }

            // The order is old adjustment, old command, new adjustment, new command, and a null
            // state adds nothing.
            AddActionName(oldState?.AdjustmentName);
            AddActionName(oldState?.CommandName);
            AddActionName(newState?.AdjustmentName);
            AddActionName(newState?.CommandName);
        }
    }
}
