/*
 * Holds fixed application and company name constants plus a product name resolved lazily on first
 * read. ProductName reads the Name value from the 64-bit HKLM registry view, then falls back to
 * the shared library's configured product name, then to BlueConName. The result is cached in
 * _ProductName, so later reads skip the registry. Init has an empty body.
 */
using MelsaRa.Shared.Lib.Base;
using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.ShellConfig.WinApp.Configuration
{
    [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
    internal static class Globals
    {
        #region Constants
        public const string BaseApplicationName = "ShellConfig";
        public const string ApplicationName = "O&O " + BaseApplicationName;

        public const string CompanyShortName = "O&O";

        // Web links
        public const string HomeURI = @"https://www.oo-software.example/";
        #endregion

        #region Field
        /// <summary>
        /// Null means not yet resolved; ProductName fills it on first read and never resets it.
        /// </summary>
        private static string _ProductName = null;

        public static string CompanyLogoPath = "MelsaRaLogoPath";
        #endregion

        #region Readonly Proporties
        public static string BlueConName => "O&O BlueCon";

        //! Loaded from the registry, falling back to the configured product name, then to BlueConName.
        public static string ProductName
        {
            get
            {
                if (_ProductName == null)
                {
                    // Opening the Registry64 view explicitly makes a 32-bit process read the same
                    // key; OpenSubKey returns null when the key is absent.
                    using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\O&O\O&O BlueCon\SubProduct"))
                    {
                        if (key != null)
                            _ProductName = key.GetValue("Name") as string;

                        // An empty or whitespace registry value counts as missing.
                        if (string.IsNullOrWhiteSpace(_ProductName))
                            _ProductName = Shared.Lib.Base.Config.Product.ProductName;
                        if (string.IsNullOrWhiteSpace(_ProductName))
                            _ProductName = BlueConName;
                    }
                }

                return _ProductName;
            }
        }
        #endregion

        public static void Init()
        {
        }
    }
}
