using System;
using System.Text.RegularExpressions;

namespace MelsaRa.SafeErase.Function.Platform;

/// <summary>
/// Whose recycle bins an erase of the recycle bin reaches.
/// </summary>
public static class TrashOwner
{
    /// <summary>The recycle bins of all users.</summary>
    public const string AllUsers = "*";

    /// <summary>
    /// Whether the owner names the recycle bins of one user (a SID) or of all users ("*").
    /// </summary>
    public static bool IsValid(string userSid)
    {
        if (string.IsNullOrWhiteSpace(userSid))
            return false;

        if (userSid == AllUsers)
            return true;

        return SidFormat.IsMatch(userSid);
    }

    // The string form of a SID: S-1-<authority>-<sub authorities>, as the recycle bin folders are named.
    private static readonly Regex SidFormat = new(@"^S-1-\d+(-\d+)+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The owner whose recycle bins a client may reach: the one it asked for when that is the client itself,
    /// or all users ("*") for a client started as administrator; the client when it asked for none.
    /// </summary>
    /// <exception cref="ArgumentException">The client asked for the recycle bins of another user.</exception>
    public static string ForClient(string? requested, string? clientSid, bool isAdministrator = false)
    {
        if (string.IsNullOrEmpty(requested))
            return clientSid ?? string.Empty;

        if (clientSid == null || string.Equals(requested, clientSid, StringComparison.OrdinalIgnoreCase)
            || (isAdministrator && requested == AllUsers))
            return requested;

        throw new ArgumentException($"The recycle bin of {requested} was asked for by {clientSid}; a request may only ever name the user it came from.");
    }
}
