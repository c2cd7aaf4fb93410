using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// Where the signing key comes from.
///
/// In the service:
/// - the configured company certificate – otherwise:
/// - an installation-bound key under the record store's directory.
///
/// In the rescue environment, without a record store, or without the service the key is ephemeral.
/// </summary>
public static class ErasureRecordSigning
{
    /// <summary>
    /// The service's sealer: the configured company certificate or the installation key signs the
    /// record, time-stamped per the settings. Without an available record store or in the
    /// rescue environment the record is signed with an ephemeral key and without a time stamp.
    /// </summary>
    public static IErasureRecordSealer ForService(ErasureRecordStore store, ErasureRecordSigningSettings settings)
    {
        if (!store.IsAvailable || SharedConfig.IsRecoveryEnvironment)
            return new CmsErasureRecordSealer(new EphemeralSigningKeyProvider("rescue environment"));

        var installation = new InstallationSigningKeyProvider(store.Folder, "OO SafeErase Erasure Record Signing", true, true, true);

        return new CmsErasureRecordSealer(
            new ServiceSigningKeyProvider(installation, () => settings.EffectiveCertificate),
            timestamps: () => Timestamps(settings));
    }

    /// <summary>
    /// Whether a company certificate can sign a record: a probe record is signed with it and
    /// verified. Null when the signature verifies; otherwise the reason in plain words.
    /// </summary>
    public static string? CheckCompanyCertificate(IRecordSigningKeyProvider company)
    {
        ArgumentNullException.ThrowIfNull(company);

        try
        {
            var probe = new ErasureRecord { RecordId = Guid.NewGuid() };
            probe.Job = new() { StartedUtc = new DateTime(DateTime.UtcNow.Ticks / 10_000_000 * 10_000_000, DateTimeKind.Utc) };
            var verification = ErasureRecordVerifier.Verify(CmsErasureRecordSealer.Sign(ErasureRecordSerializer.SerializeCanonical(probe),
                company.GetSigningIdentity(), DateTime.UtcNow));
            return verification.State == RecordSignatureState.Valid ? null : verification.Error;
        } catch (Exception ex) when (ex is InvalidOperationException or System.Security.Cryptography.CryptographicException)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// The sealer for processes without the service: an ephemeral key signs the record. Outside
    /// the rescue environment the record is time-stamped per the given settings or those of this
    /// computer.
    /// </summary>
    public static IErasureRecordSealer ForLocalExecutor(ErasureRecordSigningSettings? settings = null)
        => new CmsErasureRecordSealer(new EphemeralSigningKeyProvider(
                SharedConfig.IsRecoveryEnvironment ? "rescue environment" : "without the Agent service"),
            timestamps: () => SharedConfig.IsRecoveryEnvironment ? null : Timestamps(settings ?? ErasureRecordSigningSettings.ForThisComputer()));

    /// <summary>The timestamp authority endpoint per the settings, or null while timestamping is off.</summary>
    public static ITimestampAuthority? Timestamps(ErasureRecordSigningSettings settings)
        => settings.EffectiveTimestampUrl is { } uri ? new HttpTimestampAuthority(uri) : null;
}
