namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// How an item was erased.
/// </summary>
public enum EraseOutcome
{
    Overwritten,
    DeletedCloudOnly,
    LinkRemoved,               // name of a symlink/junction removed; the target remains untouched
    HardLinkNameRemoved,       // file had further names: only this name removed, the content lives on
    LinkFollowed,              // link followed: target erased, link name removed
    /// <summary>
    /// The explicit 5 equals the implicit next value; inserting a member above it would give two
    /// members 5.
    /// </summary>
    OverwrittenLocationNotGuaranteed = 5 // overwritten, but not necessarily at the content's place on disk
}
