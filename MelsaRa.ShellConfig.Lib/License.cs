using MelsaRa.License.ClientLib;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// The BlueCon licence check: the licence client confirms a valid licence for this computer.
    /// </summary>
    public class License : Base
    {
        public bool IsLicensed { get; private set; }

        public override void Scan()
        {
            ClientLicense clientLicense = new ClientLicense();
            clientLicense.ValidateLicense();
            IsLicensed = clientLicense.LicenseExists && clientLicense.IsLicenseValid;

            Diagnostics.Report(IsLicensed ? Diagnostics.Severity.Info : Diagnostics.Severity.Warning, nameof(License), IsLicensed ? "Licence valid" : "No valid licence");
            _onFinished?.Invoke();
        }
    }
}
