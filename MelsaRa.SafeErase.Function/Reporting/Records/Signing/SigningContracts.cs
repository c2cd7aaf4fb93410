using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// Turns the canonical bytes of a record or deletion note into what is stored: a signature over them, or the unsigned form.
/// </summary>
public interface IErasureRecordSealer
{
    /// <summary>Seals the canonical content; <paramref name="unsignedForm"/> gives the readable form when no signature is made.</summary>
    ErasureRecordSeal Seal(byte[] canonicalContent, Func<byte[]> unsignedForm);
}

/// <summary>Where the key that signs the records comes from.</summary>
public interface IRecordSigningKeyProvider
{
    /// <summary>The certificate with its private key, and where the key is kept.</summary>
    RecordSigningIdentity GetSigningIdentity();
}

/// <summary>An RFC 3161 time-stamp authority.</summary>
public interface ITimestampAuthority
{
    /// <summary>Sends an encoded time-stamp request and returns the encoded response.</summary>
    byte[] Request(byte[] encodedRequest);
}

/// <summary>Where a signing key is kept.</summary>
public enum RecordSigningKeyStorage
{
    MachineKeyStore,
    Tpm,
    EnterpriseCertificate,
    Ephemeral
}

/// <summary>The state of the signature of a record file.</summary>
public enum RecordSignatureState
{
    /// <summary>The signature matches the content and its signer.</summary>
    Valid,

    /// <summary>The signature does not match, or the file is no record.</summary>
    Invalid,

    /// <summary>An unsigned record (.json).</summary>
    Unsigned
}

/// <summary>The state of the time stamp of a signature.</summary>
public enum RecordTimestampState
{
    None,
    Valid,
    Invalid,
    Unverifiable
}

/// <summary>The certificate that signs records, with its private key, and where the key is kept.</summary>
public sealed class RecordSigningIdentity
{
    public RecordSigningIdentity(X509Certificate2 certificate, RecordSigningKeyStorage storage)
    {
        Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        Storage = storage;
    }

    public X509Certificate2 Certificate { get; }

    public RecordSigningKeyStorage Storage { get; }

    /// <summary>Why this key signs instead of the one configured; null normally.</summary>
    public string? Note { get; init; }

    /// <summary>The signer as it is shown to users.</summary>
    public RecordSigningInfo ToInfo() => RecordSigningInfo.From(Certificate, Storage);
}

/// <summary>A signer as it is shown to users: subject, where its key is kept, and the SHA-256 fingerprint of its certificate.</summary>
public sealed class RecordSigningInfo
{
    [JsonPropertyName("subject")]
    public string Subject { get; init; } = string.Empty;

    [JsonPropertyName("storage")]
    public RecordSigningKeyStorage? Storage { get; init; }

    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; init; } = string.Empty;

    public static RecordSigningInfo From(X509Certificate2 certificate, RecordSigningKeyStorage? storage)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        return new RecordSigningInfo
        {
            Subject = certificate.Subject,
            Storage = storage,
            Fingerprint = Convert.ToHexString(SHA256.HashData(certificate.RawData)),
        };
    }

    /// <summary>
    /// Where the key of a certificate is kept, as far as the certificate tells: the note that <see cref="RecordCertificates"/> writes
    /// into the certificates it makes. Null for any other certificate.
    /// </summary>
    public static RecordSigningKeyStorage? StorageOf(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        return RecordCertificates.NoteOf(certificate) switch
        {
            { } note when note.StartsWith(RecordCertificates.EphemeralNote, StringComparison.Ordinal) => RecordSigningKeyStorage.Ephemeral,
            RecordCertificates.TpmNote => RecordSigningKeyStorage.Tpm,
            RecordCertificates.KeyStoreNote => RecordSigningKeyStorage.MachineKeyStore,
            _ => null
        };
    }
}
