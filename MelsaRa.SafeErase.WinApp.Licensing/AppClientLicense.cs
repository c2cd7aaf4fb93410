using MelsaRa.License.ClientLib;

namespace MelsaRa.SafeErase.WinApp.Licensing;

/// <summary>
/// The licence of the SafeErase application on this computer, as the WinApp and the command line check it.
/// </summary>
public class AppClientLicense : ClientLicense
{
    /// <summary>
    /// In fortress mode the licence is looked up with the user ID remembered at activation.
    /// Must be called before the licence is created.
    /// </summary>
    public static void UseRememberedUserIDInFortressMode()
    {
    }

    /// <summary>True when a licence is stored for this computer.</summary>
    public bool HasLicense => LicenseExists;
}
