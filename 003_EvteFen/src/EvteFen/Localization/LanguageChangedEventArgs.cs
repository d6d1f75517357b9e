namespace EvteFen
{
    using System;

    /// <summary>The language of a plugin (or, with no plugin name, of the service) has changed.</summary>
    public class LanguageChangedEventArgs : EventArgs
    {
        public LanguageChangedEventArgs(String pluginName, String language)
        {
            this.PluginName = pluginName;
            this.Language = language;
        }

        public String PluginName { get; }

        public String Language { get; }
    }
}
