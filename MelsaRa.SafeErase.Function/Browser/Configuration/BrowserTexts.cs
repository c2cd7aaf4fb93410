namespace MelsaRa.SafeErase.Function.Browser.Configuration
{
    /// <summary>
    /// The texts of the browser names the discovery shows; an application sets them from its resources.
    /// Unset, the names of the catalogue are shown.
    /// </summary>
    public static class BrowserTexts
    {
        public static string? BrowserEdgeName { get; set; }

        public static string? BrowserEdgeBetaName { get; set; }

        public static string? BrowserChromeBetaName { get; set; }

        public static string? BrowserInternetExplorerName { get; set; }

        /// <summary>{0} the browser's name, {1} its version.</summary>
        public static string? BrowserNameVersionTemplate { get; set; }

        /// <summary>{0} the name so far, {1} the name and version of one more installation.</summary>
        public static string? BrowserNameVersionAddTemplate { get; set; }
    }
}
