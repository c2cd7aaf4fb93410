namespace MelsaRa.SafeErase.CLI;

/// <summary>
/// How an erasure of a disk or partition is confirmed.
/// </summary>
internal static class EraseConfirmationRule
{
    /// <summary>
    /// An operating system always needs the security code typed at the console (--yes does not replace it);
    /// otherwise --yes skips the question, and without a console nobody can answer it.
    /// </summary>
    public static EraseConfirmation Decide(bool containsOperatingSystem, bool yes, bool inputRedirected)
    {
        if (containsOperatingSystem)
            return inputRedirected ? EraseConfirmation.NotPossible : EraseConfirmation.SecurityCode;
        if (yes)
            return EraseConfirmation.Skip;
        return inputRedirected ? EraseConfirmation.NotPossible : EraseConfirmation.AnyKey;
    }
}
