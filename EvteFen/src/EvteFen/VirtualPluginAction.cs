/*
 * Defines the base for plugin actions that carry a generated unique name, display text, a group
 * and an operating-system filter. Subclasses keep per-language keyboard shortcuts as text in
 * case-insensitive dictionaries. A shortcut counts as blocked when its text starts with '-', and
 * blocking adds or removes that prefix in place. Cloning dispatches on the two concrete subclasses
 * to their copy constructors, which give each copy a fresh name.
 */
namespace EvteFen
{
    using System;

    public abstract class VirtualPluginAction
    {
        #region Public properties

        public abstract String FullName { get; }

        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }

        public String GroupName { get; set; }
		
		/// <summary>
		/// Starts as All, so an action applies on every system until it is narrowed.
		/// </summary>
		public ZalbevanOperatingSystem OperatingSystem { get; set; } = ZalbevanOperatingSystem.All;

        #endregion

        #region Constructors

        public VirtualPluginAction() => this.Name = Helpers.NewGuid();

        /// <summary>
        /// The copy gets a new GUID name so it can sit beside its source, and its display name gets
        /// a " (copy)" suffix to tell the two apart.
        /// </summary>
        public VirtualPluginAction(VirtualPluginAction that)
        {
            that.CheckNullArgument(nameof(that));
            this.Name = Helpers.NewGuid();
            this.DisplayName = that.DisplayName + " (copy)";
            this.GroupName = that.GroupName;
            this.Description = that.Description;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The legacy fallback group name, in any casing, is stored as an empty string; any other
        /// name is kept as given.
        /// </summary>
        public void SetGroupName(String groupName) => this.GroupName = groupName.EqualsNoCase(TextService.LegacyFallbackGroupName) ? "" : groupName;

        /// <summary>
        /// Compares case-insensitively and ignores Name and OperatingSystem, so two actions with
        /// different GUIDs can still match.
        /// </summary>
        public Boolean AreNamesSameAs(VirtualPluginAction that) => this.DisplayName.EqualsNoCase(that.DisplayName)
                                                                && this.Description.EqualsNoCase(that.Description)
                                                                && this.GroupName.EqualsNoCase(that.GroupName);

        /// <summary>
        /// Both Name and DisplayName must be non-empty.
        /// </summary>
        public virtual Boolean IsValid() => !String.IsNullOrEmpty(this.Name) && String.IsNullOrEmpty(this.DisplayName) == false;

        public abstract Boolean IsShortcutBlocked(String language);
        public abstract void BlockShortcut(String language, Boolean block);

        protected Boolean IsShortcutBlocked(DictionaryNoCase<String> shortcuts, String language)
        {
            if (shortcuts != null && shortcuts.TryGetValue(language, out var shortcut))
            {
                // For example, "-Ctrl+C" is blocked, "Ctrl+C" is not, and an empty entry never is.
                return shortcut.Length > 0 && shortcut[0] == '-';
            }
            return false;
        }

        /// <summary>
        /// Only languages already present change, and empty entries are left alone. Blocking
        /// "Ctrl+C" gives "-Ctrl+C", and blocking it again leaves it unchanged. Unblocking strips a
        /// single leading '-'.
        /// </summary>
        protected void BlockShortcut(DictionaryNoCase<String> shortcuts, String language, Boolean block)
        {
            if (shortcuts == null)
            {
                return;
            }

            if (!shortcuts.TryGetValue(language, out var shortcut))
            {
                return;
            }
            
            if (block)
            {
                if (shortcut.Length > 0 && shortcut[0] != '-')
                {
                    shortcuts[language] = '-' + shortcut;
                }
            }
            else
            {
                if (shortcut.Length > 0 && shortcut[0] == '-')
                {
                    shortcuts[language] = shortcut.Substring(1);
                }
            }
        }

        public VirtualPluginAction Clone()
        {
            switch (this)
            {
                case VirtualPluginCommand vpc: return new VirtualPluginCommand(vpc);
                case VirtualPluginAdjustment vpa: return new VirtualPluginAdjustment(vpa);
            }
            // Any other subclass ends up here.
            throw GetUnsupportedActionTypeException(this);
        }

        #endregion

        protected Boolean TryGetShortcuts(String languageCode,
                                          DictionaryNoCase<String> shortcutCollection,
                                          out KeyboardKeyCollection shortcuts)
        {
            shortcuts = null;

            if (shortcutCollection.TryGetValueSafe(languageCode, out var value) == false)
            {
                return false;
            }

            // The parse result decides the return value, so text that fails to parse also yields
            // false.
            return KeyboardKeyCollection.TryParse(value, out shortcuts);
        }

        protected Boolean TryGetAnyShortcuts(VirtualPluginShortcutSelector shortcutSelector,
                                             DictionaryNoCase<String> shortcutCollection,
                                             out KeyboardKeyCollection shortcuts)
        {
            shortcuts = null;

            // The selector decides which language entry is used.
            return shortcutSelector.TryGetShortcuts(shortcutCollection, out shortcuts);
        }

        /// <summary>
        /// A null argument yields a message with an empty type name, because ?. gives null and
        /// concatenation treats that as empty.
        /// </summary>
        public static Exception GetUnsupportedActionTypeException(Object @object) => new NotSupportedException("Unsupported action type: " + @object?.GetType().Name);
    }
}
