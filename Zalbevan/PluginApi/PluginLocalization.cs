namespace Zalbevan
{
    using System;
    using System.Globalization;

    public class LanguageChangedEventArgs : EventArgs
    {
        public LanguageChangedEventArgs(String pluginName, String language)
        {
            this.PluginName = pluginName;
            this.Language = language;
        }

        /// <summary>
        /// Null when the service's own language changed.
        /// </summary>
        public String PluginName { get; }

        public String Language { get; }
    }

    /// <summary>
    /// What the service's localization gives a plugin's localization engine.
    /// </summary>
    public interface IPluginLocalizationEngineCallbacks
    {
        event EventHandler<LanguageChangedEventArgs> ZalbevanLanguageChanged;

        /// <summary>
        /// The language the service shows its own texts in.
        /// </summary>
        String ZalbevanLanguage { get; }

        String GetPluginLanguage(String pluginName);

        CultureInfo GetPluginCultureInfo(String pluginName);

        String[] GetSupportedLanguages(String pluginName);

        Boolean TryGetString(String pluginName, String key, out String value);

        Boolean RequestPluginLanguageChange(String pluginName, String language);
    }

    /// <summary>
    /// A plugin's translations as the service keeps them.
    /// </summary>
    public class PluginLocalizationEngine
    {
        private readonly String _pluginName;

        private readonly IPluginLocalizationEngineCallbacks _callbacks;

        public PluginLocalizationEngine(String pluginName, IPluginLocalizationEngineCallbacks callbacks)
        {
            this._pluginName = pluginName;
            this._callbacks = callbacks ?? throw new ArgumentNullException(nameof(callbacks));
        }

        public event EventHandler<LanguageChangedEventArgs> ZalbevanLanguageChanged
        {
            add => this._callbacks.ZalbevanLanguageChanged += value;
            remove => this._callbacks.ZalbevanLanguageChanged -= value;
        }

        public String CurrentLanguage => this._callbacks.GetPluginLanguage(this._pluginName);

        public String ZalbevanLanguage => this._callbacks.ZalbevanLanguage;

        public CultureInfo CurrentCultureInfo => this._callbacks.GetPluginCultureInfo(this._pluginName);

        public String[] SupportedLanguages => this._callbacks.GetSupportedLanguages(this._pluginName) ?? Array.Empty<String>();

        public Boolean TryGetString(String key, out String value) => this._callbacks.TryGetString(this._pluginName, key, out value);

        public Boolean RequestLanguageChange(String language) => this._callbacks.RequestPluginLanguageChange(this._pluginName, language);
    }

    /// <summary>
    /// A plugin's texts in the user's language: names, groups and descriptions of its actions are
    /// looked up in its translations; a text without translation stays as it is.
    /// </summary>
    public class PluginLocalization
    {
        private readonly Plugin _plugin;

        public PluginLocalization(Plugin plugin)
        {
            this._plugin = plugin;
        }

        public event EventHandler<LanguageChangedEventArgs> ZalbevanLanguageChanged
        {
            add
            {
                if (this.Engine != null)
                {
                    this.Engine.ZalbevanLanguageChanged += value;
                }
            }

            remove
            {
                if (this.Engine != null)
                {
                    this.Engine.ZalbevanLanguageChanged -= value;
                }
            }
        }

        internal PluginLocalizationEngine Engine { get; set; }

        /// <summary>
        /// The language the plugin's texts are shown in ("en" before the service sets it).
        /// </summary>
        public String CurrentLanguage => this.Engine?.CurrentLanguage ?? "en";

        public String[] SupportedLanguages => this.Engine?.SupportedLanguages ?? new[] { "en" };

        /// <summary>
        /// The service's language ("en" before the service sets it).
        /// </summary>
        public String ZalbevanLanguage => this.Engine?.ZalbevanLanguage ?? "en";

        public Boolean TryGetString(String text, out String result)
        {
            result = null;
            return !String.IsNullOrEmpty(text) && this.Engine != null && this.Engine.TryGetString(text, out result) && result != null;
        }

        public String GetString(String text) => this.TryGetString(text, out var result) ? result : text;

        public String LocalizeDisplayName(String displayName) => this.GetString(displayName);

        public String LocalizeGroupName(String groupName) => this.GetString(groupName);

        public Boolean TryLocalizeDisplayName(String displayName, out String localized) => this.TryGetString(displayName, out localized);
    }
}
