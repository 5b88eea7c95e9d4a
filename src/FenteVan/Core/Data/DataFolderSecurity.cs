using System.Security.AccessControl;
using System.Security.Principal;

namespace FenteVan.Core.Data;

/// <summary>
/// The data folder is written by the service (LocalSystem) and by the UI (a signed-in user), so
/// it grants the local Users group modify rights, inherited by the files in it.
/// </summary>
public static class DataFolderSecurity
{
    public static void EnsureExists(string folder)
    {
        if (Directory.Exists(folder)) return;
        var dir = Directory.CreateDirectory(folder);
        try
        {
            var acl = dir.GetAccessControl();
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            dir.SetAccessControl(acl);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or NotImplementedException or UnauthorizedAccessException)
        {
            // Where ACLs can't be set (not Windows, or not elevated) the folder keeps what it inherits.
        }
    }
}
