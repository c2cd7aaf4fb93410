namespace MelsaRa.SafeErase.Function.Utilities.Registry
{
    /// <summary>
    /// The four places of the uninstall information: HKLM and HKCU, each native and WOW6432Node.
    /// </summary>
    public enum UninstallHive
    {
        LocalMachine,
        LocalMachineWow,
        CurrentUser,
        CurrentUserWow
    }

    /// <summary>
    /// The result of erasing a registry trace.
    /// </summary>
    public enum RegistryTraceResult
    {
        Deleted,
        NotFound,
        NotAllowed,
        Failed
    }
}
