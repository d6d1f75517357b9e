/*
 * Tracks one application in one mode: its profile, the profile's layout, the selected layout mode,
 * and a cursor per multi-command macro that picks which of its states is current. Subclasses hook
 * into Start, Stop and OnReplaceApplicationProfile. The increment method moves a macro's cursor
 * with wrap-around. The two TryGet overloads read the state the cursor points at, starting either
 * from a macro or from an action string.
 */
namespace EvteFen
{
    using System;
    using EvteFen = global::Zalbevan.EvteFen;

    public abstract class ProfileState
    {
        private readonly SupportedApplication application;
        private readonly String modeName;
        private ApplicationProfile profile;
        private EvteFen evteFen;
        private ProfileLayout layout;
        private ProfileLayoutMode layoutMode;

        public SupportedApplication Application => this.application;
        public String ModeName => this.modeName;
        public ApplicationProfile Profile { get => this.profile; private set => this.profile = value; }
        protected EvteFen EvteFen { get => this.evteFen; private set => this.evteFen = value; }
        public ProfileLayout Layout { get => this.layout; private set => this.layout = value; }
        public ProfileLayoutMode LayoutMode { get => this.layoutMode; private set => this.layoutMode = value; }

        /// <summary>
        /// Current state index per macro name; a missing entry counts as 0.
        /// </summary>
        private readonly DictionaryNoCase<Int32> macroMultiCommandStateIndices = new DictionaryNoCase<Int32>();

        public ProfileState(EvteFen evteFen, SupportedApplication application, String modeName, ApplicationProfile profile, ProfileLayoutMode layoutMode)
        {
            this.EvteFen = evteFen;
            this.application = application;
            this.modeName = modeName;
            this.Profile = profile;
            // Layout is null when no profile is given; LayoutMode is kept as passed, not derived
            // from the profile.
            this.Layout = profile?.Layout;
            this.LayoutMode = layoutMode;
        }

        public Boolean IsSameMode(String modeName) => this.LayoutMode.ModeName.EqualsNoCase(modeName);

        public virtual void Start()
        { }

        public virtual void Stop()
        { }

        public void IncrementGetMacroMultiCommandStateIndex(ApplicationProfileMacroMultiCommand macro)
        {
            // Example: with 3 states, a stored index of 2 gives 3, which wraps to 0; a macro not
            // yet stored goes from 0 to 1.
            var index = this.macroMultiCommandStateIndices.GetValueSafe(macro.Name, 0) + 1;
            if (index >= macro.States.Count)
            {
                index = 0;
            }

            this.macroMultiCommandStateIndices[macro.Name] = index;
        }

        public bool TryGetMacroMultiCommandState(ApplicationProfileMacroMultiCommand macro, out ApplicationProfileMacroMultiCommandState state)
        {
            var index = this.macroMultiCommandStateIndices.GetValueSafe(macro.Name, 0);
            if (index >= macro.States.Count)
            {
                index = 0;
            }

            state = index < macro.States.Count ? macro.States[index] : null;

            return state != null;
        }

        public Boolean TryGetMacroMultiCommandState(String actionName, out ApplicationProfileMacroMultiCommandState state)
        {
            state = null;

            var actionString = new ActionString(actionName);
            // Only generic-plugin macroCommand actions are resolved; the action parameter is
            // looked up as a macro name in the profile.
            if (actionString.PluginName.EqualsNoCase(CommonStrings.GenericPluginName) &&
                actionString.ActionName.EqualsNoCase("macroCommand"))
            {
                // A macro that is not a multi-command macro casts to null, and the method returns
                // false.
                var multiCommand = this.Profile.GetMacroCommand(actionString.ActionParameter) as ApplicationProfileMacroMultiCommand;
                if (multiCommand != null)
                {
                    return this.TryGetMacroMultiCommandState(multiCommand, out state);
                }
            }

            return false;
        }

        public void ReplaceApplicationProfile(ApplicationProfile applicationProfile)
        {
            this.Profile = applicationProfile;
            this.Layout = applicationProfile.Layout;
            // The mode is looked up again by the stored mode name so that it comes from the new
            // layout; the hook runs only after all three fields are set.
            this.LayoutMode = this.Layout.GetLayoutMode(this.ModeName);

            OnReplaceApplicationProfile();
        }

        protected virtual void OnReplaceApplicationProfile()
        { }
    }
}
