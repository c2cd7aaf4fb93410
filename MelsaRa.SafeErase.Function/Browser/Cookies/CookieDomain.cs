using System;
using System.Globalization;

namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <summary>
/// Normalization and validation helpers for cookie domains and SMB host names.
/// </summary>
/// <remarks>
/// A cookie domain which fails the DNS name shape (RFC 1035 / RFC 5890, after
/// punycode conversion) is rejected to prevent characters which would alter the LIKE
/// semantics being interpreted as a wildcard.
/// </remarks>
public static class CookieDomain
{
    /// <summary>Maximum length of a fully qualified DNS name including all labels.</summary>
    public const int MaxLength = 253;

    /// <summary>
    /// Normalizes a raw domain string to its punycode-converted,
    /// lowercase form and validates it against the allowed character set.
    /// </summary>
    /// <param name="input">The raw domain string. May include
    /// a scheme, path, port, userinfo, or a leading dot.</param>
    /// <returns>The normalized domain, or <see langword="null" /> if the input does not
    /// represent a valid DNS name.</returns>
    public static string? Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        string value = input.Trim();

        // Strip scheme
        int schemeIndex = value.IndexOf("://", StringComparison.Ordinal);
        if (schemeIndex >= 0)
        {
            // The scheme goes first because "://" holds a '/', which the path step would otherwise
            // cut at, leaving "https:".
            value = value[(schemeIndex + 3)..];
        }

        // Strip path / query / fragment
        int pathIndex = value.IndexOfAny(['/', '?', '#', '\\']);
        if (pathIndex >= 0)
        {
            value = value[..pathIndex];
        }

        // "user:pass@host" → "host"
        int atIndex = value.LastIndexOf('@');
        if (atIndex >= 0)
        {
            // LastIndexOf keeps only the host even when the password itself holds an '@'. This
            // runs before the port step because "user:pass" holds a ':'.
            value = value[(atIndex + 1)..];
        }

        // "example.com:443"→ "example.com"
        int colonIndex = value.IndexOf(':');
        if (colonIndex >= 0)
        {
            value = value[..colonIndex];
        }

        // Dots are trimmed after all cuts, so ".example.com." becomes "example.com".
        value = value.Trim().Trim('.');
        if (value.Length == 0)
        {
            return null;
        }

        // The IdnMapping.GetAscii throws ArgumentException if the domain is not a valid DNS name
        try
        {
            value = Idn.GetAscii(value);
        }
        catch (ArgumentException)
        {
            return null;
        }

        // IsValid accepts only lowercase letters, so this must come before it.
        value = value.ToLowerInvariant();
        return IsValid(value) ? value : null;
    }

    /// <summary>
    /// Trims a raw host string, strips its leading dots and lowercases it.
    /// </summary>
    public static string NormalizeHost(string? host)
    {
        if (string.IsNullOrEmpty(host))
        {
            return string.Empty;
        }

        // Unlike Normalize, nothing is validated here and trailing dots stay.
        return host.Trim().TrimStart('.').ToLowerInvariant();
    }

    /// <summary>
    /// Allowed characters are ASCII lowercase, digits, hyphen, underscore, and
    /// dot (for label separation). Underscore is permitted for modern DNS label rules.
    /// </summary>
    private static bool IsValid(string domain)
    {
        // The length is checked on the punycode form, which can be longer than the input.
        if (domain.Length > MaxLength)
        {
            return false;
        }

        // Starting as if after a dot makes a leading dot fail, and the final return rejects a
        // trailing dot, so "a..b", ".a" and "a." are all refused.
        bool previousDot = true; // start-of-string counts as "just after a dot"
        foreach (char c in domain)
        {
            if (c == '.')
            {
                if (previousDot)
                {
                    return false;
                }

                previousDot = true;
                continue;
            }

            bool allowed = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_';

            if (!allowed)
            {
                return false;
            }

            previousDot = false;
        }

        return !previousDot;
    }

    // Shared mapping instance.
    private static readonly IdnMapping Idn = new IdnMapping();
}
