using System.Security.AccessControl;
using System.Security.Principal;

namespace EvteTo.Horizon.PerformanceTracker.Log
{
    internal static class FileSystemUtility
    {
        /// <summary>
        /// Returns true only when the last matching rule of the current user or one of its groups,
        /// inherited rules included, is an Allow rule that grants every requested right.
        /// </summary>
        internal static bool HasDirectoryPermission(string path, FileSystemRights rights)
        {
            if (!System.IO.Directory.Exists(path))
                return false;

            if ((System.IO.File.GetAttributes(path) & System.IO.FileAttributes.Directory) == 0)
                return false;

            var directorySecurity = System.IO.Directory.GetAccessControl(path);
            if (directorySecurity == null)
                return false;

            var authorizationRuleCollection = directorySecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
            if (authorizationRuleCollection == null)
                return false;

            var allow = false;
            var identity = WindowsIdentity.GetCurrent();
            foreach (FileSystemAccessRule accessRule in authorizationRuleCollection)
            {
                if (accessRule.IdentityReference != identity.User && !identity.Groups.Contains(accessRule.IdentityReference))
                    continue;

                if ((rights & accessRule.FileSystemRights) == rights)
                {
                    if (accessRule.AccessControlType == AccessControlType.Deny)
                    {
                        allow = false;
                    }
                    else if (accessRule.AccessControlType == AccessControlType.Allow)
                    {
                        allow = true;
                    }
                }
            }

            return allow;
        }

        /// <summary>
        /// An existing directory counts only if the user can modify it; a missing one is created,
        /// and an exception from CreateDirectory goes to the caller.
        /// </summary>
        internal static bool TryCreateDirectory(string path)
        {
            if (System.IO.Directory.Exists(path))
            {
                if (FileSystemUtility.HasDirectoryPermission(path, System.Security.AccessControl.FileSystemRights.Modify))
                    return true;
            }
            else if (System.IO.Directory.CreateDirectory(path) != null)
            {
                return true;
            }

            return false;
        }
    }
}
