using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// A time taken from a service that keeps track of time (RFC 3161) and added as an unsigned
/// attribute of the signature of an erasure record. The attribute is outside the signature,
/// so the record can be timestamped any time after the erasure without the record being
/// signed again. Records signed without a timestamp stay valid.
/// </summary>
public static class RecordTimestamping
{
    /// <summary>The unsigned attribute in which the time token is stored.</summary>
    public const string TokenOid = "1.2.840.113549.1.9.16.2.14";

    /// <summary>
    /// The default time authority.
    /// </summary>
    public const string DefaultUrl = "http://timestamp.digicert.com";

    /// <summary>If the time is added later than this, the verifier says so.</summary>
    public static readonly TimeSpan LateAfter = TimeSpan.FromMinutes(10);

    // RFC 3161 the content of the time token.
    private const string TstInfoType = "1.2.840.113549.1.9.16.1.4";

    /// <summary>
    /// Returns the url cleaned up, or null if the url is not the web address of a time authority.
    /// </summary>
    public static Uri? ValidateUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > 512)
        {
            return null;
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }

        return uri;
    }

    /// <summary>
    /// Tells you whether the file already is timestamped, without reading the time.
    /// </summary>
    public static bool HasTimestamp(byte[] file)
    {
        var cms = new SignedCms();
        cms.Decode(file);
        return cms.SignerInfos.Count == 1 && cms.SignerInfos[0].UnsignedAttributes
            .Cast<CryptographicAttributeObject>().Any(attribute => attribute.Oid.Value == TokenOid);
    }

    /// <summary>
    /// Adds a time token to the unsigned attributes of the erasure record.
    /// Any timestamp already in it is replaced, so the record never holds more than one.
    /// </summary>
    public static byte[] AddTimestamp(byte[] file, ITimestampAuthority authority)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(authority);

        var cms = new SignedCms();
        cms.Decode(file);
        if (cms.SignerInfos.Count != 1)
        {
            throw new CryptographicException("The erasure record must have exactly one signer.");
        }

        SignerInfo signer = cms.SignerInfos[0];
        // 8 random bytes that the authority copies in its answer, so the answer
        // belongs to this request.
        byte[] nonce = RandomNumberGenerator.GetBytes(8);
        nonce[0] = (byte)(0x40 | (nonce[0] & 0x3F)); // never negative, the nonce is a big integer in the request

        Rfc3161TimestampRequest request = Rfc3161TimestampRequest.CreateFromSignerInfo(
            signer,
            HashAlgorithmName.SHA256,
            requestedPolicyId: null,
            nonce: nonce,
            requestSignerCertificates: true);

        Rfc3161TimestampToken token = request.ProcessResponse(authority.Request(request.Encode()), out _);
        if (!token.VerifySignatureForSignerInfo(signer, out X509Certificate2? timeAuthority))
        {
            throw new CryptographicException("The timestamp does not match the signature of the erasure record.");
        }

        foreach (CryptographicAttributeObject earlier in signer.UnsignedAttributes
            .Cast<CryptographicAttributeObject>().Where(attribute => attribute.Oid.Value == TokenOid).ToList())
        {
            signer.RemoveUnsignedAttribute(earlier.Values[0]);
        }

        signer.AddUnsignedAttribute(new AsnEncodedData(TokenOid, token.AsSignedCms().Encode()));
        return cms.Encode();
    }

    /// <summary>
    /// Checks the time token of the record, if there is one. The time comes from another
    /// computer, so it does not prove when the erasure was done, but it proves that the
    /// signature existed at that time and that the record has not been changed since.
    /// </summary>
    public static RecordTimestamp Check(SignedCms cms, DateTime? signingTimeUtc)
    {
        ArgumentNullException.ThrowIfNull(cms);

        SignerInfo signer = cms.SignerInfos[0];
        if (signer.UnsignedAttributes.Cast<CryptographicAttributeObject>().Any(a => a.Oid.Value != TokenOid))
        {
            return new RecordTimestamp { State = RecordTimestampState.Invalid, Error = "Unexpected unsigned attribute in the erasure record." };
        }

        CryptographicAttributeObject[] attributes =
            [.. signer.UnsignedAttributes.Cast<CryptographicAttributeObject>()];
        if (attributes.Length == 0)
        {
            return new RecordTimestamp { State = RecordTimestampState.None };
        }

        if (attributes.Length != 1 || attributes[0].Values.Count != 1)
        {
            return new RecordTimestamp { State = RecordTimestampState.Invalid, Error = "More than one timestamp." };
        }

        byte[] raw = attributes[0].Values[0].RawData;
        if (!Rfc3161TimestampToken.TryDecode(raw, out Rfc3161TimestampToken? token, out int consumed) || consumed != raw.Length)
        {
            return new RecordTimestamp { State = RecordTimestampState.Invalid, Error = "The timestamp is damaged." };
        }

        // The token must belong to the signature of the record, so the time cannot be
        // moved and the token cannot be given for another signature.
        if (!token.VerifySignatureForSignerInfo(signer, out X509Certificate2? authority, cms.Certificates) || authority is null)
        {
            return new RecordTimestamp { State = RecordTimestampState.Invalid, Error = "The timestamp does not match the signature of the erasure record." };
        }

        // The signed data of the time token.
        SignedCms timestamp = token.AsSignedCms();
        string? signatureError = ErasureRecordVerifier.CheckSignedData(
            raw, timestamp.SignerInfos[0], TstInfoType, false);
        if (signatureError is not null)
        {
            return new RecordTimestamp { State = RecordTimestampState.Invalid, Error = signatureError };
        }

        DateTime time = token.TokenInfo.Timestamp.UtcDateTime;
        bool late = signingTimeUtc is not null && time - signingTimeUtc.Value > LateAfter;

        // The certificate of the organisation that issued the token, and its chain.
        string? trust = ErasureRecordVerifier.CheckCertificate(authority, timestamp.Certificates, true);
        if (trust is null)
        {
            return new RecordTimestamp
            {
                State = RecordTimestampState.Valid,
                TimeUtc = time,
                Authority = authority,
                AddedLater = late,
            };
        }

        // Only a missing issuer leaves the token unverifiable; any other problem makes it invalid.
        if (trust != "The certificate of the signer cannot be checked: its issuer is missing.")
        {
            return new RecordTimestamp { State = RecordTimestampState.Invalid, Error = trust };
        }

        return new RecordTimestamp
        {
            State = RecordTimestampState.Unverifiable,
            TimeUtc = time,
            Authority = authority,
            AddedLater = late,
            Error = "The certificate of the timestamp authority cannot be checked here.",
        };
    }

    /// <summary>
    /// The time authority could not be reached or did not answer with a time token.
    /// </summary>
    public static bool IsAuthorityFailure(Exception ex) => ex is HttpRequestException
        or TaskCanceledException or OperationCanceledException or CryptographicException or IOException
        or InvalidOperationException or AsnContentException;

    /// <summary>
    /// Timestamps the validly signed erasure records in a folder that have no timestamp yet.
    /// Stops at the first failure of the time authority.
    /// </summary>
    /// <returns>The files that were signed with a time, and the reason if the authority was not reached.</returns>
    public static (IReadOnlyList<string> Stamped, string? Failure) StampPending(
        string folder, ITimestampAuthority authority, string pattern = "*.oose", int maximum = 500)
    {
        ArgumentNullException.ThrowIfNull(authority);

        var stamped = new List<string>();
        if (!Directory.Exists(folder))
        {
            return (stamped, null);
        }

        foreach (string file in Directory.EnumerateFiles(folder, pattern).Take(maximum))
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(file);
                // Only a validly signed record without a timestamp is stamped.
                RecordSignatureCheck check = ErasureRecordVerifier.Verify(bytes);
                if (check.State != RecordSignatureState.Valid || check.Timestamp?.State != RecordTimestampState.None)
                {
                    continue;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            try
            {
                byte[] timestamped = AddTimestamp(bytes, authority);
                string temp = file + ".tmp";
                File.WriteAllBytes(temp, timestamped);
                File.Move(temp, file, overwrite: true);
                stamped.Add(file);
            }
            catch (Exception ex) when (IsAuthorityFailure(ex) || ex is UnauthorizedAccessException)
            {
                return (stamped, ex.Message);
            }
        }

        return (stamped, null);
    }
}

/// <summary>
/// A time taken from a service that keeps track of time.
/// </summary>
public sealed class RecordTimestamp
{
    public RecordTimestampState State { get; init; }

    /// <summary>The time the token was made; null if the token is invalid.</summary>
    public DateTime? TimeUtc { get; init; }

    /// <summary>
    /// The certificate of the organisation that issued the token; null if the token is invalid.
    /// </summary>
    public X509Certificate2? Authority { get; init; }

    /// <summary>True if the time lies more than <see cref="RecordTimestamping.LateAfter"/> after the signing time.</summary>
    public bool AddedLater { get; init; }

    public string? Error { get; init; }
}
