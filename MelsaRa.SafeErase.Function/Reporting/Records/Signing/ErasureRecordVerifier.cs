using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// Checks a stored record file: a signed record (.oose, the CMS with the record inside) or an unsigned one (.json), each an erasure
/// record or a deletion note.
/// </summary>
public static class ErasureRecordVerifier
{
    /// <summary>The exact text for a certificate whose issuer is not at hand (<see cref="RecordTimestamping.Check"/> compares it).</summary>
    private const string IssuerMissing = "The certificate of the signer cannot be checked: its issuer is missing.";

    private const string TimeStampingUsage = "1.3.6.1.5.5.7.3.8";

    /// <summary>Checks a record file.</summary>
    public static RecordSignatureCheck Verify(byte[] file)
    {
        ArgumentNullException.ThrowIfNull(file);

        if (IsJson(file))
        {
            return ReadUnsigned(file);
        }

        var cms = new SignedCms();
        try
        {
            cms.Decode(file);
        }
        catch (CryptographicException ex)
        {
            return new RecordSignatureCheck { State = RecordSignatureState.Invalid, Error = "The file is no erasure record: " + ex.Message };
        }

        if (cms.Detached || cms.SignerInfos.Count != 1)
        {
            return new RecordSignatureCheck { State = RecordSignatureState.Invalid, Cms = cms, Error = "The erasure record must have exactly one signer." };
        }

        SignerInfo signer = cms.SignerInfos[0];
        DateTime? signingTime = SigningTimeOf(signer);
        byte[] content = cms.ContentInfo.Content;
        string? signatureError = CheckSignedData(file, signer, RecordCms.DataContentType, true);

        // The content is read even under a broken signature: the chain shows the element as changed, `verify` shows what it says.
        string? error = Read(content, out ErasureRecord? record, out ErasureRecordDeletionNote? note);
        error = signatureError ?? error;

        RecordTimestamp? timestamp = error is null ? RecordTimestamping.Check(cms, signingTime) : null;
        X509Certificate2? authorizer = record?.Reset?.Authorization is { } authorization && signer.Certificate is { } recordSigner
            ? AuthorizerOf(authorization, recordSigner)
            : null;

        return new RecordSignatureCheck
        {
            State = error is null ? RecordSignatureState.Valid : RecordSignatureState.Invalid,
            Record = record,
            DeletionNote = note,
            SignedContent = content,
            Signer = signer.Certificate,
            SigningTimeUtc = signingTime,
            Timestamp = timestamp,
            HasValidTimestamp = timestamp?.State == RecordTimestampState.Valid,
            Cms = cms,
            Error = error ?? timestamp?.Error,
            ResetAuthorizer = authorizer,
        };
    }

    /// <summary>
    /// Checks signed data: its content type, the signature over the content, a SHA-2 digest, and the signer's certificate at the signing
    /// time. Null when sound, otherwise the reason.
    /// </summary>
    /// <param name="encoded">The encoded SignedCms the signer belongs to.</param>
    /// <param name="signer">Its signer.</param>
    /// <param name="contentType">The content type it must carry.</param>
    /// <param name="requireSigningTime">Whether a signing time must be among the signed attributes.</param>
    public static string? CheckSignedData(byte[] encoded, SignerInfo signer, string contentType, bool requireSigningTime)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        ArgumentNullException.ThrowIfNull(signer);

        var cms = new SignedCms();
        try
        {
            cms.Decode(encoded);
        }
        catch (CryptographicException ex)
        {
            return "The signature cannot be read: " + ex.Message;
        }

        if (cms.ContentInfo.ContentType.Value != contentType)
        {
            return "The signed content is not of the expected type.";
        }

        if (signer.DigestAlgorithm.Value is not ("2.16.840.1.101.3.4.2.1" or "2.16.840.1.101.3.4.2.2" or "2.16.840.1.101.3.4.2.3"))
        {
            return "The signature uses a digest algorithm that is not accepted.";
        }

        if (signer.Certificate is not { } certificate)
        {
            return "The certificate of the signer is missing.";
        }

        try
        {
            signer.CheckSignature(verifySignatureOnly: true);
        }
        catch (CryptographicException ex)
        {
            return "The signature does not match the content: " + ex.Message;
        }

        DateTime? signingTime = SigningTimeOf(signer);
        if (signingTime is null)
        {
            return requireSigningTime ? "The signature has no signing time." : null;
        }

        return signingTime < certificate.NotBefore.ToUniversalTime() || signingTime > certificate.NotAfter.ToUniversalTime()
            ? "The certificate of the signer was not valid at the signing time."
            : null;
    }

    /// <summary>
    /// Checks the chain of a certificate against the trusted roots of this computer, with the extra certificates as intermediates. Null
    /// when trusted; otherwise the reason.
    /// </summary>
    /// <param name="certificate">The certificate.</param>
    /// <param name="extra">Certificates that came with it.</param>
    /// <param name="timestamping">Whether the certificate must be meant for time stamps.</param>
    public static string? CheckCertificate(X509Certificate2 certificate, X509Certificate2Collection extra, bool timestamping)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = true;
        if (extra is not null)
        {
            chain.ChainPolicy.ExtraStore.AddRange(extra);
        }

        if (timestamping)
        {
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid(TimeStampingUsage));
        }

        if (chain.Build(certificate))
        {
            return null;
        }

        X509ChainStatusFlags flags = chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (all, status) => all | status.Status);
        if (flags.HasFlag(X509ChainStatusFlags.PartialChain))
        {
            return IssuerMissing;
        }

        return "The certificate of the signer is not trusted: "
            + string.Join(" ", chain.ChainStatus.Select(status => status.StatusInformation.Trim()).Distinct());
    }

    private static RecordSignatureCheck ReadUnsigned(byte[] file)
    {
        string? error = Read(file, out ErasureRecord? record, out ErasureRecordDeletionNote? note);
        if (error is not null)
        {
            return new RecordSignatureCheck { State = RecordSignatureState.Invalid, Error = error };
        }

        // The chain stored the hash of the canonical form of the document.
        return new RecordSignatureCheck
        {
            State = RecordSignatureState.Unsigned,
            Record = record,
            DeletionNote = note,
            SignedContent = record is not null ? ErasureRecordSerializer.SerializeCanonical(record) : ErasureRecordSerializer.SerializeCanonical(note!),
        };
    }

    /// <summary>Reads the content as a record or a deletion note, by its schema; the reason when it is neither.</summary>
    private static string? Read(byte[] content, out ErasureRecord? record, out ErasureRecordDeletionNote? note)
    {
        record = null;
        note = null;
        try
        {
            switch (ErasureRecordSerializer.ReadSchemaId(content))
            {
                case ErasureProtocol.SchemaUri:
                    record = ErasureRecordSerializer.Deserialize(content);
                    return null;
                case ErasureProtocol.DeletionNoteSchemaUri:
                    note = ErasureRecordSerializer.DeserializeDeletionNote(content);
                    return null;
                default:
                    return "The content is no erasure record.";
            }
        }
        catch (JsonException ex)
        {
            return "The erasure record cannot be read: " + ex.Message;
        }
    }

    private static bool IsJson(byte[] file)
    {
        int start = file.Length >= 3 && file[0] == 0xEF && file[1] == 0xBB && file[2] == 0xBF ? 3 : 0;
        for (int i = start; i < file.Length; i++)
        {
            if (file[i] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n')
            {
                continue;
            }

            return file[i] == (byte)'{';
        }

        return false;
    }

    private static DateTime? SigningTimeOf(SignerInfo signer)
    {
        foreach (CryptographicAttributeObject attribute in signer.SignedAttributes)
        {
            foreach (AsnEncodedData value in attribute.Values)
            {
                if (value is Pkcs9SigningTime time)
                {
                    return time.SigningTime.ToUniversalTime();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The signer of a reset authorization (Base64 of the SignedCms ResetAuthorization makes) when its signature holds and it
    /// authorizes the key that signed the record (its "recordKey"); null otherwise.
    /// </summary>
    private static X509Certificate2? AuthorizerOf(string authorization, X509Certificate2 recordSigner)
    {
        try
        {
            var cms = new SignedCms();
            cms.Decode(Convert.FromBase64String(authorization));
            if (cms.SignerInfos.Count != 1)
            {
                return null;
            }

            cms.CheckSignature(verifySignatureOnly: true);
            using JsonDocument content = JsonDocument.Parse(cms.ContentInfo.Content);
            string authorizedKey = content.RootElement.GetProperty("recordKey").GetString() ?? string.Empty;
            return authorizedKey == Convert.ToBase64String(recordSigner.PublicKey.ExportSubjectPublicKeyInfo())
                ? cms.SignerInfos[0].Certificate
                : null;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}
