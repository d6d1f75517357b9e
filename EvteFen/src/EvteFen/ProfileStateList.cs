/*
 * Keeps profile states in a dictionary keyed by application name and mode name joined with a
 * colon, so each pair holds at most one state. Add overwrites any existing entry with the same
 * key. Remove works either by state or by name pair, and enumeration yields the stored states.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class ProfileStateList : IEnumerable<ProfileState>
    {
        private readonly DictionaryNoCase<ProfileState> states = new DictionaryNoCase<ProfileState>();

        public Boolean TryGetValue(String applicationName, String modeName, out ProfileState profileState)
        {
            var stateName = GetProfileStateName(applicationName, modeName);
            return this.states.TryGetValue(stateName, out profileState);
        }

        public void Add(ProfileState profileState)
        {
            var stateName = GetProfileStateName(profileState);
            this.states[stateName] = profileState;
        }

        public Boolean Remove(ProfileState profileState)
        {
            var stateName = GetProfileStateName(profileState);
            return this.states.Remove(stateName);
        }

        public Boolean Remove(String applicationName, String modeName)
        {
            var stateName = GetProfileStateName(applicationName, modeName);
            return this.states.Remove(stateName);
        }

        public void Clear()
        {
            this.states.Clear();
        }

        /// <summary>
        /// Example: application "Editor" and mode "Default" give the key "Editor:Default".
        /// </summary>
        private String GetProfileStateName(String applicationName, String modeName)
        {
            return applicationName + ":" + modeName;
        }

        /// <summary>
        /// Reads Application.Name, so Add and Remove need a state whose Application is set.
        /// </summary>
        private String GetProfileStateName(ProfileState profileState)
        {
            return this.GetProfileStateName(profileState.Application.Name, profileState.ModeName);
        }

        public IEnumerator<ProfileState> GetEnumerator() => this.states.Values.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.states.Values.GetEnumerator();
    }
}
