using System.Globalization;

namespace MelsaRa.Shared.Lib.Base.Localization
{
    /// <summary>
    /// The language of the user interface.
    /// </summary>
    public static class UICulture
    {
        /// <summary>
        /// Sets the UI culture of the calling thread and the default of every other thread
        /// (scans and workers run on other threads).
        /// </summary>
        public static void SetCurrentCulture(string languageCode)
        {
            CultureInfo culture = CultureInfo.GetCultureInfo(languageCode);
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
    }
}
