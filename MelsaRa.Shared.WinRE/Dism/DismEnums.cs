/*
 * Managed mirrors of the DISM API enumerations. Each value is explicit, so it can be cast straight
 * to or from the integer that the native calls exchange. DismLogLevel and DismImageHealthState
 * appear directly in NativeMethods signatures.
 */
namespace MelsaRa.Shared.WinRE.Dism;

public enum DismImageType
{
    Unsupported = -1,
    Wim = 0,
    Vhd = 1,
}

public enum DismImageBootable
{
    BootableYes = 0,
    BootableNo = 1,
    BootableUnknown = 2,
}

public enum DismProcessorArchitecture
{
    None = -1,
    Intel = 0,
    ARM = 5,
    IA64 = 6,
    AMD64 = 9,
    Neutral = 11,
    ARM64 = 12,
}

public enum DismFullyOfflineInstallableType
{
    Installable = 0,
    NotInstallable = 1,
    Undetermined = 2,
}

public enum DismDriverSignature
{
    Unknown = 0,
    Unsigned = 1,
    Signed = 2,
}

public enum DismMountMode
{
    ReadWrite = 0,
    ReadOnly = 1,
}

public enum DismMountStatus
{
    Ok = 0,
    NeedsRemount = 1,
    Invalid = 2,
}

public enum DismImageHealthState
{
    Healthy = 0,
    Repairable = 1,
    NonRepairable = 2,
}

public enum DismRestartType
{
    No = 0,
    Possible = 1,
    Required = 2,
}

public enum DismLogLevel
{
    LogErrors = 0,
    LogErrorsWarnings = 1,
    LogErrorsWarningsInfo = 2,
}

/// <summary>
/// Bit flags whose values combine with |; the uint backing matches the width of the uint flags
/// parameters declared in NativeMethods.
/// </summary>
[Flags]
public enum DismMountImageOptions : uint
{
    None = 0,
    Optimize = 0x2,
    CheckIntegrity = 0x4,
}

public enum DismPackageFeatureState
{
    NotPresent = 0,
    UninstallPending = 1,
    Staged = 2,
    Removed = 3,
    /// <summary>
    /// Shares 3 with Removed, so both names are the same value: a switch can list only one of them,
    /// and ToString on 3 may return either name.
    /// </summary>
    Resolved = 3,
    Installed = 4,
    InstallPending = 5,
    Superseded = 6,
    PartiallyInstalled = 7,
}

public enum DismReleaseType
{
    CriticalUpdate = 0,
    Driver = 1,
    FeaturePack = 2,
    Hotfix = 3,
    SecurityUpdate = 4,
    SoftwareUpdate = 5,
    Update = 6,
    UpdateRollup = 7,
    LanguagePack = 8,
    Foundation = 9,
    ServicePack = 10,
    Product = 11,
    LocalPack = 12,
    Other = 13,
    OnDemandPack = 14,
}
