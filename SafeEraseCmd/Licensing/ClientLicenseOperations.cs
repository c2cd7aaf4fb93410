/*
 * Wraps a client licence for the command line and decides whether its state permits erasing.
 * CommandLineLicense.Open sets the crypto key and loads global settings before building a licence,
 * and returns null if the settings fail to load. ClientLicenseOperations forwards most calls to
 * the wrapped licence. It keeps the normalized serial number from SetLicenseEntered, so
 * CheckLicense later checks that same value; SetLicenseEntered must therefore run first.
 * LicenseGate maps the licence flags to a state, and only Licensed and Trial permit erasing.
 */
using System.Linq;
using MelsaRa.License.ClientLib;
using MelsaRa.License.ClientLib.Cli;
using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.WinApp.Licensing;

namespace MelsaRa.SafeErase.CLI.Licensing;

internal sealed class ClientLicenseOperations : ILicenseOperations
{
    private readonly ClientLicense _license;
    private string _serialNumber = string.Empty;

    public ClientLicenseOperations(ClientLicense license)
    {
        _license = license;
    }

    public bool LicenseExists => _license.LicenseExists;
    public bool IsLicenseValid => _license.IsLicenseValid;
    public bool IsTrial => _license.IsTrial;

    public void SetLicenseEntered(string serialNumber)
    {
        _serialNumber = LicenseGate.NormalizeSerialNumber(serialNumber);
        _license.SetLicenseEntered(_serialNumber);
    }

    public void SetEmailEntered(string email) => _license.SetEmailEntered(email);
    public void CheckLicense() => _license.CheckLicenseEntered(_serialNumber);
    public void ValidateLicense() => _license.ValidateLicense();
    public void RevokeLicense() => _license.RevokeLicense();
    public void RegisterLicense() => _license.RegisterLicense();
    public string GetSerialNumber() => _license.GetSerialNo();
    public string GetSerialNumberWithDashes() => _license.GetSerialNoWithDashes();
    public int GetTrialDaysLeft() => _license.GetTrialDaysLeft();
}

internal static class CommandLineLicense
{
    public static AppClientLicense? Open()
    {
        CryptoClient.PK = SharedGlobals.PK;
        if (!SharedConfig.LoadGlobalSettings(createNew: false))
        {
            return null;
        }

        AppClientLicense.UseRememberedUserIDInFortressMode();
        return new AppClientLicense();
    }
}

/// <summary>
/// Decides whether a command has the licence it needs to erase.
/// </summary>
internal static class LicenseGate
{
    public static LicenseGateState Evaluate(
        bool hasLicense, bool isValid, bool isTrial, int trialDaysLeft)
    {
        // A missing licence wins over every other flag.
        if (!hasLicense)
        {
            return LicenseGateState.NoLicense;
        }

        // Trial is checked before validity, so isValid is ignored for a trial; for example,
        // isTrial with 0 days left gives TrialExpired even when isValid is true.
        if (isTrial)
        {
            return trialDaysLeft <= 0
                ? LicenseGateState.TrialExpired
                : LicenseGateState.Trial;
        }

        return isValid ? LicenseGateState.Licensed : LicenseGateState.Invalid;
    }

    public static bool AllowsErasing(LicenseGateState state)
    {
        // TrialExpired, NoLicense and Invalid all block erasing.
        return state is LicenseGateState.Licensed or LicenseGateState.Trial;
    }

    /// <summary>
    /// Removes dashes and whitespace and upper-cases the serial number, so the
    /// dashed and the plain form reach the same comparison.
    /// </summary>
    public static string NormalizeSerialNumber(string serialNumber)
    {
        // Null becomes empty; for example, " ab-12 cd " becomes "AB12CD".
        return new string((serialNumber ?? string.Empty)
            .Where(c => c != '-' && !char.IsWhiteSpace(c))
            .ToArray())
            .ToUpperInvariant();
    }
}

internal enum LicenseGateState
{
    Licensed = 0,
    Trial,
    TrialExpired,
    NoLicense,
    Invalid
}
