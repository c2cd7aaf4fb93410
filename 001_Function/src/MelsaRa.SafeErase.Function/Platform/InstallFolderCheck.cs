using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MelsaRa.SafeErase.Function.Platform;

/// <summary>
/// Checks that a folder (the service's own install folder) can only be changed by SYSTEM and the administrators.
/// </summary>
public static class InstallFolderCheck
{
    private const FileSystemRights ChangeRights = FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete
        | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>
    /// One text per access rule of <paramref name="folder"/> that lets another account than SYSTEM or the
    /// administrators change it; empty when the folder is protected.
    /// </summary>
    public static List<string> FindUnprotected(string folder)
    {
        var findings = new List<string>();
        var rules = new DirectoryInfo(folder).GetAccessControl()
            .GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier));
        foreach (FileSystemAccessRule rule in rules)
        {
            if (rule.AccessControlType != AccessControlType.Allow || (rule.FileSystemRights & ChangeRights) == 0)
                continue;

            var sid = (SecurityIdentifier)rule.IdentityReference;
            if (sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
                continue;

            string name = sid.Value;
            try
            {
                name = sid.Translate(typeof(NTAccount)).Value;
            }
            catch (IdentityNotMappedException)
            {
            }
            findings.Add($"{name}: {rule.FileSystemRights & ChangeRights}");
        }
        return findings;
    }
}
