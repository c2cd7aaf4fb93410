// STAND-IN for the licence client library (see ClientLicense.cs): the licence commands of a command line,
// answered from the licence operations handed in (which the stand-in server always refuses).

namespace MelsaRa.License.ClientLib.Cli;

public interface ILicenseOperations
{
    bool LicenseExists { get; }
    bool IsLicenseValid { get; }
    bool IsTrial { get; }
    void SetLicenseEntered(string serialNumber);
    void SetEmailEntered(string email);
    void CheckLicense();
    void ValidateLicense();
    void RevokeLicense();
    void RegisterLicense();
    string GetSerialNumber();
    string GetSerialNumberWithDashes();
    int GetTrialDaysLeft();
}

public class CommandResult
{
    public bool Success { get; init; }
    public string Message { get; init; }
}

public class LicenseCliService
{
    private readonly ILicenseOperations _operations;

    public LicenseCliService(ILicenseOperations operations)
    {
        _operations = operations;
    }

    public CommandResult Status()
    {
        if (_operations.LicenseExists && _operations.IsLicenseValid)
            return new CommandResult { Success = true, Message = $"Activated: {_operations.GetSerialNumberWithDashes()}" };
        if (_operations.IsTrial && _operations.GetTrialDaysLeft() > 0)
            return new CommandResult { Success = true, Message = $"Trial version: {_operations.GetTrialDaysLeft()} day(s) left." };
        return new CommandResult { Success = false, Message = "Not activated on this computer." };
    }

    public CommandResult Activate(string serialNumber)
    {
        _operations.SetLicenseEntered(serialNumber);
        _operations.CheckLicense();
        _operations.RegisterLicense();
        bool activated = _operations.LicenseExists && _operations.IsLicenseValid;
        return new CommandResult
        {
            Success = activated,
            Message = activated ? $"Activated: {_operations.GetSerialNumberWithDashes()}" : "The license server refused the activation."
        };
    }

    public CommandResult Validate()
    {
        _operations.ValidateLicense();
        bool valid = _operations.IsLicenseValid;
        return new CommandResult { Success = valid, Message = valid ? "The license is valid." : "No valid license on this computer." };
    }
}
