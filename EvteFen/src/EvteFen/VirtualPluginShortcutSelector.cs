/*
 * Resolves a shortcut from a per-language map for the running operating system. The constructor
 * builds an ordered list of language keys with no duplicates, and TryGetShortcuts walks that list
 * before falling back to any entry in the map.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class VirtualPluginShortcutSelector
    {
        public List<String> Languages { get; } = new List<String>();

        public ZalbevanOperatingSystem PrimaryOperatingSystem { get; }

        public ZalbevanOperatingSystem SecondaryOperatingSystem { get; }

        public Boolean IsPrimaryOperatingSystem { get; }

        public VirtualPluginShortcutSelector(VirtualPluginActionCollection virtualPluginActionCollection, String languageCode)
        {
            // If the file's primary operating system is the running one, the plain code comes
            // first and the later plain add is skipped as a duplicate; otherwise the "*" variant
            // leads. For example, "de-DE" on the secondary system gives ["*de-DE", "de-DE",
            // NoLanguageId].
            if (virtualPluginActionCollection.PrimaryOperatingSystem == Helpers.GetOperatingSystem())
            {
                AddLanguage(languageCode);
            }
            else
            {
                AddLanguage("*" + languageCode);
            }
            AddLanguage(languageCode);
            AddLanguage(GenericCollectionExtensions.NoLanguageId);

            void AddLanguage(String language)
            {
                if (!String.IsNullOrEmpty(language))
                {
                    if (!this.Languages.ContainsNoCase(language))
                    {
                        this.Languages.Add(language);
                    }
                }
            }
        }

        public Boolean TryGetShortcuts(DictionaryNoCase<String> shortcutCollection, out KeyboardKeyCollection shortcuts)
        {
            shortcuts = null;
            if (shortcutCollection == null)
            {
                return false;
            }
            if (this.Languages.Count > 0)
            {
                foreach (String language in this.Languages)
                {
                    if (shortcutCollection.TryGetValue(language, out String shortcut))
                    {
                        // An entry that exists but fails to parse does not end the search; the
                        // next language in order is tried.
                        if (KeyboardKeyCollection.TryParse(shortcut, out shortcuts))
                        {
                            return true;
                        }
                    }
                }
                // If no listed language yields a shortcut, one value from the map is parsed
                // instead, and its result is returned.
                if (shortcutCollection.TryGetAnyValue(out String anyShortcut))
                {
                    return KeyboardKeyCollection.TryParse(anyShortcut, out shortcuts);
                }
            }
            return false;
        }
    }
}
