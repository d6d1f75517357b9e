/*
 * Holds an adjustment from the plugin's definition file, with three per-language shortcut maps:
 * turning left, turning right and resetting. All three are read and written by Newtonsoft.Json
 * through their JsonProperty attributes. Lookups, validation and blocking pass these maps to
 * helpers on VirtualPluginAction. A lookup succeeds only when both the left and right shortcuts
 * are found, while the reset shortcut is optional.
 */
namespace EvteFen
{
    using System;
    using System.Linq;

    using Newtonsoft.Json;

    public class VirtualPluginAdjustment : VirtualPluginAction
    {
        public override String FullName => CombinedString.GetString("Adjustment.", this.Name);

        /// <summary>
        /// Each map is keyed case-insensitively by language code, and a "*" prefix marks the
        /// secondary operating system's variant that VirtualPluginShortcutSelector looks up.
        /// </summary>
        [JsonProperty]
        public DictionaryNoCase<String> ShortcutsLeft { get; private set; }

        [JsonProperty]
        public DictionaryNoCase<String> ShortcutsRight { get; private set; }

        [JsonProperty]
        public DictionaryNoCase<String> ShortcutsReset { get; private set; }

        public VirtualPluginAdjustment()
            : base() { }

        /// <summary>
        /// Copy constructor: the three maps are copied into new dictionaries because SetShortcuts
        /// changes a map in place, so edits on the copy do not reach the source; null maps stay
        /// null.
        /// </summary>
        public VirtualPluginAdjustment(VirtualPluginAdjustment that)
            : base(that)
        {
            this.ShortcutsLeft = that.ShortcutsLeft == null ? null : new DictionaryNoCase<String>(that.ShortcutsLeft);
            this.ShortcutsRight = that.ShortcutsRight == null ? null : new DictionaryNoCase<String>(that.ShortcutsRight);
            this.ShortcutsReset = that.ShortcutsReset == null ? null : new DictionaryNoCase<String>(that.ShortcutsReset);
        }

        public Boolean TryGetShortcuts(String language, out KeyboardKeyCollection shortcutsLeft, out KeyboardKeyCollection shortcutsRight, out KeyboardKeyCollection shortcutsReset)
        {
            // The reset lookup runs first and its result is ignored, so a missing reset shortcut
            // never fails the call. shortcutsRight is set to null because the && below skips its
            // lookup when the left one fails, and every out parameter must still be assigned.
            TryGetShortcuts(language, this.ShortcutsReset, out shortcutsReset);
            shortcutsRight = null;
            return TryGetShortcuts(language, this.ShortcutsLeft, out shortcutsLeft) && TryGetShortcuts(language, this.ShortcutsRight, out shortcutsRight);
        }

        public Boolean TryGetAnyShortcuts(VirtualPluginShortcutSelector shortcutSelector, out KeyboardKeyCollection shortcutsLeft, out KeyboardKeyCollection shortcutsRight, out KeyboardKeyCollection shortcutsReset)
        {
            // Same order and rules as TryGetShortcuts, except that each map is resolved through
            // the selector's language fallback.
            TryGetAnyShortcuts(shortcutSelector, this.ShortcutsReset, out shortcutsReset);
            shortcutsRight = null;
            return TryGetAnyShortcuts(shortcutSelector, this.ShortcutsLeft, out shortcutsLeft) && TryGetAnyShortcuts(shortcutSelector, this.ShortcutsRight, out shortcutsRight);
        }

        public void SetShortcuts(String language, String shortcutLeft, String shortcutRight, String shortcutReset)
        {
            this.ShortcutsLeft = ChangeCollection(this.ShortcutsLeft, shortcutLeft);
            this.ShortcutsRight = ChangeCollection(this.ShortcutsRight, shortcutRight);
            this.ShortcutsReset = ChangeCollection(this.ShortcutsReset, shortcutReset);

            // Sets or removes this language's entry and returns the map to store. A non-empty
            // shortcut creates the map if needed, a null or empty one removes the entry, and a map
            // left with no entries becomes null. For example, a map holding only "en-US", given an
            // empty shortcut for "en-US", returns null.
            DictionaryNoCase<String> ChangeCollection(DictionaryNoCase<String> collection, String shortcut)
            {
                if (!String.IsNullOrEmpty(shortcut))
                {
                    if (collection == null)
                    {
                        collection = new DictionaryNoCase<string>();
                    }
                    collection[language] = shortcut;
                }
                else if (collection != null)
                {
                    collection.Remove(language);
                }
                if (collection != null && collection.Count <= 0)
                {
                    collection = null;
                }
                return collection;
            }
        }

        public void ClearShortcuts()
        {
            this.ShortcutsLeft = null;
            this.ShortcutsRight = null;
            this.ShortcutsReset = null;
        }

        public override Boolean IsValid()
        {
            // A null map counts as valid; otherwise every stored string in it must pass
            // KeyboardKeyCollection.IsValid.
            return base.IsValid() && (this.ShortcutsLeft == null || this.ShortcutsLeft.Values.All(KeyboardKeyCollection.IsValid))
                && (this.ShortcutsRight == null || this.ShortcutsRight.Values.All(KeyboardKeyCollection.IsValid))
                && (this.ShortcutsReset == null || this.ShortcutsReset.Values.All(KeyboardKeyCollection.IsValid));
        }

        public override Boolean IsShortcutBlocked(String language)
        {
            // Blocking state is read and set through the left map only; the right and reset maps
            // are not consulted.
            return this.IsShortcutBlocked(this.ShortcutsLeft, language);
        }

        public override void BlockShortcut(String language, Boolean block)
        {
            this.BlockShortcut(this.ShortcutsLeft, language, block);
        }
    }
}
