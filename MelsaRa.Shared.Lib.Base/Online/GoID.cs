using System.Globalization;

namespace MelsaRa.Shared.Lib.Base.Online
{
    /// <summary>
    /// The product's pages on the web, opened by their ID through the go-link of the vendor's site.
    /// </summary>
    public static class GoID
    {
        private const string GoUri = "https://www.vendor.example/go/";
        private const string LiveUpdateMoreInfoID = "liveupdate-moreinfo";

        /// <summary>
        /// Opens the download/more-info page of the version in the default browser.
        /// </summary>
        /// <param name="version">The version offered; null: the newest.</param>
        /// <param name="languageCode">The language of the page; null: the UI language.</param>
        public static void OpenLiveUpdateMoreInfoID(Version? version, string? languageCode)
        {
            string uri = GoUri + "?id=" + LiveUpdateMoreInfoID
                + "&lang=" + Uri.EscapeDataString(languageCode ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            if (version != null)
                uri += "&version=" + Uri.EscapeDataString(version.ToString());
            Browser.OpenURI(uri);
        }
    }
}
