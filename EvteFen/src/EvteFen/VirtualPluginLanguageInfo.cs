/*
 * Describes one language entry of a definition file, where a leading "*" marks the entry as
 * belonging to the secondary operating system. The constructor splits that marker off, picks the
 * matching operating system, and looks up display names through .NET CultureInfo. Culture lookups
 * go through a static cache shared by all instances.
 */
namespace EvteFen
{
    using System;
    using System.Globalization;

    public class VirtualPluginLanguageInfo
    {
        public String FullLanguageCode { get; }

        public String OtherOsFullLanguageCode { get; }

        public String LanguageCode { get; }

        public Boolean IsSecondaryOperatingSystem { get; }

        public ZalbevanOperatingSystem OperatingSystem { get; }

        public Boolean IsWindows { get; }

        public String EnglishName { get; }

        public String NativeName { get; }

        private static readonly DictionaryNoCase<CultureInfo> CultureInfoDictionary = new DictionaryNoCase<CultureInfo>();

        public VirtualPluginLanguageInfo(String fullLanguageCode, ZalbevanOperatingSystem primaryOperatingSystem, ZalbevanOperatingSystem secondaryOperatingSystem)
        {
            this.FullLanguageCode = fullLanguageCode ?? throw new ArgumentNullException(nameof(fullLanguageCode));
            // For example, "*de-DE" gives LanguageCode "de-DE", the secondary system and
            // OtherOsFullLanguageCode "de-DE". Plain "de-DE" gives the primary system and
            // "*de-DE".
            if (fullLanguageCode.StartsWith("*"))
            {
                this.LanguageCode = fullLanguageCode.Substring(1);
                this.IsSecondaryOperatingSystem = true;
            }
            else
            {
                this.LanguageCode = fullLanguageCode;
                this.IsSecondaryOperatingSystem = false;
            }
            this.OtherOsFullLanguageCode = this.IsSecondaryOperatingSystem ? this.LanguageCode : "*" + this.LanguageCode;
            this.OperatingSystem = this.IsSecondaryOperatingSystem ? secondaryOperatingSystem : primaryOperatingSystem;
            this.IsWindows = this.OperatingSystem == ZalbevanOperatingSystem.Windows;
            CultureInfo cultureInfo = GetCultureInfo(this.LanguageCode);
            // When no culture is found, EnglishName falls back to the bare code and NativeName
            // stays null.
            this.EnglishName = cultureInfo?.EnglishName ?? this.LanguageCode;
            this.NativeName = cultureInfo?.NativeName;
        }

        private static CultureInfo GetCultureInfo(String languageCode)
        {
            try
            {
                // Codes are trimmed and underscores become hyphens, so " de_DE" and "de-DE" share
                // one cache entry. A code that CultureInfo rejects is logged, yields null and is
                // not cached, so it is tried again on each later lookup.
                languageCode = languageCode.Trim().Replace('_', '-');
                if (!CultureInfoDictionary.TryGetValue(languageCode, out CultureInfo cultureInfo))
                {
                    cultureInfo = new CultureInfo(languageCode);
                    CultureInfoDictionary[languageCode] = cultureInfo;
                }
                return cultureInfo;
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "Virtual Service: Failed to get culture info for language '" + languageCode + "'.");
                return null;
            }
        }
    }
}
