using System;

namespace MelsaRa.Shared.Lib.Install;


/// <summary>
///   Thrown for a download location that is not an allowed update source.
/// </summary>
public sealed class UntrustedUpdateSourceException : Exception
{
   public UntrustedUpdateSourceException(string source)
       : base($"The update source '{source}' is not an allowed download location.")
   {
      Source = source;
   }


   public new string Source { get; }
}


/// <summary>
///   Where software updates may come from.
/// </summary>
public static class UpdateSource
{
   public const string DefaultAllowedDomain = "oo-software.com";


   /// <summary>
   ///   Is <paramref name="url" /> an HTTPS URL on <paramref name="allowedDomain" /> or
   ///   one of its subdomains?
   /// </summary>
   /// <param name="url">
   ///   The URL, or <see langword="null" />.
   /// </param>
   /// <param name="allowedDomain">
   ///   The domain to trust, defaulting to <see cref="DefaultAllowedDomain" />.
   /// </param>
   /// <remarks>
   ///   Matching goes by dot-separated segments, so
   ///   <c>https://evil-oo-software.com</c> and
   ///   <c>https://oo-software.com.attacker.example</c> are rejected while
   ///   <c>https://www.oo-software.com/x</c> is accepted.
   /// </remarks>
   public static bool IsAllowed(string? url, string? allowedDomain = null)
   {
      return !string.IsNullOrWhiteSpace(url)
          && Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
          && IsAllowed(uri, allowedDomain);
   }


   /// <summary>
   ///   Is <paramref name="uri" /> an HTTPS URI on <paramref name="allowedDomain" /> or
   ///   one of its subdomains (matched by host suffix on dot-separated segments:
   ///   subdomains accepted, substring tricks rejected)?
   /// </summary>
   /// <param name="uri">
   ///   The URI, or <see langword="null" />.
   /// </param>
   /// <param name="allowedDomain">
   ///   The domain to trust, defaulting to <see cref="DefaultAllowedDomain" />.
   /// </param>
   public static bool IsAllowed(Uri? uri, string? allowedDomain = null)
   {
      if (uri == null)
      {
         return false;
      }

      if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
      {
         return false;
      }

      string domain = (string.IsNullOrWhiteSpace(allowedDomain) ? DefaultAllowedDomain : allowedDomain).Trim().ToLowerInvariant();
      string host = uri.Host.ToLowerInvariant();

      return host.Equals(domain, StringComparison.Ordinal) || host.EndsWith("." + domain, StringComparison.Ordinal);
   }


   /// <summary>
   ///   Like <see cref="IsAllowed(string?, string?)" />, but throws
   ///   <see cref="UntrustedUpdateSourceException" /> for anything that fails.
   /// </summary>
   /// <param name="url">
   ///   The URL, or <see langword="null" />.
   /// </param>
   /// <param name="allowedDomain">
   ///   The domain to trust, defaulting to <see cref="DefaultAllowedDomain" />.
   /// </param>
   public static void Validate(string? url, string? allowedDomain = null)
   {
      if (!IsAllowed(url, allowedDomain))
      {
         throw new UntrustedUpdateSourceException(url ?? "(none)");
      }
   }


   /// <summary>
   ///   Like <see cref="IsAllowed(Uri?, string?)" />, but throws
   ///   <see cref="UntrustedUpdateSourceException" /> for anything that fails.
   /// </summary>
   /// <param name="uri">
   ///   The URI, or <see langword="null" />.
   /// </param>
   /// <param name="allowedDomain">
   ///   The domain to trust, defaulting to <see cref="DefaultAllowedDomain" />.
   /// </param>
   public static void Validate(Uri? uri, string? allowedDomain = null)
   {
      if (!IsAllowed(uri, allowedDomain))
      {
         throw new UntrustedUpdateSourceException(uri?.ToString() ?? "(none)");
      }
   }
}
