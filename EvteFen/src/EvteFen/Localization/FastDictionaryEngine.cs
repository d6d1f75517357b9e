/*
 * Looks up one plugin's strings by key, falling back to the default language. The constructor
 * first collects, per language, a function that opens an XLIFF stream: files named after the
 * plugin in the localization directory, then assembly resources for languages not already found. A
 * language's strings are loaded on its first lookup, from a JSON cache file if one exists, else by
 * parsing the XLIFF trans-units and writing the result to that cache, and are then kept in memory.
 * One lock guards both dictionaries and the current language.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;

    using Newtonsoft.Json;

    /// <summary>
    /// The strings of one plugin (or of the service) in the languages it is translated to. The
    /// translations are XLIFF files (see <see cref="XliffFileWriter"/>) named
    /// &lt;plugin&gt;.&lt;language&gt;.xliff, in the plugin's localization directory or embedded in its
    /// assembly; the sources of the files give the default language. The strings of a language are
    /// read once into a dictionary, which is kept as a JSON file in the cache directory for the next
    /// start.
    /// </summary>
    public sealed class FastDictionaryEngine : IDisposable
    {
        /// <summary>
        /// Used as the file-name prefix for XLIFF files and resources and in the cache file names.
        /// </summary>
        private readonly String _pluginName;
        private readonly DirectoryInfo _localizationDirectoryInfo;
        private readonly Assembly _assembly;
        private readonly Object _lock = new Object();
        /// <summary>
        /// Loaded strings per language, filled lazily by GetDictionary; language keys ignore case,
        /// so "de-de" and "de-DE" share one entry.
        /// </summary>
        private readonly Dictionary<String, Dictionary<String, String>> _dictionaries = new Dictionary<String, Dictionary<String, String>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per language, a function that opens a fresh XLIFF stream; nothing is read until that
        /// language's dictionary is loaded.
        /// </summary>
        private readonly Dictionary<String, Func<Stream>> _translations = new Dictionary<String, Func<Stream>>(StringComparer.OrdinalIgnoreCase);

        public FastDictionaryEngine(String pluginName, DirectoryInfo localizationDirectoryInfo, Assembly assembly, String language)
        {
            this._pluginName = pluginName;
            this._localizationDirectoryInfo = localizationDirectoryInfo;
            this._assembly = assembly;
            // Must run before the support check below, because IsLanguageSupported reads
            // _translations.
            this.FindTranslations();
            // A null, empty or unsupported language falls back to the default language.
            this.SetCurrentLanguage(this.IsLanguageSupported(language) ? language : LocalizationEngine.DefaultLanguage);
        }

        public String CurrentLanguage { get; private set; }

        public CultureInfo CurrentCultureInfo { get; private set; }

        public static String GetCacheDirectoryPath() => Path.Combine(Helpers.GetZalbevanTempDirectory(), "LocalizationCache");

        public String[] GetSupportedLanguages()
        {
            lock (this._lock)
            {
                // The default language always comes first, even with no translation of its own,
                // followed by each found language other than the default.
                return new[] { LocalizationEngine.DefaultLanguage }.Concat(this._translations.Keys.Where(language => !language.EqualsNoCase(LocalizationEngine.DefaultLanguage))).ToArray();
            }
        }

        public Boolean IsLanguageSupported(String language)
            => !String.IsNullOrEmpty(language) && this.GetSupportedLanguages().Any(supported => supported.EqualsNoCase(language));

        /// <summary>
        /// Unlike the constructor, this does not check support; for a language with no translation,
        /// lookups end up in the default language.
        /// </summary>
        public void SetCurrentLanguage(String language)
        {
            lock (this._lock)
            {
                this.CurrentLanguage = language;
                this.CurrentCultureInfo = LocalizationEngine.GetCultureInfo(language);
            }
        }

        /// <summary>The string in the current language, else in the default language.</summary>
        public Boolean TryGetString(String key, out String value)
        {
            value = null;
            if (String.IsNullOrEmpty(key))
            {
                return false;
            }

            lock (this._lock)
            {
                // Both dictionaries load on demand while the lock is held, so the first lookup per
                // language may read files; a key missing from both returns false with a null
                // value.
                return this.GetDictionary(this.CurrentLanguage).TryGetValue(key, out value)
                    || this.GetDictionary(LocalizationEngine.DefaultLanguage).TryGetValue(key, out value);
            }
        }

        public void Dispose()
        {
            lock (this._lock)
            {
                // Clears the in-memory dictionaries and stream openers only; JSON cache files on
                // disk stay.
                this._dictionaries.Clear();
                this._translations.Clear();
            }
        }

        private void FindTranslations()
        {
            var prefix = this._pluginName + ".";
            // A null or missing directory skips the file search, leaving only embedded resources.
            if (this._localizationDirectoryInfo?.Exists == true)
            {
                foreach (var fileInfo in this._localizationDirectoryInfo.EnumerateFiles(prefix + "*" + XliffFileWriter.FileExtension))
                {
                    var language = GetLanguage(fileInfo.Name, prefix);
                    if (language != null)
                    {
                        var filePath = fileInfo.FullName;
                        // The path is copied to a local so each closure opens its own file.
                        this._translations[language] = () => File.OpenRead(filePath);
                    }
                }
            }

            if (this._assembly != null)
            {
                foreach (var resourceName in this._assembly.GetManifestResourceNames().Where(name => name.EndsWith(XliffFileWriter.FileExtension, StringComparison.OrdinalIgnoreCase)))
                {
                    // Resource names carry leading namespace parts, so the name is cut at the last
                    // ordinal occurrence of the prefix; "X.Res.MyPlugin.de-DE.xliff" gives
                    // "MyPlugin.de-DE.xliff".
                    var fileName = resourceName.Contains(prefix) ? resourceName.Substring(resourceName.LastIndexOf(prefix, StringComparison.Ordinal)) : null;
                    var language = fileName == null ? null : GetLanguage(fileName, prefix);
                    // Files found on disk take precedence over embedded resources for the same
                    // language.
                    if (language != null && !this._translations.ContainsKey(language))
                    {
                        var name = resourceName;
                        this._translations[language] = () => this._assembly.GetManifestResourceStream(name);
                    }
                }
            }
        }

        /// <summary>"Plugin.de-DE.xliff" gives "de-DE"; a name without a language gives null.</summary>
        private static String GetLanguage(String fileName, String prefix)
        {
            // Strips the prefix and extension: "MyPlugin.de-DE.xliff" with prefix "MyPlugin."
            // leaves "de-DE".
            var language = fileName.Substring(prefix.Length, fileName.Length - prefix.Length - XliffFileWriter.FileExtension.Length);
            // A remainder with a dot is rejected, so "MyPlugin.Other.de-DE.xliff", belonging to a
            // plugin whose name extends this one's, is not taken.
            return language.Length == 0 || language.Contains('.') ? null : language;
        }

        private Dictionary<String, String> GetDictionary(String language)
        {
            // A null or empty language gets a fresh empty dictionary that is not stored.
            if (String.IsNullOrEmpty(language))
            {
                return new Dictionary<String, String>();
            }

            if (!this._dictionaries.TryGetValue(language, out var dictionary))
            {
                dictionary = this.LoadDictionary(language);
                // Stored even when empty, including the empty result of a failed load, so that
                // language is not read again.
                this._dictionaries[language] = dictionary;
            }

            return dictionary;
        }

        private Dictionary<String, String> LoadDictionary(String language)
        {
            // For example "<temp>/LocalizationCache/MyPlugin.de-DE.json", one file per plugin and
            // language.
            var cacheFilePath = Path.Combine(GetCacheDirectoryPath(), $"{this._pluginName}.{language}.json");
            try
            {
                // An existing cache file is used as is, and the XLIFF is not opened at all.
                if (File.Exists(cacheFilePath))
                {
                    return JsonConvert.DeserializeObject<Dictionary<String, String>>(File.ReadAllText(cacheFilePath));
                }

                // The default language comes from the sources of any translation file.
                var isDefaultLanguage = language.EqualsNoCase(LocalizationEngine.DefaultLanguage);
                // The default language uses its own translation if listed, else the first
                // translation found, whose sources hold the default text; other languages without
                // a translation get an empty dictionary.
                var open = this._translations.TryGetValue(language, out var translation) ? translation
                    : isDefaultLanguage ? this._translations.Values.FirstOrDefault() : null;
                var dictionary = new Dictionary<String, String>();
                if (open != null)
                {
                    using var stream = open();
                    var document = XDocument.Load(stream);
                    // Elements are matched by local name, so the XLIFF namespace does not matter.
                    foreach (var unit in document.Descendants().Where(element => element.Name.LocalName == "trans-unit"))
                    {
                        var id = (String)unit.Attribute("id");
                        // The default language reads each unit's source, others its target; units
                        // without an id or that element are skipped, and a repeated id keeps the
                        // later text.
                        var text = unit.Elements().FirstOrDefault(element => element.Name.LocalName == (isDefaultLanguage ? "source" : "target"))?.Value;
                        if (!String.IsNullOrEmpty(id) && text != null)
                        {
                            dictionary[id] = text;
                        }
                    }
                }

                IoHelpers.EnsureFileDirectoryExists(cacheFilePath);
                // Even an empty dictionary is written, so the next start reads it from the cache.
                File.WriteAllText(cacheFilePath, JsonConvert.SerializeObject(dictionary));
                return dictionary;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"FastDictionaryEngine: cannot read the '{language}' strings of '{this._pluginName}'");
                // The failure is logged and an empty dictionary returned, which GetDictionary then
                // stores for this language.
                return new Dictionary<String, String>();
            }
        }
    }
}
