/*
 * Keeps a per-plugin language code in one JSON file under the user settings folder, keyed
 * case-insensitively by plugin name. A write reads the whole file, changes one entry, then saves
 * it or deletes the file once it is empty. A read looks up one entry. Both take the same static
 * lock, so calls in this process do not interleave.
 */
namespace EvteFen
{
    using System;

    public static class VirtualPluginApplicationLanguage
    {
        #region Private Fields

        /// <summary>
        /// Shared by both public methods to serialize the read-modify-write of the file.
        /// </summary>
        private static readonly Object LockObject = new Object();

        #endregion Private Fields

        #region Public and internal methods

        public static Boolean WriteLanguage(String pluginName, String languageCode)
        {
            lock (LockObject)
            {
                var filePath = GetFilePath();
                // A missing or unreadable file starts an empty table instead of failing the write.
                if (!JsonHelpers.TryDeserializeAnyObjectFromFile<LanguageFile>(filePath, out var appLanguageData))
                {
                    appLanguageData = new LanguageFile();
                }

                // The JSON can set the dictionary to null even though the property initializer
                // creates one.
                if (appLanguageData.ApplicationLanguages == null)
                {
                    appLanguageData.ApplicationLanguages = new StringDictionaryNoCase();
                }

                // A null or empty code removes the plugin's entry, so ReadLanguage then returns
                // null for it.
                if (String.IsNullOrEmpty(languageCode))
                {
                    appLanguageData.ApplicationLanguages.Remove(pluginName);
                }
                else
                {
                    appLanguageData.ApplicationLanguages[pluginName] = languageCode;
                }

                // For example, removing the last entry deletes the file, and the delete result is
                // returned.
                return appLanguageData.ApplicationLanguages.Count == 0
                    ? IoHelpers.DeleteFile(filePath)
                    : JsonHelpers.SerializeAnyObjectToFile(appLanguageData, filePath);
            }
        }

        public static String ReadLanguage(String pluginName)
        {
            lock (LockObject)
            {
                return JsonHelpers.TryDeserializeAnyObjectFromFile(GetFilePath(), out LanguageFile appLanguageData)
                       && appLanguageData != null
                       && appLanguageData.ApplicationLanguages.TryGetValueSafe(pluginName,
                           out var languageCode)
                    ? languageCode
                    : null;
            }
        }

        #endregion Public and internal methods

        #region Private methods

        private static String GetFilePath()
        {
            return ServiceHelpers.GetUserSettingsFilePath("files/PluginApplicationLanguages.json");
        }

        #endregion Private methods

        #region Nested Types

        private class LanguageFile
        {
            #region Public properties

            public StringDictionaryNoCase ApplicationLanguages { get; set; } = new StringDictionaryNoCase();

            #endregion Public properties
        }

        #endregion Nested Types
    }
}
