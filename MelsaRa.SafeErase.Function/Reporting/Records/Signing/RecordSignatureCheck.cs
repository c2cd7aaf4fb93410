using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// The outcome of checking an .oose.
/// </summary>
public sealed class RecordSignatureCheck
{
    /// <summary>
    /// The overall verdict of the check. The other members are set independently through init, so
    /// the state alone does not say which of them are filled; each one is null when its own part is
    /// missing or unreadable. ContentHash, SignerInfo and ResetAuthorizerInfo are not stored: they
    /// are worked out again on every read from SignedContent, Signer and ResetAuthorizer.
    /// </summary>
    public RecordSignatureState State { get; init; }

    /// <summary>The record exactly as the CMS signed it; null when it could not be read.</summary>
    public MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord? Record { get; init; }

    /// <summary>The deletion note of the record; null when there is none.</summary>
    public ErasureRecordDeletionNote? DeletionNote { get; init; }

    /// <summary>The exact bytes the signature covers; null when there is no signature at all.</summary>
    public byte[]? SignedContent { get; init; }

    /// <summary>The hash of the exact signed bytes; null without bytes to hash.</summary>
    public string? ContentHash => SignedContent is null ? null : ErasureRecordSerializer.ComputeHash(SignedContent);

    /// <summary>The certificate that made the signature; null when not found.</summary>
    public X509Certificate2? Signer { get; init; }

    /// <summary>The signer as it is shown to users. Null without a signer.</summary>
    public RecordSigningInfo? SignerInfo => Signer is null ? null : RecordSigningInfo.From(Signer, RecordSigningInfo.StorageOf(Signer));

    /// <summary>The signing time the signature states; null when unknown.</summary>
    public DateTime? SigningTimeUtc { get; init; }

    /// <summary>
    /// Whether the signature carries a valid RFC 3161 time stamp. False when the signature has no
    /// time stamp at all.
    /// </summary>
    public bool HasValidTimestamp { get; init; }

    /// <summary>The time from the time-stamp token; null without one.</summary>
    public RecordTimestamp? Timestamp { get; init; }

    /// <summary>The CMS as it stands.</summary>
    public SignedCms? Cms { get; init; }

    /// <summary>The reason the check did not succeed; null otherwise.</summary>
    public string? Error { get; init; }

    /// <summary>
    /// The certificate that authorized this record to replace earlier ones (the reset office's
    /// mark); null without one.
    /// </summary>
    public X509Certificate2? ResetAuthorizer { get; init; }

    /// <summary>The reset authorizer for display: null without one.</summary>
    public RecordSigningInfo? ResetAuthorizerInfo
        => ResetAuthorizer is null ? null
            : RecordSigningInfo.From(ResetAuthorizer, RecordSigningInfo.StorageOf(ResetAuthorizer));
}
