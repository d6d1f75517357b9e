/*
 * Picks and tracks the UI language for the service itself and for each loaded plugin, each backed
 * by its own FastDictionaryEngine. The constructor sets the static Instance, resets the cache
 * directory and starts service localization from the stored setting or the system culture.
 * StartPluginLocalization must run before plugin engines are created or plugin languages are
 * changed, because it loads the per-plugin choices that CalculatePluginLanguage reads. Plugin
 * changes are checked against the plugin's engine, saved to the settings file, recalculated by
 * priority and announced through LanguageChanged. A service language change also re-evaluates
 * every plugin and raises ZalbevanLanguageChanged.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using EvteFen = global::Zalbevan.EvteFen;

    public class LocalizationManager : IPluginLocalizationEngineCallbacks, IDisposable
    {
        /// <summary>
        /// Assigned by the constructor, so it refers to the most recently constructed manager.
        /// </summary>
        public static LocalizationManager Instance { get; private set; }

        /// <summary>
        /// Shape of the JSON settings file: one map from plugin name to the language the user
        /// chose, and one to the language the plugin itself requested.
        /// </summary>
        class LanguageSettings
        {
            public StringDictionaryNoCase UserLanguages { get; set; } = new StringDictionaryNoCase();
            public StringDictionaryNoCase PluginSetLanguages { get; set; } = new StringDictionaryNoCase();

            /// <summary>
            /// System plugins always take the service language in CalculatePluginLanguage, so
            /// stored entries for them would never be used; they are dropped on load.
            /// </summary>
            public void RemoveSystemPlugins()
            {
                bool IsSystemPlugin(KeyValuePair<string, string> i) => ServiceStrings.IsSystemPluginName(i.Key);

                this.UserLanguages.RemoveAll(IsSystemPlugin);
                this.PluginSetLanguages.RemoveAll(IsSystemPlugin);
            }
        }

        /// <summary>
        /// One engine per plugin, added by CreatePluginLocalizationEngine and disposed and removed
        /// on unload or in StopPluginLocalization.
        /// </summary>
        private readonly DictionaryNoCase<FastDictionaryEngine> engines = new();
        private readonly EvteFen serviceClass;
        /// <summary>
        /// When non-empty, this overrides every other rule in CalculatePluginLanguage.
        /// </summary>
        private string pluginOverrideLanguage;
        /// <summary>
        /// Resolved on the first StartPluginLocalization and kept across later stop/start cycles.
        /// </summary>
        private string userSettingsPath;
        /// <summary>
        /// Null before StartPluginLocalization and after StopPluginLocalization, while
        /// CalculatePluginLanguage and the plugin setters dereference it.
        /// </summary>
        private LanguageSettings userSettings;
        /// <summary>
        /// Settings key that SetCurrentLanguage writes the service language under.
        /// </summary>
        private const string Language = "Language";
        private FastDictionaryEngine serviceEngine;
        /// <summary>
        /// The two backing delegates are changed only by the lock-free accessors below and are
        /// copied into a local before being raised.
        /// </summary>
        private EventHandler<LanguageChangedEventArgs> languageChanged;
        private EventHandler<LanguageChangedEventArgs> zalbevanLanguageChanged;

        internal LocalizationManager(EvteFen serviceClass)
        {
            Instance = this;

            this.serviceClass = serviceClass
                ?? throw new ArgumentNullException(nameof(serviceClass));

            //Create/purge cache directory
            IoHelpers.ClearOrCreateDirectory(FastDictionaryEngine.GetCacheDirectoryPath());

            //Load service localization from service/assembly files
            StartServiceLocalization();

            //Delete "Localization" directory
            var path = Path.Combine(Helpers.GetZalbevanDataDirectory(), "Localization");
            // The cache directory is reset before the service engine is created, and the service
            // language is settled before the old directory is removed.
            IoHelpers.DeleteDirectory(path);
        }

        /// <summary>
        /// Only the service engine is disposed here; plugin engines are released by
        /// StopPluginLocalization.
        /// </summary>
        public void Dispose()
        {
            StopServiceLocalization();

            IoHelpers.DeleteDirectory(FastDictionaryEngine.GetCacheDirectoryPath());
        }

        /// <summary>
        /// File creation is allowed only in internal versions or debug builds.
        /// </summary>
        public bool CanCreateLocalizationFiles()
        {
            return Helpers.IsInternalVersion || Helpers.IsDebugBuild();
        }

        //---=== Plugin Localization handling ===---

        public void StartPluginLocalization()
        {
            // A missing setting yields null and whitespace is trimmed, so an unset or blank value
            // leaves no override.
            this.pluginOverrideLanguage = ZalbevanSettings.Instance.Get<string>("PluginLanguage")?.Trim();
            Tracer.Trace($"LocalizationManager: Plugin override language is set to {this.pluginOverrideLanguage}");

            if (this.userSettingsPath == null)
            {
                this.userSettingsPath = ServiceHelpers.GetUserSettingsFilePath("PluginLanguages.json");
            }

            // This code load language plugin settings set by user such as currently selected language,
            // per plugin language (set by plugin), and chosen by the user language.
            if (JsonHelpers.TryDeserializeAnyObjectFromFile(this.userSettingsPath, out LanguageSettings us))
            {
                // Entries for system plugins are removed before the loaded settings replace the
                // current ones.
                us.RemoveSystemPlugins();
                this.userSettings = us;
            }

            // If the file cannot be read, any settings still held are kept; otherwise an empty set
            // is used, so userSettings is non-null from here on.
            this.userSettings ??= new LanguageSettings();

            // StopPluginLocalization removes this subscription.
            this.serviceClass.PluginManager.PluginUnloaded += this.OnPluginUnloaded;
        }

        public void StopPluginLocalization()
        {
            this.serviceClass.PluginManager.PluginUnloaded -= this.OnPluginUnloaded;

            // Engines are disposed before the map is cleared; the user settings are then dropped
            // until the next start.
            foreach (var engine in this.engines.Values)
            {
                engine.Dispose();
            }

            this.engines.Clear();
            this.userSettings = null;
        }

        /// <summary>
        /// Disposing and removing the engine makes later lookups for that plugin return null or
        /// false; its saved language choices stay, so a reload picks the same language.
        /// </summary>
        private void OnPluginUnloaded(object sender, PluginUnloadedEventArgs e)
        {
            if (this.engines.TryGetValueSafe(e.PluginName, out FastDictionaryEngine engine))
            {
                engine.Dispose();
                this.engines.Remove(e.PluginName);
            }
        }

        //---=== We finally create Plugin Localization Engine here! =====
        public PluginLocalizationEngine CreatePluginLocalizationEngine(string pluginName, DirectoryInfo localizationDirectoryInfo, Assembly assembly)
        {
            // The language is computed first so the engine is constructed already set to it.
            var language = this.CalculatePluginLanguage(pluginName);
            this.engines[pluginName] =
                new FastDictionaryEngine(pluginName, localizationDirectoryInfo, assembly, language);
            // The returned engine gets only the plugin name and this manager.
            return new PluginLocalizationEngine(pluginName, this);
        }

        /// <summary>
        /// Null when no engine exists for the plugin.
        /// </summary>
        public string GetPluginLanguage(string pluginName)
        {
            if (!this.engines.TryGetValueSafe(pluginName, out FastDictionaryEngine engine))
            {
                return null;
            }

            return engine.CurrentLanguage;
        }

        public CultureInfo GetPluginCultureInfo(string pluginName)
        {
            if (!this.engines.TryGetValueSafe(pluginName, out FastDictionaryEngine engine))
            {
                return null;
            }

            return engine.CurrentCultureInfo;
        }

        /// <summary>
        /// Pushes the new service language to every plugin with a null callback, so no per-plugin
        /// choice is recorded. Plugins whose engine lacks the language are left as they are, and
        /// plugins with a user or plugin-set choice keep it after recalculation.
        /// </summary>
        private void SePluginLanguage(string language)
        {
            foreach (var engine in this.engines.Keys)
            {
                this.UpdatePluginLanguage(engine, language, null);
            }
        }

        /// <summary>
        /// The user's choice is stored in UserLanguages, which outranks a plugin's own request.
        /// </summary>
        public bool SetUserPluginLanguage(string pluginName, string language)
        {
            return this.UpdatePluginLanguage(pluginName, language, (key, lang) => this.userSettings.UserLanguages[key] = lang);
        }

        /// <summary>
        /// The plugin's own request is stored in PluginSetLanguages, the lowest per-plugin
        /// priority, so a user choice for the same plugin still wins.
        /// </summary>
        public bool RequestPluginLanguageChange(string pluginName, string language)
        {
            return this.UpdatePluginLanguage(pluginName, language, (key, lang) => this.userSettings.PluginSetLanguages[key] = lang);
        }

        /// <summary>
        /// Example: no override, plugin not a system plugin, UserLanguages has it as "de" and
        /// PluginSetLanguages as "fr", so the result is "de"; with neither entry it is
        /// ZalbevanLanguage, or SystemLanguage while that is still null.
        /// </summary>
        private string CalculatePluginLanguage(string pluginName)
        {
            string GetServiceLanguage() => this.ZalbevanLanguage ?? this.SystemLanguage;
            // Service override has the highest priority
            if (!string.IsNullOrEmpty(this.pluginOverrideLanguage))
            {
                return this.pluginOverrideLanguage;
            }

            // This is how you deal with System Plugins
            if (ServiceStrings.IsSystemPluginName(pluginName))
            {
                return GetServiceLanguage();
            }
            
            // User language setting has the second highest priority
            if (this.userSettings.UserLanguages.TryGetValue(pluginName, out string language))
            {
                return language;
            }

            // Language set by the plugin have the lowest priority
            if (this.userSettings.PluginSetLanguages.TryGetValue(pluginName, out language))
            {
                return language;
            }

            return GetServiceLanguage();
        }

        /// <summary>
        /// Returns false when the plugin has no engine or its engine does not support the language.
        /// Otherwise it records the choice, saves the settings and recomputes the effective
        /// language, which can differ from the request; only a real change switches the engine and
        /// raises LanguageChanged, yet the result is true in every accepted case.
        /// </summary>
        private bool UpdatePluginLanguage(string pluginName, string requestedLanguage, Action<string, string> callback )
        {
            if (this.engines.TryGetValueSafe(pluginName, out var pluginEngine))
            {
                if (!pluginEngine.IsLanguageSupported(requestedLanguage))
                {
                    // If requested language is not supported by the plugin, the request fails
                    return false;
                }

                if (callback != null)
                {
                    callback(pluginName, requestedLanguage);
                }

                // The whole settings object is saved even when the callback is null.
                JsonHelpers.SerializeAnyObjectToFile(this.userSettings, this.userSettingsPath);

                // Example: a plugin requests "fr" while the user has chosen "de"; "fr" is stored,
                // the recomputed language is "de", which matches the current one, so true is
                // returned with no switch and no event.
                requestedLanguage = this.CalculatePluginLanguage(pluginName);

                // If the requested language is the same as the current, do nothing
                if (requestedLanguage.EqualsNoCase(pluginEngine.CurrentLanguage))
                {
                    return true;
                }

                pluginEngine.SetCurrentLanguage(requestedLanguage);

                var eventHandler = this.languageChanged;
                if (eventHandler != null)
                {
                    // The event carries the plugin name and is handed to Helpers.BeginInvoke
                    // rather than called directly.
                    Helpers.BeginInvoke(eventHandler, this, new LanguageChangedEventArgs(pluginName, requestedLanguage));
                }

                return true;
            }

            return false;
        }

        public string[] GetSupportedLanguages(string pluginName)
        {
            return this.engines.TryGetValueSafe(pluginName, out FastDictionaryEngine engine) ? engine.GetSupportedLanguages() : null;
        }

        public bool TryGetString(string pluginName, string key, out string value)
        {
            value = null;
            // value is reset first so it is null when the plugin has no engine.
            return this.engines.TryGetValueSafe(pluginName, out FastDictionaryEngine engine) && engine.TryGetString(key, out value);
        }

        //---=== Service Localization handling ===---
        public event EventHandler<LanguageChangedEventArgs> LanguageChanged
        {
            // Lock-free subscribe: combine with a snapshot and publish only if the field still
            // holds that snapshot, otherwise retry with the newer value, so concurrent subscribers
            // are not lost.
            add
            {
                EventHandler<LanguageChangedEventArgs> comparand;
                EventHandler<LanguageChangedEventArgs> original = this.languageChanged;
                do
                {
                    comparand = original;
                    EventHandler<LanguageChangedEventArgs> combined = (EventHandler<LanguageChangedEventArgs>)Delegate.Combine(comparand, value);
                    original = Interlocked.CompareExchange(ref this.languageChanged, combined, comparand);

                }
                while (original != comparand);
            }
            // Same retry loop; removing the last handler leaves the field null, so the raisers
            // skip the event.
            remove
            {
                EventHandler<LanguageChangedEventArgs> comparand;
                EventHandler<LanguageChangedEventArgs> original = this.languageChanged;
                do
                {
                    comparand = original;
                    EventHandler<LanguageChangedEventArgs> remaining = (EventHandler<LanguageChangedEventArgs>)Delegate.Remove(comparand, value);
                    original = Interlocked.CompareExchange(ref this.languageChanged, remaining, comparand);
                }
                while (original != comparand);
            }
        }

        /// <summary>
        /// Service-wide counterpart, raised by SetCurrentLanguage with a null plugin name.
        /// </summary>
        public event EventHandler<LanguageChangedEventArgs> ZalbevanLanguageChanged
        {
            add
            {
                EventHandler<LanguageChangedEventArgs> comparand;
                EventHandler<LanguageChangedEventArgs> original = this.zalbevanLanguageChanged;
                do
                {
                    comparand = original;
                    EventHandler<LanguageChangedEventArgs> combined = (EventHandler<LanguageChangedEventArgs>)Delegate.Combine(comparand, value);
                    original = Interlocked.CompareExchange(ref this.zalbevanLanguageChanged, combined, comparand);

                }
                while (original != comparand);
            }
            remove
            {
                EventHandler<LanguageChangedEventArgs> comparand;
                EventHandler<LanguageChangedEventArgs> original = this.zalbevanLanguageChanged;
                do
                {
                    comparand = original;
                    EventHandler<LanguageChangedEventArgs> remaining = (EventHandler<LanguageChangedEventArgs>)Delegate.Remove(comparand, value);
                    original = Interlocked.CompareExchange(ref this.zalbevanLanguageChanged, remaining, comparand);
                }
                while (original != comparand);
            }
        }

        /// <summary>
        /// Null until the first successful SetCurrentLanguage.
        /// </summary>
        public string ZalbevanLanguage { get; private set; }
        public CultureInfo ZalbevanCultureInfo { get; private set; }
        public string SystemLanguage { get; private set; }

        private void StartServiceLocalization()
        {
            //Get an installed culture name (e.g. 'en-US')
            this.SystemLanguage = CultureInfo.InstalledUICulture.Name;
            // Uses the installed UI culture, for example "en-US".
            Tracer.Trace($"LocalizationManager: Detected System language is {this.SystemLanguage}");

            // Check if the language is selected in settings
            var zalbevanLang = ZalbevanSettings.Instance.Get<string>(LocalizationEngine.ZalbevanLanguageSetting)?.Trim();
            Tracer.Trace($"LocalizationManager: Language stored in settings: {zalbevanLang}");

            // (a) If not selected in settings - use system language
            // (b) If selected, but not supported by Zalbevan - us the default language
            var requestedLanguage = string.IsNullOrEmpty(zalbevanLang) ? this.SystemLanguage : zalbevanLang;
            
            // The engine must exist before SetCurrentLanguage, which checks support against it.
            this.serviceEngine = new FastDictionaryEngine(ServiceStrings.ServicePluginName, null, Assembly.GetExecutingAssembly(), requestedLanguage);

            //Set Zalbevan language to selected, but check that it is supported, returns false if failed
            if(!this.SetCurrentLanguage(requestedLanguage))
            {
                // if failed to set the requested language - try the system one...
                if(this.serviceEngine.IsLanguageSupported(this.SystemLanguage))
                {
                    // Example: setting "xx" is unsupported but system "en-US" is supported, so
                    // "en-US" is used; with an empty setting both attempts are the system
                    // language, so an unsupported one falls to DefaultLanguage.
                    requestedLanguage = this.SystemLanguage;
                }
                else
                {
                    // ...or our default one
                    requestedLanguage = LocalizationEngine.DefaultLanguage; 
                }

                this.SetCurrentLanguage(requestedLanguage); // This should return true for sure
            }
        }

        private void StopServiceLocalization()
        {
            this.serviceEngine?.Dispose();
        }

        /// <summary>
        /// Trims the request, then returns false for empty or unsupported languages and true
        /// without side effects when it equals the current one ignoring case. Otherwise it updates
        /// the culture, fonts, stored setting, service engine and plugins, then raises
        /// ZalbevanLanguageChanged.
        /// </summary>
        public bool SetCurrentLanguage(string requestedLanguage)
        {
            requestedLanguage = requestedLanguage?.Trim();

            Tracer.Trace($"LocalizationManager: language set request = {requestedLanguage}");

            //---===--- Fast return if nothing happened ---===---
            if (string.IsNullOrEmpty(requestedLanguage))
            {
                Tracer.Trace("LocalizationManager: language set request is null or empty");
                return false;
            }

            if (!this.serviceEngine.IsLanguageSupported(requestedLanguage))
            {
                Tracer.Warning("Language is Not Supported by Zalbevan, request failed");
                return false;
            }

            if (requestedLanguage.EqualsNoCase(this.ZalbevanLanguage))
            {
                Tracer.Trace("LocalizationManager: Already set");
                return true;
            }
            
            //---===--- Set new service language ---===---
            this.ZalbevanLanguage = requestedLanguage;
            // The trace below allows for a null culture.
            this.ZalbevanCultureInfo = LocalizationEngine.GetCultureInfo(this.ZalbevanLanguage);

            Tracer.Trace($"LocalizationManager: Set {this.ZalbevanLanguage} => {this.ZalbevanCultureInfo?.EnglishName} - {this.ZalbevanCultureInfo?.NativeName}");

            BitmapFonts.SetLanguage(this.ZalbevanLanguage);
            ZalbevanSettings.Instance.Set(Language, this.ZalbevanLanguage);

            // Plugins are re-evaluated only after ZalbevanLanguage is stored, because
            // CalculatePluginLanguage reads it.
            this.serviceEngine.SetCurrentLanguage(requestedLanguage);

            //---===--- Update the rest of the service ---===---
            this.SePluginLanguage(requestedLanguage);

            //---===--- Notify listeners ---===---
            var eventHandler = this.zalbevanLanguageChanged;
            // The local copy keeps a concurrent unsubscribe from leaving a null delegate between
            // the check and the call.
            if (eventHandler != null)
            {
                Helpers.BeginInvoke(eventHandler, this, new LanguageChangedEventArgs(null, this.ZalbevanLanguage));
            }

            return true;
        }

        public string GetZalbevanLanguage()
        {
            return this.ZalbevanLanguage;
        }

        public CultureInfo GetZalbevanCultureInfo()
        {
            return this.ZalbevanCultureInfo;
        }

        public string GetSystemLanguage()
        {
            return this.SystemLanguage;
        }

        /// <summary>
        /// Service-level overloads, distinguished from the plugin ones by having no plugin name.
        /// </summary>
        public string[] GetSupportedLanguages()
        {
            return this.serviceEngine.GetSupportedLanguages();
        }

        public bool TryGetString(string key, out string value)
        {
            return this.serviceEngine.TryGetString(key, out value);
        }

        /// <summary>
        /// A missing key returns the key itself, for example "Menu.Open" for an untranslated
        /// "Menu.Open".
        /// </summary>
        public string GetString(string key)
        {
            return this.TryGetString(key, out string value) ? value : key;
        }
    }
}
