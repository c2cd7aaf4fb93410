using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MelsaRa.SafeErase.Function.Agent.Communication;

/// <summary>
/// Reads a named-pipe object's owning principal and validates it against the agent's trust model.
/// </summary>
internal static class AgentPipeOwner
{
    /// <summary>
    /// True when the SID is an account SafeErase permits to connect: the machine's <see cref="WellKnownSidType.LocalSystemSid"/>
    /// (the service account) or the <see cref="WellKnownSidType.BuiltinAdministratorsSid"/> group (elevated admins).
    /// </summary>
    public static bool IsTrusted(SecurityIdentifier? owner)
    {
        // A null owner is never trusted. Only LocalSystem or the Administrators group passes; any
        // other account, including a non-elevated user, fails.
        return owner != null
            && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
                || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
    }

    /// <summary>
    /// The owning account of the pipe's underlying kernel object.
    /// Returns <c>null</c> if the object has no owner.
    /// </summary>
    public static SecurityIdentifier? OwnerOf(PipeStream pipe)
    {
        // The `as` cast yields null instead of throwing, so an ownerless object reaches IsTrusted
        // as null and is rejected.
        return pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
    }
}
