using System;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <summary>
/// One domain whose cookies are kept while erasing.
/// </summary>
[Serializable]
public sealed class CookieKeepEntry : IEquatable<CookieKeepEntry>
{
    /// <summary>
    /// Domain name of the kept cookies.
    /// </summary>
    [XmlAttribute("Domain")]
    public string Domain { get; set; } = string.Empty;

    /// <summary>
    /// Also keep the cookies of subdomains. <c>Domain=example.org, IncludeSubdomains=false</c>
    /// keeps exactly one host.
    /// </summary>
    [XmlAttribute("IncludeSubdomains")]
    public bool IncludeSubdomains { get; set; }

    /// <summary>
    /// Required by XmlSerializer.
    /// </summary>
    public CookieKeepEntry()
    {
    }

    public CookieKeepEntry(string domain, bool includeSubdomains)
    {
        Domain = domain;
        IncludeSubdomains = includeSubdomains;
    }

    /// <summary>
    /// Whether a cookie host is covered by this entry.
    /// </summary>
    public bool Matches(string host)
    {
        // An empty domain keeps nothing, so a blank entry never spares any cookie.
        var domain = CookieDomain.NormalizeHost(Domain);
        if (domain.Length == 0)
        {
            return false;
        }

        var candidate = CookieDomain.NormalizeHost(host);

        // The leading dot stops "badexample.org" from counting as a subdomain of "example.org".
        return candidate == domain
            || (IncludeSubdomains && candidate.EndsWith("." + domain, StringComparison.Ordinal));
    }

    public CookieKeepEntry Clone() => new(Domain, IncludeSubdomains);

    public bool Equals(CookieKeepEntry? other) =>
        other is not null
        && IncludeSubdomains == other.IncludeSubdomains
        && string.Equals(Domain, other.Domain, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => Equals(obj as CookieKeepEntry);

    /// <summary>
    /// Lowercased to agree with the OrdinalIgnoreCase comparison in Equals, so equal entries hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Domain.ToLowerInvariant(), IncludeSubdomains);

    /// <summary>
    /// The domain, marked when its subdomains are included.
    /// </summary>
    public override string ToString() => IncludeSubdomains ? Domain + " (+ subdomains)" : Domain;
}
