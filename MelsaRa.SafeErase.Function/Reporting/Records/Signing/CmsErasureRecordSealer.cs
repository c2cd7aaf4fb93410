using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// Signs an erasure record as a CMS/PKCS#7 signature. The .oose file is the signed CMS
/// itself. When a timestamp authority is configured, an RFC 3161 time-stamp token is added
/// to the bare signature in a second step. A record that cannot be signed is kept unsigned
/// as .json.
/// </summary>
public sealed class CmsErasureRecordSealer : IErasureRecordSealer
{

    private readonly IRecordSigningKeyProvider _keys;

    private readonly Func<DateTime> _clock;

    private readonly Func<ITimestampAuthority?> _timestamps;

    public CmsErasureRecordSealer(IRecordSigningKeyProvider keys, Func<DateTime>? clock = null,
        Func<ITimestampAuthority?>? timestamps = null)
    {
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));
        _clock = clock ?? (() => DateTime.UtcNow);
        _timestamps = timestamps ?? (() => null);
    }

    /// <summary>Where the signing key comes from and who owns it – for the user-facing note.</summary>
    public IRecordSigningKeyProvider Keys => _keys;

    public ErasureRecordSeal Seal(byte[] canonicalContent, Func<byte[]> unsignedForm)
    {
        ArgumentNullException.ThrowIfNull(canonicalContent);
        ArgumentNullException.ThrowIfNull(unsignedForm);

        try
        {
            var identity = _keys.GetSigningIdentity();
            var signed = Sign(canonicalContent, identity, _clock());
            var (content, note) = AddTimestamp(signed);
            return new ErasureRecordSeal(content, ".oose", identity.Note, note);
        } catch (Exception ex) when (ex is CryptographicException
            or InvalidOperationException or UnauthorizedAccessException or IOException)
        {
            Helper.LogException(ex); // never lose a record over a failed signature
            return new ErasureRecordSeal(unsignedForm(), ".json",
                $"The erasure record could not be signed and is kept unsigned: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Tamper evidence: the RFC 3161 time-stamp token is added to the signature after the
    /// bare sign. Without a configured authority the record is signed without a time stamp and
    /// without a note. An authority that cannot be created or fails keeps the signed record and
    /// returns the reason as a note.
    /// </summary>
    private (byte[] Content, string? Note) AddTimestamp(byte[] signed)
    {
        ITimestampAuthority? authority;

        try
        {
            authority = _timestamps();
        } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return (signed, ex.Message); // a broken URL is treated as an authority failure
        }

        if (authority is null)
            return (signed, null); // disabled or without a URL – not a failure to report

        try
        {
            return (RecordTimestamping.AddTimestamp(signed, authority), null);
        } catch (Exception ex) when (RecordTimestamping.IsAuthorityFailure(ex))
        {
            Helper.LogException(ex); // the unstamped signature is still written
            return (signed, ex.Message);
        }
    }

    internal static byte[] Sign(byte[] content, RecordSigningIdentity identity, DateTime signingTimeUtc)
        => RecordCms.Sign(content, identity, signingTimeUtc);
}
