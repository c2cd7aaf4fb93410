namespace MelsaRa.SafeErase.Function.Configuration
{
    /// <summary>
    /// The switch a launcher (start menu, tray, shell extension) adds to say where SafeErase was started from,
    /// e.g. "/ORIGIN:TRAY". It concerns neither the tasks nor the files.
    /// </summary>
    public static class LaunchOrigin
    {
        public const string ArgumentPrefix = "/ORIGIN:";

        public static bool IsOriginArgument(string arg) =>
            arg?.StartsWith(ArgumentPrefix, StringComparison.OrdinalIgnoreCase) == true;
    }
}
