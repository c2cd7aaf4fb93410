using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// What the reset for sale asks of the computer: the switch and the policy, the recovery environment, the
/// remote wipe, power, the Windows volume, the log target and the record. WindowsResetEnvironment is the real one.
/// </summary>
public interface IResetEnvironment
{
    bool FeatureEnabled { get; }

    bool InRecoveryEnvironment { get; }

    /// <summary>
    /// The folder of the installation that carries the erase module.
    /// </summary>
    string ModuleSource { get; }

    /// <summary>
    /// The OEM folder of the push-button reset.
    /// </summary>
    string OemFolder { get; }

    string WindowsVolume { get; }

    string ComputerName { get; }

    bool PolicyAllowsFreeSpace(string? clientSid);

    bool RecoveryEnvironmentEnabled();

    bool RemoteWipeAvailable(out string? detail);

    bool OnAcPower();

    (long Free, long Size) VolumeSpace(string volume);

    bool? IsSsd(string volume);

    bool? BitLockerOn(string volume);

    string WindowsDescription();

    /// <summary>
    /// Null when the log target can be written, else the reason it cannot.
    /// </summary>
    string? ProbeTarget(ResetForSaleRequest request);

    /// <summary>
    /// The folder the logs were saved to, or null.
    /// </summary>
    string? SaveLogsToTarget(ResetForSaleRequest request, string summary);

    void StartRemoteWipe();

    /// <summary>
    /// The signing key of this installation, or null with the reason.
    /// </summary>
    RecordSigningIdentity? AuthorizationSigner(out string? problem);

    RecordProduct RecordProduct();

    RecordHost RecordHost();

    RecordOperator RecordOperator(string? account);
}
