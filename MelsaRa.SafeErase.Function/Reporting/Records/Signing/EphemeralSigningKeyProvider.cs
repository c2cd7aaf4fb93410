using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// A key that is generated again on every call and is not saved anywhere, for the rescue
/// environment and for the use of libraries without the Agent.
/// </summary>
public sealed class EphemeralSigningKeyProvider : IRecordSigningKeyProvider
{
    public const string RescueEnvironment = "rescue environment";
    public const string WithoutService = "without the Agent service";

    /// <summary>
    /// The reason is passed as the note of every certificate this provider creates.
    /// </summary>
    private string _reason;

    public EphemeralSigningKeyProvider(string reason)
    {
        _reason = reason;
    }

    /// <inheritdoc />
    public RecordSigningIdentity GetSigningIdentity()
    {
        // A new P-256 key and certificate are made on each call, so no two identities share a key.
        X509Certificate2 certificate = RecordCertificates.CreateSelfSigned(
            ECDsa.Create(ECCurve.NamedCurves.nistP256), "Ephemeral key, " + _reason, DateTimeOffset.UtcNow);
        return new RecordSigningIdentity(certificate, RecordSigningKeyStorage.Ephemeral);
    }
}
