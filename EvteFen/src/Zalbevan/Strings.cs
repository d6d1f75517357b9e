namespace Zalbevan
{
    using System;

    using global::EvteFen;

    /// <summary>
    /// The service's texts for the user that code in namespace Zalbevan names, in the service's
    /// language: a text is looked up by its key in the service's localization; without a translation
    /// the English text (or the key) is used.
    /// </summary>
    public static class Strings
    {
        public static LocalizedText NewUpdateAvailable { get; } = new LocalizedText(nameof(NewUpdateAvailable), "A new version of the software is available.");

        /// <summary>The text of a key in the service's language; the key itself when there is none.</summary>
        public static String GetString(String key) => LocalizationManager.Instance?.GetString(key) ?? key;

        /// <summary>A text of the service with its English wording.</summary>
        public sealed class LocalizedText
        {
            private readonly String _key;
            private readonly String _englishText;

            public LocalizedText(String key, String englishText)
            {
                this._key = key;
                this._englishText = englishText;
            }

            /// <summary>The text in the service's language.</summary>
            public String Resolved => LocalizationManager.Instance != null && LocalizationManager.Instance.TryGetString(this._key, out var text) ? text : this._englishText;
        }
    }
}
