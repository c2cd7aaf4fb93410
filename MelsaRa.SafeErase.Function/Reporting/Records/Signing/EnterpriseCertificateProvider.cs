/*
 * Finds the signing certificate with a given thumbprint among a set of certificates, by default
 * the local computer's personal store, and checks it before handing it over as the signing
 * identity. The constructor brings the thumbprint to its standard form once. GetSigningIdentity
 * then matches each candidate either by its SHA-1 thumbprint or by a SHA-256 hash of its raw
 * bytes. The first match decides: a missing private key, a validity period that does not include
 * the current time, or an unsuitable key throws InvalidOperationException at once, with no search
 * for a later match.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// The certificate of the organisation chosen by the policy.
/// It must be installed in the certificate store of the computer and have a private key.
/// </summary>
public sealed class EnterpriseCertificateProvider : IRecordSigningKeyProvider
{
    private readonly string _thumbprint;
    private readonly Func<IEnumerable<X509Certificate2>> _certificates;
    private readonly Func<DateTime> _now;

    /// <param name="thumbprint">The SHA-1 or the SHA-256 thumbprint of the certificate.</param>
    /// <param name="certificates">The certificates to search; by default the certificate store of the computer.</param>
    public EnterpriseCertificateProvider(
        string thumbprint,
        Func<IEnumerable<X509Certificate2>>? certificates = null,
        Func<DateTime>? now = null)
    {
        // A thumbprint that does not normalize fails here, so an unusable setting is caught when
        // the provider is built.
        _thumbprint = NormalizeThumbprint(thumbprint) ?? throw new ArgumentException("Not a SHA-1 or SHA-256 thumbprint.", nameof(thumbprint));
        _certificates = certificates ?? MachineCertificates;
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>
    /// Validates a thumbprint and brings it to its standard form.
    /// </summary>
    public static string? NormalizeThumbprint(string? thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            return null;
        }

        // Separators are dropped, so "AB:cd 12…" becomes "ABcd12…". The result must then be 40 hex
        // digits (SHA-1) or 64 (SHA-256).
        string value = new string(thumbprint.Where(c => !char.IsWhiteSpace(c) && c != ':' && c != '\u200E').ToArray());
        return value.Length is 40 or 64 && value.All(Uri.IsHexDigit)
            ? value.ToUpperInvariant()
            : null;
    }

    /// <inheritdoc />
    public RecordSigningIdentity GetSigningIdentity()
    {
        DateTime now = _now();
        foreach (X509Certificate2 candidate in _certificates())
        {
            // Convert.ToHexString gives uppercase, and _thumbprint is uppercase, so an ordinal
            // comparison is enough here.
            string sha256 = Convert.ToHexString(SHA256.HashData(candidate.RawData));
            if (!string.Equals(candidate.Thumbprint, _thumbprint, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(sha256, _thumbprint, StringComparison.Ordinal))
            {
                continue;
            }

            if (!candidate.HasPrivateKey)
            {
                throw new InvalidOperationException("The company certificate " + _thumbprint + " has no private key.");
            }

            // Both bounds are inclusive. The times are local, matching the default DateTime.Now
            // clock.
            if (now < candidate.NotBefore || now > candidate.NotAfter)
            {
                throw new InvalidOperationException(
                    $"The company certificate {_thumbprint} is not valid now (valid {candidate.NotBefore:d} to {candidate.NotAfter:d}).");
            }

            using ECDsa? ecdsa = candidate.GetECDsaPublicKey();
            using RSA? rsa = candidate.GetRSAPublicKey();
            // An ECDSA key is accepted at any size; an RSA key must be at least 2048 bits.
            if (ecdsa is null && (rsa is null || rsa.KeySize < 2048))
            {
                throw new InvalidOperationException(
                    "The company certificate " + _thumbprint + " has no ECDSA key and no RSA key of at least 2048 bits.");
            }

            return new RecordSigningIdentity(candidate, RecordSigningKeyStorage.EnterpriseCertificate);
        }

        throw new InvalidOperationException("The company certificate " + _thumbprint + " is not in the certificate store of the computer.");
    }

    private static IEnumerable<X509Certificate2> MachineCertificates()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.OpenExistingOnly);
        // The certificates are copied into a new collection before the using block closes the
        // store.
        return [.. store.Certificates];
    }
}
