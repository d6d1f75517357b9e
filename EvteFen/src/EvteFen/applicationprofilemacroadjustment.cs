/*
 * Adjustment macro that carries action lists for before, left, right and reset, plus a click rate
 * limit.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class ApplicationProfileMacroAdjustment : ApplicationProfileMacro
    {
        public List<String> ActionsBefore { get; set; }

        public List<String> ActionsLeft { get; set; }

        public List<String> ActionsRight { get; set; }

        public List<String> ActionsReset { get; set; }

        public Int32 ClickRateLimit { get; set; }

        public ApplicationProfileMacroAdjustment()
        {
            this.ActionsBefore = new List<String>();
            this.ActionsLeft = new List<String>();
            this.ActionsRight = new List<String>();
            this.ActionsReset = new List<String>();
            // Defaults to 250 when it is not set later.
            this.ClickRateLimit = 250;
            // Clearing IsCommand makes GetActionName use the adjustment prefix for this macro.
            this.IsCommand = false;
        }
    }
}
