/*
 * Resolves which language the service and each loaded plugin display, and looks up translated
 * strings through one FastDictionaryEngine per plugin plus one for the service itself. The
 * constructor starts service localization: it picks the service language, and SetCurrentLanguage
 * saves it and pushes it to every plugin engine. StartPluginLocalization then loads per-plugin
 * preferences from a JSON user settings file. That must happen before a non-system plugin's engine
 * is created without an override, because CalculatePluginLanguage reads those preferences.
 * Language changes go through UpdatePluginLanguage, which saves the preferences, recomputes the
 * effective language by priority and raises LanguageChanged only when it actually changes.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    public class LocalizationManager : IPluginLocalizationEngineCallbacks, IDisposable
    {
        /// <summary>
        /// Per-plugin language preferences, persisted as JSON; each map is keyed case-insensitively
        /// by plugin name, with the language name as value.
        /// </summary>
        private class LanguageSettings
        {
            public StringDictionaryNoCase UserLanguages { get; set; } = new StringDictionaryNoCase();

            public StringDictionaryNoCase PluginSetLanguages { get; set; } = new StringDictionaryNoCase();

            /// <summary>
            /// System plugins always follow the service language in CalculatePluginLanguage, so
            /// stored entries for them are dropped on load.
            /// </summary>
            public void RemoveSystemPlugins()
            {
                Boolean IsSystemPlugin(KeyValuePair<String, String> p) => ServiceStrings.IsSystemPluginName(p.Key);
                this.UserLanguages.RemoveAll(IsSystemPlugin);
                this.PluginSetLanguages.RemoveAll(IsSystemPlugin);
            }
        }

        private const String LanguageSettingName = "Language";

        /// <summary>
        /// Supplies the PluginManager whose PluginUnloaded event is subscribed between
        /// StartPluginLocalization and StopPluginLocalization.
        /// </summary>
        private readonly EvteFen _service;

        /// <summary>
        /// Trimmed value of the OverrideLanguage setting, read only in StartPluginLocalization;
        /// when non-empty it beats every other source for every plugin.
        /// </summary>
        private String _overrideLanguage;

        /// <summary>
        /// Resolved once on first start and kept across stop and start, so later saves go to the
        /// same file.
        /// </summary>
        private String _userSettingsPath;

        private readonly DictionaryNoCase<FastDictionaryEngine> _pluginDictionaryEngines = new DictionaryNoCase<FastDictionaryEngine>();

        private FastDictionaryEngine _serviceDictionaryEngine;

        /// <summary>
        /// Points at the most recently constructed manager.
        /// </summary>
        public static LocalizationManager Instance { get; private set; }

        internal LocalizationManager(EvteFen serviceEngine)
        {
            Instance = this;
            this._service = serviceEngine ?? throw new ArgumentNullException(nameof(serviceEngine));
            // Each run starts with an empty engine cache directory, and Dispose deletes it again.
            IoHelpers.ClearOrCreateDirectory(FastDictionaryEngine.GetCacheDirectoryPath());
            // During this call no plugin engines exist yet, so SetCurrentLanguage only switches
            // the service engine and the saved setting.
            this.StartServiceLocalization();
            // This makes sure we clean up appdata files left over from the developers legacy app data path
            IoHelpers.DeleteDirectory(Path.Combine(Helpers.GetZalbevanDataDirectory(), "LanguagesCache"));
        }

        public void Dispose()
        {
            this.StopServiceLocalization();
            IoHelpers.DeleteDirectory(FastDictionaryEngine.GetCacheDirectoryPath());
        }

        /// <summary>
        /// True for internal versions; otherwise true only in debug builds.
        /// </summary>
        public Boolean CanCreateLocalizationFiles() => Helpers.IsInternalVersion ? true : Helpers.IsDebugBuild();

        public void StartPluginLocalization()
        {
            this._overrideLanguage = ZalbevanSettings.Instance
                .Get<String>("OverrideLanguage", null, "OverrideLanguage")
                ?.Trim();
            Tracer.Trace($"Language override from settings [{this._overrideLanguage}]");
            if (this._userSettingsPath == null)
            {
                this._userSettingsPath = ServiceHelpers.GetUserSettingsFilePath("Languages");
            }
            // On a failed read, any previously loaded settings object is kept; if there is none,
            // an empty one is created below.
            if (JsonHelpers.TryDeserializeAnyObjectFromFile<LanguageSettings>(this._userSettingsPath, out var readout))
            {
                readout.RemoveSystemPlugins();
                this._pluginUserSettings = readout;
            }
            this._pluginUserSettings ??= new LanguageSettings();
            this._service.PluginManager.PluginUnloaded += this.OnPluginUnloaded;
        }

        public void StopPluginLocalization()
        {
            // Engines are disposed and removed, and preferences cleared to null, so later plugin
            // language updates have nothing to act on until the next start.
            this._service.PluginManager.PluginUnloaded -= this.OnPluginUnloaded;
            foreach (var g in this._pluginDictionaryEngines.Values)
            {
                g.Dispose();
            }
            this._pluginDictionaryEngines.Clear();
            this._pluginUserSettings = null;
        }

        private void OnPluginUnloaded(Object sender, PluginUnloadedEventArgs e)
        {
            // Unknown plugin names are ignored, so an unload for a plugin that never got an engine
            // does nothing.
            if (this._pluginDictionaryEngines.TryGetValueSafe(e.PluginName, out var c))
            {
                c.Dispose();
                this._pluginDictionaryEngines.Remove(e.PluginName);
            }
        }

        public PluginLocalizationEngine CreatePluginLocalizationEngine(String pluginName, DirectoryInfo localizationDirectoryInfo,
                                                                       Assembly assembly)
        {
            // The language is computed before the engine exists, using the same priority rules
            // later applied by UpdatePluginLanguage.
            var pluginSetLanguage = this.CalculatePluginLanguage(pluginName);
            this._pluginDictionaryEngines[pluginName] = new FastDictionaryEngine(pluginName, localizationDirectoryInfo, assembly, pluginSetLanguage);
            // The returned wrapper holds only the name and this manager, so its lookups resolve
            // through the dictionary entry stored above.
            return new PluginLocalizationEngine(pluginName, this);
        }

        public String GetPluginLanguage(String pluginName) => this._pluginDictionaryEngines.TryGetValueSafe(pluginName, out var dictionaryEngine) ? dictionaryEngine.CurrentLanguage : null;

        public CultureInfo GetPluginCultureInfo(String pluginName) => this._pluginDictionaryEngines.TryGetValueSafe(pluginName, out var engine) ? engine.CurrentCultureInfo : null;

        /// <summary>
        /// No preference is recorded, so each plugin is just re-evaluated by priority; a plugin
        /// that does not support the new service language returns false and keeps its current
        /// language.
        /// </summary>
        private void SePluginLanguage(String language)
        {
            foreach (var pluginName in this._pluginDictionaryEngines.Keys)
            {
                this.UpdatePluginLanguage(pluginName, language, null);
            }
        }

        // Called by the client when the user sets the language
        public Boolean SetUserPluginLanguage(String pluginName, String language)
        {
            // A user choice is stored in UserLanguages, which CalculatePluginLanguage ranks above
            // a plugin's own request.
            return this.UpdatePluginLanguage(pluginName, language, (a, b) => this._pluginUserSettings.UserLanguages[a] = b);
        }

        // Called by the plug-ins when setting the plug-in language
        public Boolean RequestPluginLanguageChange(String pluginName, String language)
        {
            return this.UpdatePluginLanguage(pluginName, language, (a, b) => this._pluginUserSettings.PluginSetLanguages[a] = b);
        }

        /// <summary>
        /// Returns false for an unknown plugin or an unsupported language, leaving settings
        /// untouched. Otherwise the preference is recorded and saved, and true is returned even if
        /// the effective language stays the same. Example: with UserLanguages[P] = de-DE, a request
        /// from P for fr-FR is saved, yet the effective language remains de-DE and no event fires.
        /// </summary>
        private Boolean UpdatePluginLanguage(String pluginName, String language, Action<String, String> action)
        {
            if (this._pluginDictionaryEngines.TryGetValueSafe(pluginName, out var fastDictionary))
            {
                if (!fastDictionary.IsLanguageSupported(language))
                {
                    return false;
                }

                if (action != null)
                {
                    action(pluginName, language);
                }

                JsonHelpers.SerializeAnyObjectToFile(this._pluginUserSettings, this._userSettingsPath);
                // The effective language can differ from the one just requested, because an
                // override or a higher-priority preference wins.
                language = this.CalculatePluginLanguage(pluginName);
                // The comparison ignores case, so en-us versus en-US neither switches the engine
                // nor raises the event.
                if (!language.EqualsNoCase(fastDictionary.CurrentLanguage))
                {
                    fastDictionary.SetCurrentLanguage(language);
                    var handler = this.LanguageChanged;
                    if (handler != null)
                    {
                        Helpers.BeginInvoke(handler, this, new LanguageChangedEventArgs(pluginName, language));
                    }
                }

                return true;
            }
            return false;
        }

        public String[] GetSupportedLanguages(String pluginName) => this._pluginDictionaryEngines.TryGetValueSafe(pluginName, out var d) ? d.GetSupportedLanguages() : null;

        public Boolean TryGetString(String pluginName, String key, out String value)
        {
            value = null;
            // The value stays null when the plugin has no engine.
            return this._pluginDictionaryEngines.TryGetValueSafe(pluginName, out var d) && d.TryGetString(key, out value);
        }

        /// <summary>
        /// Reads _pluginUserSettings for non-system plugins without an override, so
        /// StartPluginLocalization must have run first.
        /// </summary>
        private String CalculatePluginLanguage(String pluginName)
        {
            // ZalbevanLanguage stays null until a first SetCurrentLanguage succeeds, so the system
            // language is used until then.
            String GetServiceLanguage() => this.ZalbevanLanguage ?? this.SystemLanguage;
            // Highest priority - language override
            if (!String.IsNullOrEmpty(this._overrideLanguage))
            {
                return this._overrideLanguage;
            }

            // Next priority - service language for system plugins, then user preference
            if (ServiceStrings.IsSystemPluginName(pluginName))
            {
                return GetServiceLanguage();
            }
            if (this._pluginUserSettings.UserLanguages.TryGetValue(pluginName, out var language))
            {
                return language;
            }

            // Third priority - plugin request
            if (this._pluginUserSettings.PluginSetLanguages.TryGetValue(pluginName, out var s))
            {
                return s;
            }

            // Last priority - service language
            return GetServiceLanguage();
        }

        /// <summary>
        /// Null before StartPluginLocalization and after StopPluginLocalization.
        /// </summary>
        private LocalizationManager.LanguageSettings _pluginUserSettings;

        public event EventHandler<LanguageChangedEventArgs> LanguageChanged;

        public event EventHandler<LanguageChangedEventArgs> ZalbevanLanguageChanged;

        public String ZalbevanLanguage { get; private set; }

        public CultureInfo ZalbevanCultureInfo { get; private set; }
        public String SystemLanguage { get; private set; }

        private void StartServiceLocalization()
        {
            // InstalledUICulture is the culture of the installed operating system, not the current
            // thread's UI culture, and its Name is of the form en-US.
            this.SystemLanguage = CultureInfo.InstalledUICulture.Name;
            Tracer.Trace($"System language detected as: [{this.SystemLanguage}]");

            var zalbevanSetting = ZalbevanSettings.Instance.Get<String>("Language")?.Trim();
            Tracer.Trace($"Language detected from settings: [{zalbevanSetting}]");

            // A missing or blank Language setting falls back to the system language.
            var zalbevanLanguage = String.IsNullOrEmpty(zalbevanSetting) ? this.SystemLanguage : zalbevanSetting;

            // The service engine has no localization directory and reads from this assembly; it
            // must exist before SetCurrentLanguage, which checks support against it.
            this._serviceDictionaryEngine = new FastDictionaryEngine(ServiceStrings.DefaultServicePluginName, null, Assembly.GetExecutingAssembly(),
                                                                     zalbevanLanguage);

            if (!this.SetCurrentLanguage(zalbevanLanguage))
            {
                // Perhaps the user has specified a language we support - i.e. assume the service language
                // is set to xx-XX/en, but the user's preference is xx-XX1/en1. We should try the system fallback first
                var fallbackLanguage = this._serviceDictionaryEngine.IsLanguageSupported(this.SystemLanguage)
                    ? this.SystemLanguage
                    : LocalizationEngine.DefaultLanguage;
                zalbevanLanguage = fallbackLanguage;
                // The result is ignored; if this also fails, ZalbevanLanguage stays null and
                // plugins use SystemLanguage through CalculatePluginLanguage.
                this.SetCurrentLanguage(zalbevanLanguage);
            }
        }

        private void StopServiceLocalization() => this._serviceDictionaryEngine?.Dispose();

        public Boolean SetCurrentLanguage(String requestedLanguage)
        {
            // Support and equality checks below compare the trimmed value, so " de-DE " behaves
            // like de-DE.
            requestedLanguage = requestedLanguage?.Trim();

            Tracer.Trace($"Setting current language to [{requestedLanguage}]");

            if (String.IsNullOrEmpty(requestedLanguage))
            {
                Tracer.Trace("No language requested returning");
                return false;
            }

            // Support is judged by the service engine only; individual plugins may still reject
            // the language in SePluginLanguage.
            if (!this._serviceDictionaryEngine.IsLanguageSupported(requestedLanguage))
            {
                Tracer.Warning("Language not supported");
                return false;
            }

            // Returning early here avoids another settings write and a duplicate
            // ZalbevanLanguageChanged event.
            if (requestedLanguage.EqualsNoCase(this.ZalbevanLanguage))
            {
                Tracer.Trace("Language already set, returning");
                return true;
            }

            this.ZalbevanLanguage = requestedLanguage;

            // The Trace line below uses null-conditional access on this value.
            this.ZalbevanCultureInfo = LocalizationEngine.GetCultureInfo(this.ZalbevanLanguage);

            // Don't display anyting to the user here as we get the message a couple of times
            Tracer.Trace($"Language set to [{this.ZalbevanLanguage}] - [{this.ZalbevanCultureInfo?.EnglishName}] - [{this.ZalbevanCultureInfo?.NativeName}]");

            // The setting is saved before the engines switch, so the stored value matches
            // ZalbevanLanguage even if a later step throws.
            ZalbevanSettings.Instance.Set(LanguageSettingName, this.ZalbevanLanguage);

            this._serviceDictionaryEngine.SetCurrentLanguage(requestedLanguage);
            // Runs after the service engine switch, so plugins re-evaluated here see the new
            // ZalbevanLanguage as their fallback service language.
            this.SePluginLanguage(requestedLanguage);

            var handler = this.ZalbevanLanguageChanged;
            if (handler != null)
            {
                // A null plugin name in the event arguments marks a service-wide change, unlike
                // the per-plugin LanguageChanged events.
                Helpers.BeginInvoke(handler, this, new LanguageChangedEventArgs(null, this.ZalbevanLanguage));
            }
            return true;
        }

        public String GetZalbevanLanguage() => this.ZalbevanLanguage;

        public CultureInfo GetZalbevanCultureInfo() => this.ZalbevanCultureInfo;

        public String GetSystemLanguage() => this.SystemLanguage;

        public String[] GetSupportedLanguages() => this._serviceDictionaryEngine.GetSupportedLanguages();

        public Boolean TryGetString(String key, out String value) => this._serviceDictionaryEngine.TryGetString(key, out value);

        /// <summary>
        /// Falls back to the key itself, so GetString("Missing") returns "Missing" when no
        /// translation exists.
        /// </summary>
        public String GetString(String key) => this.TryGetString(key, out var v) ? v : key;
    }
}
