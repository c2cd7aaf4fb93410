using System.Collections.Generic;

namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <summary>
/// One cookie host and the number of cookies it holds, aggregated over all scanned browsers.
/// </summary>
public sealed record CookieHostInfo(
    string Host,
    int CookieCount,
    IReadOnlyList<string> Browsers);
