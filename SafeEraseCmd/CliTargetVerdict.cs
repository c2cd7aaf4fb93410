/*
 * Defines the possible verdicts on an erase target and the ways an erase can be confirmed.
 */
namespace MelsaRa.SafeErase.CLI;

internal enum CliTargetVerdict
{
    /// <summary>The target may be used.</summary>
    Allowed = 0,

    NotFullyQualified,

    Root,

    Protected,

    Invalid
}

internal enum EraseConfirmation
{
    Skip = 0,

    AnyKey,

    SecurityCode,

    NotPossible
}
