/*
 * Answers control and action lookups for whichever page of a ProfileLayoutMode30 CurrentPageIndex
 * selects, starting on page 0 with PageCount 1. Each method first resolves that page through
 * TryGetPage and then delegates to the matching ProfileLayoutPage30 method. When the page is
 * absent, it returns false or an empty sequence.
 */
namespace EvteFen.Devices.Zalbevan3Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    public class ProfileState30 : ProfileState
    {
        private readonly ProfileLayoutMode30 _profileLayoutMode30;
        
        public Int32 CurrentPageIndex { get; private set; }
        
        public Int32 PageCount { get; private set; } = 1;

        public ProfileState30(EvteFen evteFen, SupportedApplication application, String modeName, ApplicationProfile profile, ProfileLayoutMode layoutMode) : base(evteFen, application, modeName, profile, layoutMode)
        {
            // The as cast leaves this field null when layoutMode is not a ProfileLayoutMode30, and
            // every lookup below dereferences it, so callers must pass that type.
            this._profileLayoutMode30 = layoutMode as ProfileLayoutMode30;
        }
        
        public Boolean TryGetPressActionName(Int32 controlId, out String actionName)
        {
            // Assigned first because the && chain may stop before the page sets it. The final
            // empty check turns the page's unconditional true into false when no press name is
            // stored.
            actionName = null;

            return this._profileLayoutMode30.TryGetPage(this.CurrentPageIndex, out var page) && page.TryGetPressActionName(controlId, out actionName) && String.IsNullOrEmpty(actionName) == false;
        }

        public Boolean TryGetRotateActionName(Int32 controlId, out String actionName)
        {
            actionName = null;

            return this._profileLayoutMode30.TryGetPage(this.CurrentPageIndex, out var page) && page.TryGetRotateActionName(controlId, out actionName) && String.IsNullOrEmpty(actionName) == false;
        }

        public IEnumerable<ProfileLayoutControl30> EnumerateControls()
        {
            return this._profileLayoutMode30.TryGetPage(this.CurrentPageIndex, out var page) == false ? Enumerable.Empty<ProfileLayoutControl30>() : page.EnumerateControls();
        }

        public Boolean TryGetControl(Int32 controlId, out ProfileLayoutControl30 control)
        {
            control = null;
            
            return this._profileLayoutMode30.TryGetPage(this.CurrentPageIndex, out var page) && page.TryGetControl(controlId, out control);
        }
        
        public Boolean TryGetControlWithAction(String actionName, Boolean affectsAllParameters, out ProfileLayoutControl30 control)
        {
            
            control = null;
            
            return this._profileLayoutMode30.TryGetPage(this.CurrentPageIndex, out var page) && page.TryGetControlWithAction(actionName, affectsAllParameters, out control);
        }
    }
}
