using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// The CMS signature of a record: the content attached, one signer, SHA-256, the signing time as a signed attribute and the signer's
/// certificate included.
/// </summary>
public static class RecordCms
{
    /// <summary>The id of SHA-256.</summary>
    internal const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

    /// <summary>The content type of the signed record (id-data).</summary>
    internal const string DataContentType = "1.2.840.113549.1.7.1";

    /// <summary>Signs the content; returns the encoded SignedCms.</summary>
    public static byte[] Sign(byte[] content, RecordSigningIdentity identity, DateTime signingTimeUtc)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(identity);

        var cms = new SignedCms(new ContentInfo(content), detached: false);
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, identity.Certificate)
        {
            DigestAlgorithm = new Oid(Sha256Oid),
            IncludeOption = System.Security.Cryptography.X509Certificates.X509IncludeOption.EndCertOnly,
        };
        signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.SpecifyKind(signingTimeUtc, DateTimeKind.Utc)));
        cms.ComputeSignature(signer, silent: true);
        return cms.Encode();
    }
}
