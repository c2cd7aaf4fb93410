using System;
using System.IO;

namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <summary>
/// The layouts of the cookie databases of the browsers.
/// </summary>
public enum CookieStoreKind
{
    /// <summary>"Cookies" of Chrome, Edge, Opera and the other Chromium browsers: table cookies, column host_key.</summary>
    Chromium,

    /// <summary>"cookies.sqlite" of Firefox: table moz_cookies, column host.</summary>
    Firefox
}

/// <summary>
/// Tells the cookie databases among the files of the catalogue, and where they keep the host of a cookie.
/// </summary>
public static class CookieStore
{
    public static bool IsCookieDatabase(string path) => TryGetKind(path, out _);

    public static bool TryGetKind(string path, out CookieStoreKind kind)
    {
        var name = Path.GetFileName(path ?? string.Empty);
        if (string.Equals(name, "Cookies", StringComparison.OrdinalIgnoreCase))
        {
            kind = CookieStoreKind.Chromium;
            return true;
        }
        if (string.Equals(name, "cookies.sqlite", StringComparison.OrdinalIgnoreCase))
        {
            kind = CookieStoreKind.Firefox;
            return true;
        }
        kind = default;
        return false;
    }

    public static string TableName(CookieStoreKind kind) => kind == CookieStoreKind.Firefox ? "moz_cookies" : "cookies";

    public static string HostColumn(CookieStoreKind kind) => kind == CookieStoreKind.Firefox ? "host" : "host_key";
}
