/*
 * Holds a command from the plugin's definition file, with one case-insensitive map from language
 * code to shortcut string, serialized by Newtonsoft.Json; lookups, validation and blocking pass
 * that map to helpers on VirtualPluginAction.
 */
namespace EvteFen
{
    using System;
    using System.Linq;

    using Newtonsoft.Json;

    public class VirtualPluginCommand : VirtualPluginAction
    {
        public override String FullName => CombinedString.GetString("Command.", this.Name);

        [JsonProperty]
        public DictionaryNoCase<String> Shortcuts { get; private set; }

        public VirtualPluginCommand()
            : base() { }

        /// <summary>
        /// Copy constructor: the map is copied into a new dictionary, so SetShortcut on the copy
        /// leaves the source's map unchanged.
        /// </summary>
        public VirtualPluginCommand(VirtualPluginCommand that)
            : base(that)
        {
            this.Shortcuts = that.Shortcuts == null ? null : new DictionaryNoCase<String>(that.Shortcuts);
        }

        public Boolean TryGetShortcuts(String language, out KeyboardKeyCollection shortcuts)
        {
            return TryGetShortcuts(language, this.Shortcuts, out shortcuts);
        }

        public Boolean TryGetAnyShortcuts(VirtualPluginShortcutSelector shortcutSelector, out KeyboardKeyCollection shortcuts)
        {
            return TryGetAnyShortcuts(shortcutSelector, this.Shortcuts, out shortcuts);
        }

        public void SetShortcut(String language, String shortcut)
        {
            if (this.Shortcuts == null)
            {
                this.Shortcuts = new DictionaryNoCase<String>();
            }
            // The value is stored as given, so an empty shortcut still keeps its entry and the map
            // is not reset to null here.
            this.Shortcuts[language] = shortcut;
        }

        public void ClearShortcuts()
        {
            this.Shortcuts = null;
        }

        public override Boolean IsValid()
        {
            // A null map is valid; otherwise every stored string must pass
            // KeyboardKeyCollection.IsValid.
            return base.IsValid() && (this.Shortcuts == null || this.Shortcuts.Values.All(KeyboardKeyCollection.IsValid));
        }

        public override Boolean IsShortcutBlocked(String language)
        {
            return this.IsShortcutBlocked(this.Shortcuts, language);
        }

        public override void BlockShortcut(String language, Boolean block)
        {
            this.BlockShortcut(this.Shortcuts, language, block);
        }
    }
}
