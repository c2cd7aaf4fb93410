using System.Collections.Generic;

namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <param name="Hosts">All cookie hosts across all sources, with how many cookies each holds.</param>
/// <param name="UnreadableBrowsers">
/// Browsers whose cookie database could not be read.
/// </param>
public sealed record CookieHostScan(
    IReadOnlyList<CookieHostInfo> Hosts,
    IReadOnlyList<string> UnreadableBrowsers);
