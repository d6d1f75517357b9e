/*
 * Keeps at most one state per application and mode pair. Adding a state for a pair that already
 * has one replaces it.
 */
namespace EvteFen
{
    using System;

    public class ContextualWheelStateCollection
    {
        private readonly DictionaryNoCase<ContextualWheelState> states = new DictionaryNoCase<ContextualWheelState>();

        public ContextualWheelStateCollection()
        {
        }

        public void Clear()
            => this.states.Clear();

        public void AddState(ContextualWheelState state)
        {
            var key = this.GetKey(state.ApplicationName, state.ModeName);
            this.states[key] = state;
        }

        public Boolean TryGetState(String applicationName, String modeName, out ContextualWheelState state)
        {
            var key = this.GetKey(applicationName, modeName);
            return this.states.TryGetValue(key, out state);
        }

        /// <summary>
        /// Joins the two names with '*'. For example, "App" with a null mode and "App" with an
        /// empty mode both give "App*" and so share one entry.
        /// </summary>
        private String GetKey(String applicationName, String modeName)
            => $"{applicationName}*{modeName}";
    }
}
