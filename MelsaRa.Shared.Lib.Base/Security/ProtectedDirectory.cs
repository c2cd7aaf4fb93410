using System.Security.AccessControl;
using System.Security.Principal;

namespace MelsaRa.Shared.Lib.Base.Security
{
    /// <summary>
    /// Folders only LocalSystem and the Administrators may change (e.g. the log folder of a service):
    /// an ordinary user can neither plant nor alter files in them.
    /// </summary>
    public static class ProtectedDirectory
    {
        /// <summary>
        /// Creates the folder if missing and gives it an access list of its own (nothing inherited):
        /// full control for LocalSystem and the Administrators, nothing for anyone else.
        /// </summary>
        /// <param name="directory">The folder.</param>
        /// <param name="error">Why the folder could not be created or protected; null on success.</param>
        /// <returns>True when the folder exists and is protected.</returns>
        public static bool TryCreate(string directory, out string? error)
        {
            error = null;
            try
            {
                DirectorySecurity security = new DirectorySecurity();
                security.SetAccessRuleProtection(true, false);
                SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                foreach (SecurityIdentifier sid in new[] { new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), administrators })
                {
                    security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                }
                security.SetOwner(administrators);

                DirectoryInfo info = new DirectoryInfo(directory);
                if (info.Exists)
                    info.SetAccessControl(security);
                else
                {
                    if (info.Parent != null)
                        info.Parent.Create();
                    info.Create(security);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
