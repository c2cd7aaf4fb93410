using System.Security.Cryptography;

using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// The service's signing key: the company certificate when one is configured – otherwise the
/// installation's own key from the record store. Determined anew for every record, so a changed
/// setting takes effect without a service restart.
///
/// A configured but unusable company certificate does not fall back silently: the record is signed
/// with the installation key and its note says why the certificate could not be used.
/// </summary>
public sealed class ServiceSigningKeyProvider : IRecordSigningKeyProvider
{
    private InstallationSigningKeyProvider _installation;

    private Func<string?> _companyCertificate;

    private readonly Func<string, IRecordSigningKeyProvider> _companyProvider;

    public ServiceSigningKeyProvider(InstallationSigningKeyProvider installation, Func<string?> companyCertificate,
        Func<string, IRecordSigningKeyProvider>? companyProvider = null)
    {
        _installation = installation;
        _companyCertificate = companyCertificate;
        _companyProvider = companyProvider ?? (thumbprint => new EnterpriseCertificateProvider(thumbprint));
    }

    public RecordSigningIdentity GetSigningIdentity()
    {
        var thumbprint = _companyCertificate();
        if (thumbprint is null)
            return _installation.GetSigningIdentity();

        try
        {
            return _companyProvider(thumbprint).GetSigningIdentity();
        } catch (Exception ex) when (ex is InvalidOperationException or CryptographicException)
        {
            Helper.LogException(ex);
            var installation = _installation.GetSigningIdentity();
            return new RecordSigningIdentity(installation.Certificate, installation.Storage)
            {
                Note = $"Signed with the key of this installation: {ex.Message}"
            };
        }
    }
}
