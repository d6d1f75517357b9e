/*
 * Saves and reads each plugin's chosen application language in one JSON settings file in the user
 * settings folder, keyed by plugin name. Both methods take a shared lock so a read-modify-write of
 * the file in this process is not interleaved with another read or write. WriteLanguage merges one
 * entry into whatever the file holds and deletes the file once no entries remain. ReadLanguage
 * returns null when there is no file, it cannot be read, or no entry exists for the plugin.
 */
namespace EvteFen
{
    using Zalbevan;
    using System;

    //#############################################################################################
    //#############################################################################################
    //#############################################################################################
    // VirtualPluginApplicationLanguage
    //#############################################################################################
    //#############################################################################################
    //#############################################################################################

    public static class VirtualPluginApplicationLanguage
    {
        //#############################################################################################
        // VARS
        //#############################################################################################

        private static readonly Object s_lock = new Object();

        //#############################################################################################
        // CLASSES
        //#############################################################################################

        private class LanguageSettingsFile
        {
            /// <summary>
            /// Maps plugin names to language codes; initialised so a newly created instance starts
            /// empty.
            /// </summary>
            public StringDictionaryNoCase ApplicationLanguages { get; set; } = new StringDictionaryNoCase();
        }

        //#############################################################################################
        // METHODS
        //#############################################################################################

        //#############################################
        // WriteLanguage
        //#############################################

        public static Boolean WriteLanguage(String pluginName, String languageCode)
        {
            lock (s_lock)
            {
                String filePath = GetFilePath();
                LanguageSettingsFile languageData;
                // A missing or unreadable file starts a new, empty settings object, discarding any
                // unreadable content on the next save.
                if (JsonHelpers.TryDeserializeAnyObjectFromFile(filePath, out languageData))
                {
                    // nop
                }
                else
                {
                    languageData = new LanguageSettingsFile();
                }
                // Guards against a file whose JSON gives the dictionary as null.
                if (languageData.ApplicationLanguages == null)
                {
                    languageData.ApplicationLanguages = new StringDictionaryNoCase();
                }
                if (String.IsNullOrEmpty(languageCode))
                {
                    // Clearing a plugin's language removes its entry rather than storing an empty
                    // value.
                    languageData.ApplicationLanguages.Remove(pluginName);
                }
                else
                {
                    languageData.ApplicationLanguages[pluginName] = languageCode;
                }
                // Removing the last entry deletes the file instead of writing an empty object; the
                // result is whether that delete or write succeeded.
                return (languageData.ApplicationLanguages.Count == 0) ? IoHelpers.DeleteFile(filePath) : JsonHelpers.SerializeAnyObjectToFile(languageData, filePath);
            }
        }

        //#############################################
        // ReadLanguage
        //#############################################

        public static String ReadLanguage(String pluginName)
        {
            lock (s_lock)
            {
                if (JsonHelpers.TryDeserializeAnyObjectFromFile(GetFilePath(), out LanguageSettingsFile languageData))
                {
                    // Null is also returned when the file holds no object or no entry for this
                    // plugin name.
                    if ((languageData != null) && languageData.ApplicationLanguages.TryGetValueSafe(pluginName, out String languageCode))
                    {
                        return languageCode;
                    }
                }
                return null;
            }
        }

        //#############################################
        // GetFilePath
        //#############################################

        private static String GetFilePath()
        {
            // One file holds the entries of all plugins, which is why writes merge rather than
            // overwrite.
            return ServiceHelpers.GetUserSettingsFilePath(@"PluginApplicationLanguages.json");
        }

        //##################################################################################################################
        //##################################################################################################################
        //##################################################################################################################
    }
}
