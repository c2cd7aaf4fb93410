using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <summary>
/// Filtering and counting of cookie hosts in the keep dialog, kept apart from the XAML so the
/// rules are covered by tests without creating a window.
/// </summary>
public static class CookieHostSearch
{
    /// <summary>
    /// Hosts matching <paramref name="query"/>, grouped by domain. Matching both the Unicode
    /// and the punycode form of each host.
    /// </summary>
    public static IReadOnlyList<CookieHostInfo> Filter(IEnumerable<CookieHostInfo> hosts, string? query)
    {
        ArgumentNullException.ThrowIfNull(hosts);

        var search = NormalizeQuery(query);

        // An empty query keeps every host. Sorting by the reversed labels puts "mail.example.org"
        // (key "org.example.mail") right after "example.org" (key "org.example").
        return [.. hosts
            .Where(host => search.Length == 0
                || host.Host.Contains(search, StringComparison.Ordinal)
                || ToUnicode(host.Host).Contains(search, StringComparison.Ordinal))
            .OrderBy(host => SortKey(host.Host), StringComparer.Ordinal)];
    }

    /// <summary>
    /// Cookies kept by an entry, counted over the given hosts.
    /// </summary>
    public static int CountKept(IEnumerable<CookieHostInfo> hosts, CookieKeepEntry entry)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        ArgumentNullException.ThrowIfNull(entry);

        return hosts
            .Where(host => entry.Matches(host.Host))
            .Sum(host => host.CookieCount);
    }

    /// <summary>
    /// Display form of a (possibly punycode) host; the host itself when it cannot be converted.
    /// </summary>
    public static string ToUnicode(string host)
    {
        // Only hosts with an "xn--" label can differ in Unicode form, so the others skip
        // IdnMapping.
        if (!host.Contains("xn--", StringComparison.Ordinal))
        {
            return host;
        }

        try
        {
            return Idn.GetUnicode(host);
        }
        catch (ArgumentException)
        {
            return host;
        }
    }

    internal static string NormalizeQuery(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return string.Empty;
        }

        // Lowercased here because both Contains checks in Filter are ordinal.
        var value = query.Trim().ToLowerInvariant();

        // A pasted URL is reduced to its host.
        var scheme = value.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            value = value[(scheme + 3)..];
        }

        var boundary = value.IndexOfAny(['/', '?', '#', '\\', ':']);
        if (boundary >= 0)
        {
            value = value[..boundary];
        }

        // "*.example.org." becomes "example.org".
        return value.TrimStart('*').Trim('.').Trim();
    }

    /// <summary>
    /// Groups hosts by domain rather than by host: a host sorts before any of its subdomains.
    /// </summary>
    internal static string SortKey(string host)
        => string.Join('.', host.Split('.').Reverse());

    private static readonly IdnMapping Idn = new();
}
