// STAND-IN for the licence client library MelsaRa.License.ClientLib and the licence server behind it, neither of
// which is available. It stands for a server that always refuses: no licence, not valid, no trial, activation refused.
// It holds only the members that SafeErase calls. Nothing here makes a licence check pass.

namespace MelsaRa.License.ClientLib;

public class ClientLicense
{
    private string _serial = string.Empty;
    private string _email = string.Empty;

    /// <summary>The licence server never confirmed a licence for this computer.</summary>
    public bool LicenseExists => false;

    public bool IsLicenseValid => false;

    public bool IsTrial => false;

    public int GetTrialDaysLeft() => 0;

    public void SetLicenseEntered(string serial) => _serial = serial ?? string.Empty;

    public void SetEmailEntered(string email) => _email = email ?? string.Empty;

    /// <summary>The server refuses the entered serial: the state stays "no licence".</summary>
    public void CheckLicenseEntered(string serial)
    {
    }

    /// <summary>The server refuses the registration: the state stays "no licence".</summary>
    public void RegisterLicense()
    {
    }

    /// <summary>The server confirms no licence: the state stays "no licence".</summary>
    public void ValidateLicense()
    {
    }

    public void RevokeLicense()
    {
    }

    public string GetSerialNo() => _serial;

    public string GetSerialNoWithDashes() => _serial;
}
