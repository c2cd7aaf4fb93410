namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <summary>
/// A cookie database and the browser it belongs to.
/// </summary>
public sealed record CookieSource(
    string BrowserName,
    string DatabasePath);
