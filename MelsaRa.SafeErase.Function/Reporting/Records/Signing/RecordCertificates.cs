using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// The self-signed certificates of the record signing keys. The note (organizational unit) says which key it is: "Ephemeral key, ...",
/// "Installation key (TPM)" or "Installation key (key store)".
/// </summary>
public static class RecordCertificates
{
    internal const string EphemeralNote = "Ephemeral key";
    internal const string TpmNote = "Installation key (TPM)";
    internal const string KeyStoreNote = "Installation key (key store)";

    private const string CommonName = "MelsaRa SafeErase Erasure Record Signing";
    private const string OrganizationalUnitOid = "2.5.4.11";
    private static readonly TimeSpan Validity = TimeSpan.FromDays(3650);

    /// <summary>A self-signed certificate for the key, returned with its private key.</summary>
    public static X509Certificate2 CreateSelfSigned(ECDsa key, string note, DateTimeOffset notBefore, string? computerName = null)
    {
        ArgumentNullException.ThrowIfNull(key);

        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName(string.IsNullOrEmpty(computerName) ? CommonName : CommonName + " (" + computerName + ")");
        name.AddOrganizationalUnitName(note);

        var request = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        DateTimeOffset start = notBefore.ToUniversalTime();
        return request.CreateSelfSigned(start, start + Validity);
    }

    /// <summary>The note of a certificate made here; null when it has none.</summary>
    internal static string? NoteOf(X509Certificate2 certificate)
    {
        foreach (X500RelativeDistinguishedName part in certificate.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            if (!part.HasMultipleElements && part.GetSingleElementType().Value == OrganizationalUnitOid)
            {
                return part.GetSingleElementValue();
            }
        }

        return null;
    }
}
