/*
 * Stores one ContextualWheelState for each application and mode pair and looks it up by a combined
 * string key.
 */
namespace EvteFen
{
    using System;

    public class ContextualWheelStateCollection
    {
        private readonly DictionaryNoCase<ContextualWheelState> collection = new DictionaryNoCase<ContextualWheelState>();

        public void Clear()
        {
            this.collection.Clear();
        }

        public void AddState(ContextualWheelState state)
        {
            var key = GetKey(state.ApplicationName, state.ModeName);
            // An existing state under the same key is replaced.
            this.collection[key] = state;
        }

        public Boolean TryGetState(String applicationName, String modeName, out ContextualWheelState state)
        {
            var key = GetKey(applicationName, modeName);
            return this.collection.TryGetValue(key, out state);
        }

        /// <summary>
        /// Example: application "App" and mode "Edit" give the key "App;Edit"; a null mode gives
        /// "App;".
        /// </summary>
        private String GetKey(String applicationName, String modeName) => applicationName + ";" + modeName;
    }
}
