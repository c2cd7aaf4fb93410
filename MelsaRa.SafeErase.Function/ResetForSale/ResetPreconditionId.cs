namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// The questions the preparation of a reset for sale asks first; written by name (ResetForSaleJson).
/// </summary>
public enum ResetPreconditionId
{
    FeatureEnabled,
    PolicyAllows,
    InstalledWindows,
    ModuleInstalled,
    RecoveryEnvironmentEnabled,
    RemoteWipeAvailable,
    OnAcPower,
    EnoughFreeSpace,
    TargetReachable
}
