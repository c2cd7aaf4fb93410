using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace MelsaRa.SafeErase.Function.Utilities.Registry
{
    /// <summary>
    /// Read access to the uninstall information of the software registrations: the registry keys
    /// below HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER\...\Windows\CurrentVersion\Uninstall and WOW6432Node.
    /// Each list of products is read once, when first requested.
    /// </summary>
    public sealed class UninstallRegistry
    {
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string UninstallPathWow = @"SOFTWARE\WoW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The single point of registry access, replaced by tests.
        /// </summary>
        private readonly Func<UninstallHive, IReadOnlyList<Product>> _readProducts;

        public UninstallRegistry() : this(ReadProducts)
        {
        }

        /// <summary>
        /// One cached list per hive. Empty lists are cached too, including those from a missing key
        /// or a failed read, so they are not retried.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UninstallHive, IReadOnlyList<Product>> _products = new();

        internal UninstallRegistry(Func<UninstallHive, IReadOnlyList<Product>> readProducts)
        {
            _readProducts = readProducts;
        }

        /// <summary>
        /// Reads lazily and only when requested.
        /// </summary>
        internal IReadOnlyList<Product> GetProducts(UninstallHive hive)
        {
            if (!_products.TryGetValue(hive, out IReadOnlyList<Product> cachedProducts))
            {
                cachedProducts = _readProducts(hive);
                _products[hive] = cachedProducts;
            }
            return cachedProducts;
        }

        private static IReadOnlyList<Product> ReadProducts(UninstallHive hive)
        {
            // Both LocalMachine hives use HKLM, and both CurrentUser hives use HKCU. Both Wow
            // hives use the WoW6432Node path.
            RegistryKey root = (hive == UninstallHive.LocalMachine || hive == UninstallHive.LocalMachineWow)
                ? Microsoft.Win32.Registry.LocalMachine
                : Microsoft.Win32.Registry.CurrentUser;
            string path = (hive == UninstallHive.LocalMachineWow || hive == UninstallHive.CurrentUserWow)
                ? UninstallPathWow
                : UninstallPath;

            var products = new List<Product>();

            try
            {
                using RegistryKey? uninstallKey = root.OpenSubKey(path);
                if (uninstallKey is null)
                {
                    return products;
                }

                foreach (var keyName in uninstallKey.GetSubKeyNames())
                {
                    try
                    {
                        using RegistryKey? subKey = uninstallKey.OpenSubKey(keyName);
                        if (subKey is null)
                        {
                            continue;
                        }
                        string[] valueNames = subKey.GetValueNames();
                        // Entries lacking a DisplayName or DisplayVersion value are skipped before
                        // any parsing.
                        if (Array.IndexOf(valueNames, nameof(Product.DisplayName)) < 0 ||
                            Array.IndexOf(valueNames, "DisplayVersion") < 0)
                        {
                            continue;
                        }

                        // The presence flag separates a missing InstallLocation value from an
                        // empty one, and CreateProduct treats them differently.
                        Product? product = CreateProduct(
                            subKey.GetValue(nameof(Product.DisplayName))?.ToString(),
                            subKey.GetValue("DisplayVersion")?.ToString(),
                            Array.IndexOf(valueNames, nameof(Product.InstallLocation)) >= 0,
                            subKey.GetValue(nameof(Product.InstallLocation))?.ToString(),
                            subKey.GetValue("DisplayIcon")?.ToString(),
                            subKey.GetValue(nameof(Product.Publisher))?.ToString());
                        if (product is not null)
                        {
                            products.Add(product);
                        }
                    }
                    catch
                    {
                        // no exceptions should be thrown, skipping one uninstall key
                    }
                }
            }
            catch
            {
                // no exceptions should be thrown
            }

            return products;
        }

        /// <summary>
        /// Without a version, it is not an application.
        /// Without InstallLocation, the folder is determined via the DisplayIcon.
        /// Chrome does not write its installation folder into the registration, so its default folder is used.
        /// </summary>
        internal static Product? CreateProduct(string? displayName, string? displayVersion, bool hasInstallLocation, string? installLocation, string? displayIcon, string? publisher)
        {
            // The version must have at least major.minor, e.g. "120.0.6099.110" parses, while "1"
            // or "v2.0" fails and drops the entry.
            if (!Version.TryParse(displayVersion, out Version? version))
            {
                return null;
            }

            // Non-breaking spaces become plain spaces so name matching against ordinary spaces
            // succeeds.
            displayName = displayName?.Replace('\u00A0', ' ');
            // Fallback order: the folder of DisplayIcon, then dropping the entry when the value is
            // missing entirely, then the Chrome default. Otherwise an empty or whitespace location
            // is kept.
            if (string.IsNullOrWhiteSpace(installLocation))
            {
                string? iconFolder = FolderOfDisplayIcon(displayIcon);
                if (!string.IsNullOrEmpty(iconFolder))
                {
                    installLocation = iconFolder;
                }
                else if (!hasInstallLocation)
                {
                    // no InstallLocation value at all
                    return null;
                }
                else if (displayName?.Contains("Google Chrome") == true)
                {
                    installLocation = @"C:\Program Files\Google\Chrome\Application";
                }
            }

            return new Product(displayName, version, installLocation, publisher);
        }

        /// <summary>
        /// DisplayIcon is a file, optionally with an icon index, the folder serves as the installation folder.
        /// </summary>
        internal static string? FolderOfDisplayIcon(string? displayIcon)
        {
            // Example: "\"C:\Program Files\App\app.exe\",0" gives "C:\Program Files\App".
            if (string.IsNullOrWhiteSpace(displayIcon))
            {
                return null;
            }

            string path = displayIcon.Trim();
            int comma = path.LastIndexOf(',');
            // Only a trailing integer after the last comma is an icon index, negative ones
            // included, e.g. ",-101". A comma at position 0 is not treated as an index.
            if (comma > 0 && int.TryParse(path[(comma + 1)..].Trim(), out _))
            {
                path = path[..comma].Trim();
            }
            path = path.Trim('"');
            // Icons in .ico or .dll files give no folder.
            if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                // Relative paths such as "app.exe" give null, and a malformed path throwing
                // ArgumentException also gives null.
                return System.IO.Path.IsPathFullyQualified(path) ? System.IO.Path.GetDirectoryName(path) : null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// All values which are needed, nothing else, e.g. the uninstall string.
        /// </summary>
        internal sealed record Product(string? DisplayName, Version Version, string? InstallLocation, string? Publisher);

    }
}
