/*
 * Decides whether the automation folder or a custom action file may be used, by checking that each
 * path is a drive-letter path on a ready, non-network drive, is not a reparse point, and is owned
 * and writable only by accepted accounts. The accepted accounts are two built-in SIDs, the current
 * user's SID and, when it can be resolved, TrustedInstaller's SID. The public entry points
 * normalize the path first, then resolve those SIDs, then run CheckObject on each target and on
 * every parent folder up to the drive root. Every check returns false with a reason string at the
 * first failure, and any exception also becomes false.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

public static class HelperTrustPolicy
{
    private const string SystemSid = "S-1-5-18";
    private const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>
    /// Ordinal, case-sensitive comparison. An empty currentUserSid or trustedInstallerSid never
    /// matches, so an unresolved identity only narrows the accepted set.
    /// </summary>
    public static bool IsTrustedSid(string sid, string currentUserSid, string trustedInstallerSid)
    {
        if (string.IsNullOrEmpty(sid)) return false;
        return string.Equals(sid, SystemSid, StringComparison.Ordinal) ||
            string.Equals(sid, AdministratorsSid, StringComparison.Ordinal) ||
            (!string.IsNullOrEmpty(currentUserSid) &&
                string.Equals(sid, currentUserSid, StringComparison.Ordinal)) ||
            (!string.IsNullOrEmpty(trustedInstallerSid) &&
                string.Equals(sid, trustedInstallerSid, StringComparison.Ordinal));
    }

    /// <summary>
    /// Rights are unsafe if any single bit overlaps. For example, a rule granting Write plus
    /// ReadAndExecute counts for the object itself but not for an ancestor, because ancestors leave
    /// out Write and only delete, permission-change and ownership rights count there. Inherit-only
    /// rules may hold the generic bits: GENERIC_ALL (0x10000000) counts everywhere, GENERIC_WRITE
    /// (0x40000000) where Write does.
    /// </summary>
    public static bool HasMutationRights(FileSystemRights rights, bool ancestor)
    {
        FileSystemRights dangerousRights = FileSystemRights.DeleteSubdirectoriesAndFiles |
            FileSystemRights.Delete |
            FileSystemRights.ChangePermissions |
            FileSystemRights.TakeOwnership |
            (FileSystemRights)0x10000000;
        // FileSystemRights.Write combines several write bits (data, append, attributes, extended
        // attributes), so granting any one of them is enough to match.
        if (!ancestor) dangerousRights |= FileSystemRights.Write | (FileSystemRights)0x40000000;
        return (rights & dangerousRights) != 0;
    }

    /// <summary>
    /// Finds an Allow rule that applies to the object itself, grants mutation rights, and names an
    /// account outside the accepted SIDs. Deny rules never make a path unsafe.
    /// </summary>
    public static bool IsUnsafeAllowRule(
        FileSystemAccessRule rule,
        string currentUserSid,
        string trustedInstallerSid,
        bool ancestor)
    {
        if (rule == null || rule.AccessControlType != AccessControlType.Allow) return false;
        // Inherit-only rules do not apply to this object, so they are left to
        // IsUnsafeInheritedChildRule.
        if ((rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) return false;
        if (!HasMutationRights(rule.FileSystemRights, ancestor)) return false;
        // An identity that is not a SecurityIdentifier cannot be compared with the accepted SIDs,
        // so it is treated as unsafe.
        SecurityIdentifier sid = rule.IdentityReference as SecurityIdentifier;
        return sid == null ||
            !IsTrustedSid(sid.Value, currentUserSid, trustedInstallerSid);
    }

    /// <summary>
    /// Covers inherit-only Allow rules that will apply to files or folders created later inside a
    /// directory. For these, Write always counts, since the future children are direct targets.
    /// </summary>
    public static bool IsUnsafeInheritedChildRule(
        FileSystemAccessRule rule,
        string currentUserSid,
        string trustedInstallerSid)
    {
        if (rule == null || rule.AccessControlType != AccessControlType.Allow) return false;
        if ((rule.PropagationFlags & PropagationFlags.InheritOnly) == 0) return false;
        if ((rule.InheritanceFlags & (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)) == 0)
            return false;
        if (!HasMutationRights(rule.FileSystemRights, false)) return false;
        SecurityIdentifier sid = rule.IdentityReference as SecurityIdentifier;
        // Rules for this one literal SID are skipped before the accepted-SID comparison.
        if (sid != null && string.Equals(sid.Value, "S-1-3-0", StringComparison.Ordinal))
            return false;
        return sid == null ||
            !IsTrustedSid(sid.Value, currentUserSid, trustedInstallerSid);
    }

    /// <summary>
    /// Returns false only when the current user's SID cannot be read. A missing TrustedInstaller
    /// SID leaves an empty string instead of failing.
    /// </summary>
    private static bool ResolveTrustedIdentities(
        out string currentUserSid,
        out string trustedInstallerSid,
        out string reason)
    {
        currentUserSid = "";
        trustedInstallerSid = "";
        reason = "";
        try
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                if (identity.User == null)
                {
                    reason = "The current Windows account could not be verified.";
                    return false;
                }
                currentUserSid = identity.User.Value;
            }
            try
            {
                NTAccount account = new NTAccount(
                    "NT SERVICE",
                    "TrustedInstaller");
                SecurityIdentifier sid =
                    account.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (sid != null) trustedInstallerSid = sid.Value;
            }
            catch
            {
                // TrustedInstaller may be unavailable; the remaining trusted SIDs
                // still make the location checks fail closed.
            }
            return !string.IsNullOrEmpty(currentUserSid);
        }
        catch
        {
            reason = "The current Windows account could not be verified.";
            return false;
        }
    }

    /// <summary>
    /// Accepts only the "X:\" or "X:/" form, with an ASCII letter. UNC paths, relative paths and
    /// drive-relative paths such as "C:tools" are rejected before any file system call.
    /// </summary>
    private static bool NormalizeLocalPath(
        string path,
        out string fullPath,
        out string reason)
    {
        fullPath = "";
        reason = "";
        try
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length < 3 ||
                path[1] != ':' || (path[2] != '\\' && path[2] != '/') ||
                !((path[0] >= 'A' && path[0] <= 'Z') ||
                  (path[0] >= 'a' && path[0] <= 'z')))
            {
                reason = "Automation requires a fully qualified local Windows path.";
                return false;
            }
            // GetFullPath resolves "." and ".." segments, so the drive check and later checks see
            // the final location.
            fullPath = Path.GetFullPath(path);
            string root = Path.GetPathRoot(fullPath);
            DriveInfo drive = new DriveInfo(root);
            // A drive that is not ready, or whose type is network, unknown or has no root, is
            // rejected. All other drive types pass.
            if (!drive.IsReady || drive.DriveType == DriveType.Network ||
                drive.DriveType == DriveType.Unknown ||
                drive.DriveType == DriveType.NoRootDirectory)
            {
                reason = "Automation requires a local drive with verifiable permissions.";
                return false;
            }
            return true;
        }
        catch
        {
            reason = "The automation path or its local drive could not be verified.";
            return false;
        }
    }

    /// <summary>
    /// Checks in a fixed order: link attribute, expected file or folder type, a readable DACL
    /// containing only plain allow or deny entries, an accepted owner, then each access rule. A
    /// path that does not exist makes GetAttributes throw, which lands in the catch and returns
    /// false.
    /// </summary>
    private static bool CheckObject(
        string path,
        bool directory,
        bool ancestor,
        string currentUserSid,
        string trustedInstallerSid,
        out string reason)
    {
        reason = "";
        try
        {
            FileAttributes attributes = File.GetAttributes(path);
            // Rejecting reparse points here stops the later ACL checks from reading a link's own
            // security instead of its target's.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                reason = "Automation cannot use a reparse point or linked path: " + path;
                return false;
            }
            if (((attributes & FileAttributes.Directory) != 0) != directory)
            {
                reason = "The automation path has an unexpected object type: " + path;
                return false;
            }

            FileSystemSecurity security = directory
                ? (FileSystemSecurity)new DirectoryInfo(path).GetAccessControl(
                    AccessControlSections.Access | AccessControlSections.Owner)
                : new FileInfo(path).GetAccessControl(
                    AccessControlSections.Access | AccessControlSections.Owner);
            // The raw descriptor is read so that ACE types the managed rule collection would not
            // expose, such as callback or object ACEs, are rejected.
            byte[] descriptorBytes = security.GetSecurityDescriptorBinaryForm();
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(descriptorBytes, 0);
            if ((descriptor.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0 ||
                descriptor.DiscretionaryAcl == null)
            {
                reason = "Automation requires a verifiable access-control list: " + path;
                return false;
            }
            foreach (GenericAce ace in descriptor.DiscretionaryAcl)
            {
                CommonAce common = ace as CommonAce;
                if (common == null || common.IsCallback ||
                    (common.AceQualifier != AceQualifier.AccessAllowed &&
                     common.AceQualifier != AceQualifier.AccessDenied))
                {
                    reason = "The automation path uses unsupported access-control rules: " + path;
                    return false;
                }
            }

            // The owner can change the DACL whatever it says, so an owner outside the accepted
            // SIDs fails even when every rule passes.
            SecurityIdentifier owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner == null ||
                !IsTrustedSid(owner.Value, currentUserSid, trustedInstallerSid))
            {
                reason = "The automation path is owned by another Windows account: " + path;
                return false;
            }

            // Request rules as SIDs so they can be compared with the trusted SIDs.
            AuthorizationRuleCollection rules = security.GetAccessRules(
                true,
                true,
                typeof(SecurityIdentifier));
            foreach (AuthorizationRule authorization in rules)
            {
                FileSystemAccessRule rule = authorization as FileSystemAccessRule;
                // The rule collection holds both explicit and inherited rules. For a directory
                // that is itself a target rather than an ancestor, inherit-only rules aimed at
                // future children are also checked.
                if (rule == null ||
                    IsUnsafeAllowRule(rule, currentUserSid, trustedInstallerSid, ancestor) ||
                    (directory && !ancestor && IsUnsafeInheritedChildRule(
                        rule, currentUserSid, trustedInstallerSid)))
                {
                    reason = "Another Windows account can change the automation path: " + path;
                    return false;
                }
            }
            return true;
        }
        catch
        {
            reason = "The automation path or its permissions could not be verified: " + path;
            return false;
        }
    }

    /// <summary>
    /// Walks from the immediate parent up to the drive root, checking each folder as a directory.
    /// When immediateParentIsProtected is true, only the first parent is checked with Write
    /// included and inherit-only child rules. Example: for C:\Tools\a.exe with true, C:\Tools gets
    /// the full check and C:\ gets the ancestor check.
    /// </summary>
    private static bool CheckParentChain(
        string path,
        bool immediateParentIsProtected,
        string currentUserSid,
        string trustedInstallerSid,
        out string reason)
    {
        reason = "";
        DirectoryInfo parent = Directory.GetParent(path);
        bool isImmediateParent = true;
        while (parent != null)
        {
            bool ancestor = !isImmediateParent || !immediateParentIsProtected;
            if (!CheckObject(parent.FullName, true, ancestor,
                    currentUserSid, trustedInstallerSid, out reason))
                return false;
            isImmediateParent = false;
            parent = parent.Parent;
        }
        return true;
    }

    /// <summary>
    /// The folder itself, its parents and the helpers folder must pass. The two listed files must
    /// also exist and pass. Each listed data file is checked only if it exists.
    /// </summary>
    public static bool CheckAutomationLocation(string appDirectory, out string reason)
    {
        reason = "";
        string root;
        if (!NormalizeLocalPath(appDirectory, out root, out reason)) return false;
        string currentUserSid;
        string trustedInstallerSid;
        if (!ResolveTrustedIdentities(out currentUserSid, out trustedInstallerSid, out reason))
            return false;
        try
        {
            // The folder itself is checked with Write included, while all of its parents get the
            // ancestor check, because false is passed for the immediate parent.
            if (!CheckObject(root, true, false, currentUserSid, trustedInstallerSid, out reason) ||
                !CheckParentChain(root, false, currentUserSid, trustedInstallerSid, out reason))
                return false;
            string helpers = Path.Combine(root, "helpers");
            if (!CheckObject(helpers, true, false, currentUserSid, trustedInstallerSid, out reason))
                return false;
            string[] files = new string[] {
                Path.Combine(helpers, "GameLaunchWatcher.ps1"),
                Path.Combine(root, "GameQueueNotifier.exe")
            };
            foreach (string file in files)
                if (!CheckObject(file, false, false, currentUserSid, trustedInstallerSid, out reason))
                    return false;
            string[] dataNames = new string[] {
                "automation-profiles.json", "automation-profiles.json.bak",
                "profiles.json", "profiles.json.bak"
            };
            foreach (string name in dataNames)
            {
                string fullPath = Path.Combine(root, name);
                try
                {
                    // Only a missing file or folder is skipped. Any other exception from this
                    // probe falls to the outer catch, and the whole location fails.
                    File.GetAttributes(fullPath);
                }
                catch (FileNotFoundException)
                {
                    continue;
                }
                catch (DirectoryNotFoundException)
                {
                    continue;
                }
                if (!CheckObject(fullPath, false, false, currentUserSid, trustedInstallerSid, out reason))
                    return false;
            }
            return true;
        }
        catch
        {
            reason = "The Portable automation folder or its permissions could not be verified.";
            return false;
        }
    }

    /// <summary>
    /// The custom action file gets the full check. Its containing folder also counts Write, since
    /// write access there would let another account replace the file.
    /// </summary>
    public static bool CheckCustomAction(string path, out string reason)
    {
        reason = "";
        string fullPath;
        if (!NormalizeLocalPath(path, out fullPath, out reason))
            return false;
        string currentUserSid;
        string trustedInstallerSid;
        if (!ResolveTrustedIdentities(out currentUserSid, out trustedInstallerSid, out reason))
            return false;
        try
        {
            return CheckObject(fullPath, false, false,
                    currentUserSid, trustedInstallerSid, out reason) &&
                CheckParentChain(fullPath, true, currentUserSid, trustedInstallerSid, out reason);
        }
        catch
        {
            reason = "The custom action or its parent-folder permissions could not be verified.";
            return false;
        }
    }
}
