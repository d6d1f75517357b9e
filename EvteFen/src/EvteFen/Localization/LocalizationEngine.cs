namespace EvteFen
{
    using System;
    using System.Globalization;

    /// <summary>What every localization engine shares: the default language, the setting of the user's language and cultures.</summary>
    public static class LocalizationEngine
    {
        /// <summary>The language the strings are written in.</summary>
        public const String DefaultLanguage = XliffFileWriter.SourceLanguage;

        /// <summary>The setting that holds the language the user chose.</summary>
        public const String ZalbevanLanguageSetting = "Language";

        /// <summary>The culture of a language name; the invariant culture for an unknown name.</summary>
        public static CultureInfo GetCultureInfo(String language)
        {
            try
            {
                return String.IsNullOrEmpty(language) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(language);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }
    }
}
