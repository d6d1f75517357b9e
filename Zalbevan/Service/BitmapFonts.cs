namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Linq;

    using SkiaSharp;

    /// <summary>
    /// The fonts images are written with: the system's font families (offered to the user), and
    /// the default font of the service's language (given to the overlay).
    /// </summary>
    public static class BitmapFonts
    {
        private static String _language = "en";

        /// <summary>
        /// Languages whose text the default font of the system may not cover get a font that
        /// covers one of their characters.
        /// </summary>
        public static void SetLanguage(String language)
        {
            _language = String.IsNullOrEmpty(language) ? "en" : language;
        }

        public static String[] GetFontNames()
            => SKFontManager.Default.FontFamilies.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>
        /// The font file of the default font for the current language; null when the system gives
        /// none.
        /// </summary>
        public static Stream GetDefaultFontStream()
        {
            try
            {
                using var typeface = GetLanguageTypeface() ?? SKTypeface.CreateDefault();
                using var asset = typeface?.OpenStream();
                if (asset == null || asset.Length <= 0)
                {
                    return null;
                }

                var data = new Byte[asset.Length];
                var read = asset.Read(data, data.Length);
                return new MemoryStream(data, 0, read, false);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "BitmapFonts: cannot read the default font");
                return null;
            }
        }

        private static SKTypeface GetLanguageTypeface()
        {
            var sample = _language.Substring(0, Math.Min(2, _language.Length)).ToLowerInvariant() switch
            {
                "zh" => '中',
                "ja" => 'あ',
                "ko" => '한',
                _ => '\0',
            };

            return sample == '\0' ? null : SKFontManager.Default.MatchCharacter(null, SKFontStyle.Normal, new[] { _language }, sample);
        }
    }
}
