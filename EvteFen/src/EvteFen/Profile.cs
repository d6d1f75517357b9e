/*
 * Per-application, per-mode profile state and a keyed collection of such states. ProfileState ties
 * a supported application and mode name to the current ApplicationProfile, its layout and its
 * layout mode, and remembers which state of each multi-command macro is selected, keyed by macro
 * name. Subclasses hook in through Start, Stop and OnReplaceApplicationProfile. ProfileStateList
 * files each state under the application name and mode name joined with a plus sign.
 */
namespace EvteFen {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using EvteFen = global::Zalbevan.EvteFen;

    #region ProfileState

    public abstract class ProfileState {
        private readonly SupportedApplication application;
        
        private readonly String modeName;
        /// <summary>
        /// Current state index of each multi-command macro, keyed by macro name; reads pass 0 as
        /// the default for a macro with no entry.
        /// </summary>
        private readonly DictionaryNoCase<Int32> macroStates = new DictionaryNoCase<Int32>();

        private ApplicationProfile profile;

        /// <summary>
        /// The alias makes EvteFen in this file mean global::Zalbevan.EvteFen rather than this
        /// namespace.
        /// </summary>
        private EvteFen evteFen;

        private ProfileLayout layout;

        private ProfileLayoutMode layoutMode;

        public SupportedApplication Application {
            get { return this.application; }
        }

        public String ModeName {
            get { return this.modeName; }
        }

        public ApplicationProfile Profile {
            get { return this.profile; }
            private set { this.profile = value; }
        }

        protected EvteFen EvteFen {
            get { return this.evteFen; }
            private set { this.evteFen = value; }
        }

        public ProfileLayout Layout {
            get { return this.layout; }
            private set { this.layout = value; }
        }

        public ProfileLayoutMode LayoutMode {
            get { return this.layoutMode; }
            private set { this.layoutMode = value; }
        }

        /// <summary>
        /// Layout is read with a null-conditional, so a null profile yields a null Layout; the
        /// layout mode comes in as an argument instead of being looked up by mode name.
        /// </summary>
        public ProfileState(EvteFen evteFen, SupportedApplication application, String modeName, ApplicationProfile profile, ProfileLayoutMode layoutMode) {
            this.EvteFen = evteFen;
            this.application = application;
            this.modeName = modeName;
            this.Profile = profile;
            this.Layout = profile?.Layout;
            this.LayoutMode = layoutMode;
        }

        /// <summary>
        /// Compares against the layout mode's name, not the stored ModeName field that
        /// ReplaceApplicationProfile uses for its lookup.
        /// </summary>
        public Boolean IsSameMode(String modeName) {
            return this.LayoutMode.ModeName.EqualsNoCase(modeName);
        }

        public virtual void Start() {
        }

        public virtual void Stop() {
        }

        /// <summary>
        /// Advances the stored index and wraps it: with three states, 0 becomes 1 and 2 becomes 3,
        /// which wraps to 0; a macro with no entry starts from 0 and is stored as 1. With no states
        /// the index is stored as 0.
        /// </summary>
        public void IncrementGetMacroMultiCommandStateIndex(ApplicationProfileMacroMultiCommand macro) {
            var index = this.macroStates.GetValueSafe(macro.Name, 0) + 1;

            if (index >= macro.States.Count) {
                index = 0;
            }

            this.macroStates[macro.Name] = index;
        }

        public Boolean TryGetMacroMultiCommandState(ApplicationProfileMacroMultiCommand macro, out ApplicationProfileMacroMultiCommandState state) {
            var index = this.macroStates.GetValueSafe(macro.Name, 0);

            // A stored index can be past the end of the current list, for example after the
            // macro's states change, so reading falls back to the first state.
            if (index >= macro.States.Count) {
                index = 0;
            }

            // An empty state list leaves state null, and the method then returns false.
            state = index < macro.States.Count ? macro.States[index] : null;

            return state != null;
        }

        /// <summary>
        /// Only ActivateMacro actions of the generic plugin are resolved; the action parameter
        /// names the macro, and the as-cast gives null for a macro that isn't multi-command, so the
        /// method returns false.
        /// </summary>
        public Boolean TryGetMacroMultiCommandState(String actionName, out ApplicationProfileMacroMultiCommandState state) {
            state = null;

            var action = new ActionString(actionName);

            if (action.ActionName.EqualsNoCase(ActionNames.ActivateMacro) && action.PluginName.EqualsNoCase(CommonStrings.GenericPluginName)) {
                var command = this.Profile.GetMacroCommand(action.ActionParameter) as ApplicationProfileMacroMultiCommand;

                if (command is not null) {
                    return this.TryGetMacroMultiCommandState(command, out state);
                }
            }

            return false;
        }

        /// <summary>
        /// Layout has to be set before the layout mode is looked up by the stored mode name, and
        /// the hook runs last so subclasses see the new profile, layout and mode together.
        /// </summary>
        public void ReplaceApplicationProfile(ApplicationProfile applicationProfile) {
            this.Profile = applicationProfile;
            this.Layout = applicationProfile.Layout;
            this.LayoutMode = this.Layout.GetLayoutMode(this.ModeName);

            this.OnReplaceApplicationProfile();
        }

        protected virtual void OnReplaceApplicationProfile() {
        }
    }

    #endregion

    #region ProfileStateList

    public class ProfileStateList : IEnumerable<ProfileState> {
        private readonly DictionaryNoCase<ProfileState> states = new DictionaryNoCase<ProfileState>();

        public Boolean TryGetValue(String applicationName, String modeName, out ProfileState profileState) {
            var profileStateName = this.GetProfileStateName(applicationName, modeName);

            return this.states.TryGetValue(profileStateName, out profileState);
        }

        /// <summary>
        /// Overwrites any state already filed under the same application and mode key.
        /// </summary>
        public void Add(ProfileState profileState) {
            var profileStateName = this.GetProfileStateName(profileState);

            this.states[profileStateName] = profileState;
        }

        public Boolean Remove(ProfileState profileState) {
            var profileStateName = this.GetProfileStateName(profileState);

            return this.states.Remove(profileStateName);
        }

        public Boolean Remove(String applicationName, String modeName) {
            var profileStateName = this.GetProfileStateName(applicationName, modeName);

            return this.states.Remove(profileStateName);
        }

        public void Clear() {
        }

        /// <summary>
        /// For application "Editor" and mode "Default" the key is "Editor+Default".
        /// </summary>
        private String GetProfileStateName(String applicationName, String modeName) {
            return applicationName + "+" + modeName;
        }

        private String GetProfileStateName(ProfileState profileState) {
            return this.GetProfileStateName(profileState.Application.Name, profileState.ModeName);
        }

        /// <summary>
        /// Enumerates the stored states, not their keys.
        /// </summary>
        public IEnumerator<ProfileState> GetEnumerator() {
            return this.states.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return this.states.Values.GetEnumerator();
        }
    }

    #endregion
}
