using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MelsaRa.SafeErase.Function.Platform;

/// <summary>
/// Checks that a folder (the service's own install folder) can only be changed by SYSTEM, the administrators and
/// TrustedInstaller.
/// </summary>
public static class InstallFolderCheck
{
    private const FileSystemRights ChangeRights = FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete
        | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    // NT SERVICE\TrustedInstaller, Windows' own installer: Full Control on every folder made under C:\Program Files
    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>
    /// One text per access rule of <paramref name="folder"/> that lets another account than SYSTEM, the
    /// administrators or TrustedInstaller change it; empty when the folder is protected. Inherit-only rules (such as
    /// CREATOR OWNER) grant nothing on the folder itself and are skipped.
    /// </summary>
    public static List<string> FindUnprotected(string folder)
    {
        var findings = new List<string>();
        var rules = new DirectoryInfo(folder).GetAccessControl()
            .GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier));
        foreach (FileSystemAccessRule rule in rules)
        {
            if (rule.AccessControlType != AccessControlType.Allow || (rule.FileSystemRights & ChangeRights) == 0
                || rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly))
                continue;

            var sid = (SecurityIdentifier)rule.IdentityReference;
            if (sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                || sid.Value == TrustedInstallerSid)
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
