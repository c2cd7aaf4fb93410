using System.Globalization;
using System.Resources;

namespace MelsaRa.Shared.Lib.Base.Localization
{
    /// <summary>
    /// Which user interface languages there are, and which one a start uses.
    /// </summary>
    public static class ResourceLanguageAvailability
    {
        /// <summary>The languages the products are translated to ("en": the neutral resources).</summary>
        public static IReadOnlyList<string> SupportedLanguageCodes { get; } = new[] { "en", "de", "fr", "es", "it", "ja" };

        /// <summary>The display language of Windows (not changed by <see cref="UICulture.SetCurrentCulture"/>).</summary>
        public static CultureInfo WindowsDisplayCulture => CultureInfo.InstalledUICulture;

        /// <summary>
        /// The fallback (the language of the neutral resources) first, then each supported language
        /// for which the resource manager has resources of its own.
        /// </summary>
        public static IReadOnlyList<string> GetAvailableLanguageCodes(ResourceManager resourceManager, IReadOnlyList<string> supportedLanguageCodes, string fallbackLanguageCode)
        {
            List<string> available = new List<string> { fallbackLanguageCode };
            foreach (string code in supportedLanguageCodes)
            {
                if (available.Contains(code, StringComparer.OrdinalIgnoreCase))
                    continue;
                try
                {
                    if (resourceManager.GetResourceSet(CultureInfo.GetCultureInfo(code), true, false) != null)
                        available.Add(code);
                }
                catch (CultureNotFoundException)
                {
                }
            }
            return available;
        }

        /// <summary>
        /// The preferred language (of the medium) when available, else the Windows display language when
        /// available, else the fallback (the first available code). A regional code ("de-AT") is available
        /// when its language ("de") is.
        /// </summary>
        public static string ResolveLanguageCode(string preferredLanguageCode, IReadOnlyList<string> availableLanguageCodes)
        {
            return Match(preferredLanguageCode, availableLanguageCodes)
                ?? Match(WindowsDisplayCulture.Name, availableLanguageCodes)
                ?? availableLanguageCodes.FirstOrDefault()
                ?? "en";
        }

        private static string Match(string languageCode, IReadOnlyList<string> availableLanguageCodes)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
                return null;
            CultureInfo culture;
            try
            {
                culture = CultureInfo.GetCultureInfo(languageCode.Trim());
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
            for (; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
            {
                string match = availableLanguageCodes.FirstOrDefault(code => string.Equals(code, culture.Name, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }
            return null;
        }
    }
}
