using System.Diagnostics;

namespace MelsaRa.Shared.Lib.Base.Online
{
    /// <summary>
    /// The user's web browser.
    /// </summary>
    public static class Browser
    {
        /// <summary>Opens the address in the default browser.</summary>
        public static void OpenURI(string uri)
        {
            using (Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }))
            {
            }
        }
    }
}
