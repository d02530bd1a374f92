using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using VideoOS.Installation.Manager.Core.Oem;
using Microsoft.Extensions.Logging;

namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    public static class WindowsSecurityHelper
    {
        /// <summary>
        /// Built once on first read from the OEM brand and product abbreviation plus the suffix,
        /// then reused for the process lifetime; an empty result is rebuilt on the next read.
        /// </summary>
        private static string _allowedUsersLocalGroupName = "";
        private const string ALLOWED_USERS_GROUP_SUFFIX = " Allowed Users";

        /// <summary>
        /// Name of the local group whose members are allowed in when no group is passed to
        /// IsUserInGroup.
        /// </summary>
        public static string AllowedUsersLocalGroupName
        {
            get
            {
                if (string.IsNullOrEmpty(_allowedUsersLocalGroupName))
                    _allowedUsersLocalGroupName =
                        OemManager.GetAbbreviation(OemManager.BrandName, OemManager.ProductName) +
                        ALLOWED_USERS_GROUP_SUFFIX;

                return _allowedUsersLocalGroupName;
            }
        }

        /// <summary>
        /// Returns true when the identity is in the group, first by token roles and then by
        /// directory lookup; any exception, including a missing user or group, is logged and yields
        /// false.
        /// </summary>
        public static bool IsUserInGroup(this WindowsIdentity identity, ILogger logger, string groupName = null)
        {
            // Null or empty falls back to the allowed-users group, so callers cannot check against
            // an empty group name.
            if (string.IsNullOrEmpty(groupName))
                groupName = AllowedUsersLocalGroupName;

            try
            {
                var userName = identity.Name;
                var result = new WindowsPrincipal(identity).IsInRole(groupName);
                logger.LogInformation(
                    "Check if '{userName}' is in role '{groupName}' by WindowsPrincipal: {result}", userName,
                    groupName,
                    result);

                // A positive token check returns at once and skips the slower directory queries.
                if (result)
                    return true;

                // Optional: check manually
                using (var context = new PrincipalContext(ContextType.Domain))
                {
                    // Opening the domain context can throw on a machine outside a domain; that
                    // lands in the catch and yields false without reaching the local fallback.
                    var user = UserPrincipal.FindByIdentity(context, userName);
                    if (user != null)
                    {
                        result = IsMemberOf(user, context, groupName);
                    }
                    else
                    {
                        // Fallback local machine check → check current username
                        var parts = userName.Split('\\');
                        // A name without a backslash leaves machineName empty, so the local
                        // machine context is used.
                        var machineName = string.Empty;
                        if (parts.Length > 1) machineName = parts[0];

                        using (var userContext = string.IsNullOrEmpty(machineName) ?
                                   new PrincipalContext(ContextType.Machine) :
                                   new PrincipalContext(ContextType.Machine, machineName))
                        {
                            user = UserPrincipal.FindByIdentity(
                                userContext, userName);
                            // Not found in the domain or on the machine is an error, not a plain
                            // false, so it is logged by the catch.
                            if (user == null)
                                throw new Exception($"User '{userName}' not found in the domain or local machine.");
                            result = IsMemberOf(user, userContext, groupName);
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.LogError("An error occurred: {error}", ex);
                return false;
            }
        }

        /// <summary>
        /// Checks nested membership; throws when the group does not exist in the given context.
        /// </summary>
        private static bool IsMemberOf(UserPrincipal user, PrincipalContext context, string groupName)
        {
            var group = GroupPrincipal.FindByIdentity(context, groupName) ??
                        throw new Exception($"Group '{groupName}' not found on the local machine.");
            // true asks for recursive expansion, so members of nested groups count too.
            var members = group.GetMembers(true);
            if (members.Contains(user))
                return true;

            // Principals from different contexts may not compare equal, so a SID match is the
            // second test.
            var matchingMember = members.FirstOrDefault(m => m.Sid == user.Sid);
            return matchingMember is not null;
        }

        /// <summary>
        /// Adds an access control entry (ACE) to the specified directory's access control list (ACL). This method ensures the specified trustee (user identity) has the required file system rights to access the directory, and optionally applies this permission recursively to all files within the directory.
        /// </summary>
        /// <param name="directoryPath">The full path to the target directory.</param>
        /// <param name="fileSystemRights">The rights to grant (Read, Write, ExecuteFile, etc.).</param>
        /// <param name="sid">The Security Identifier (SID) of the user or group to grant the access to.</param>
        /// <param name="accessControlType">Allow or Deny - default is Allow.</param>
        /// <param name="recursive">If true, applies the permission to all existing files within the directory (but not subdirectories).</param>
        /// <returns>True if the ACL was successfully updated; otherwise, false.</returns>
        public static bool GrantAccessToFolder(string directoryPath,
            FileSystemRights fileSystemRights, SecurityIdentifier sid,
            AccessControlType accessControlType = AccessControlType.Allow, bool recursive = false)
        {
            // Any failure, including an unreadable ACL or a failing file in the recursive pass, is
            // only traced and returns false; a file that fails to get its rule is traced by
            // SetAccessToFile and does not stop the loop.
            try
            {
                // Ensure the directory exists
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                    System.Diagnostics.Trace.WriteLine("The directory is created Successfully");
                }

                System.Diagnostics.Trace.WriteLine($"Setting directory: [{directoryPath}], SID: {sid.AccountDomainSid}");
                DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);

                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();

                // The entry applies to the directory itself and to children created later;
                // existing files need the recursive option.
                directorySecurity.AddAccessRule(
                    new FileSystemAccessRule(
                        sid,
                        fileSystemRights,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        accessControlType));

                // Set the new ACL
                directoryInfo.SetAccessControl(directorySecurity);

                // Recursively apply to existing files if requested
                if (recursive)
                {
                    // Top-level files only, subdirectories are not visited.
                    foreach (var file in directoryInfo.GetFiles())
                    {
                        // File rules use the same accessControlType as the folder.
                        if (accessControlType == AccessControlType.Allow)
                        {
                            SetAccessToFile(file.FullName, fileSystemRights, sid);
                        }
                        else
                        {
                            try
                            {
                                FileSecurity fileSecurity = file.GetAccessControl();
                                fileSecurity.AddAccessRule(new FileSystemAccessRule(sid, fileSystemRights, accessControlType));
                                file.SetAccessControl(fileSecurity);
                            }
                            catch (Exception fileEx)
                            {
                                System.Diagnostics.Trace.TraceError($"Can't set access to '{file.FullName}'. Exception: {fileEx}");
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());

                return false;
            }
        }

        /// <summary>
        /// Ensures a directory exists and that <c>BUILTIN\Users</c> has read and
        /// traverse-execute access on it and on every existing descendant file and subdirectory.
        /// </summary>
        /// <remarks>
        /// Use this when the directory will be consumed by processes running under a non-admin
        /// interactive user account. Without <c>BUILTIN\Users</c> read on the directory and every
        /// existing child, such a process takes an <see cref="UnauthorizedAccessException"/> the
        /// moment it tries to enumerate or read a file.
        /// <para>
        /// A single ACE on the parent with <c>OBJECT_INHERIT_ACE | CONTAINER_INHERIT_ACE</c>
        /// only propagates forward - items already on disk miss the parent's ACL change. Sweeping
        /// the existing subtree is therefore mandatory in addition to the inheritable ACE; the
        /// inheritable ACE only protects items created later.
        /// </para>
        /// </remarks>
        /// <param name="directoryPath">The full path to the target directory.</param>
        /// <param name="logger">Optional logger; when provided, swallowed exceptions on individual
        /// children are reported at Debug, and a Warning is emitted on a top-level failure.</param>
        /// <returns><c>true</c> if the ACL was successfully applied (or already present and the
        /// subtree is already swept); otherwise <c>false</c>.</returns>
        public static bool EnsureDirectoryReadableByUsers(string directoryPath, ILogger logger = null)
        {
            // No-op on non-Windows - the function is a Windows ACL helper.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Only the directory is ensured on other platforms; true here says nothing about
                // permissions.
                Directory.CreateDirectory(directoryPath);
                return true;
            }

            try
            {
                Directory.CreateDirectory(directoryPath);

                var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                var directoryInfo = new DirectoryInfo(directoryPath);
                var directorySecurity = directoryInfo.GetAccessControl();

                // Skipping an existing matching entry keeps repeated calls from adding duplicate
                // entries.
                if (!HasExplicitInheritableReadAndExecuteAce(directorySecurity, usersSid))
                {
                    // PropagationFlags.None, as in GrantAccessToFolder, so the grant also covers
                    // the directory itself.
                    directorySecurity.AddAccessRule(new FileSystemAccessRule(
                        usersSid,
                        FileSystemRights.ReadAndExecute,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                    directoryInfo.SetAccessControl(directorySecurity);
                }

                // Sweep the existing subtree: re-enable inheritance wherever it has been broken and
                // remove explicit Deny entries for BUILTIN\Users, so existing children pick up the
                // inheritable ACE above.
                ReEnableInheritanceOnSubtree(directoryInfo, usersSid, logger);

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                if (logger != null)
                {
                    logger.LogWarning(
                        "Failed to grant BUILTIN\\Users read access on '{DirectoryPath}'. Consumers running as the interactive user may fail with UnauthorizedAccessException.",
                        directoryPath);
                }
                return false;
            }
        }

        /// <summary>
        /// Failures on one item are logged at Debug and the loop goes on, so a partial sweep still
        /// reports success to the caller.
        /// </summary>
        private static void ReEnableInheritanceOnSubtree(DirectoryInfo root, SecurityIdentifier rescueIdentity, ILogger logger)
        {
            // Each item currently on disk below `root` gets:
            //   1. inheritance re-enabled if its access rules are protected,
            //   2. any explicit Deny ACE on the rescue identity removed.
            foreach (var item in EnumerateDescendantsSafe(root, logger))
            {
                try
                {
                    switch (item)
                    {
                        case DirectoryInfo dir:
                            RescueDirectory(dir, rescueIdentity);
                            break;
                        case FileInfo file:
                            RescueFile(file, rescueIdentity);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    if (logger != null)
                    {
                        logger.LogDebug(
                            "Failed to re-enable ACL inheritance on '{Path}': {Error}",
                            item.FullName, ex.Message);
                    }
                }
            }
        }

        private static void RescueDirectory(DirectoryInfo dir, SecurityIdentifier rescueIdentity)
        {
            var security = dir.GetAccessControl();
            var dirtied = false;

            // Protected access rules block inheritance from above; clearing the protection lets
            // the parent's inheritable ACEs flow into this item.
            if (security.AreAccessRulesProtected)
            {
                // preserveInheritance false drops the copied inherited entries; the explicit
                // entries stay and the parent's inheritable ones then flow in.
                security.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
                dirtied = true;
            }

            // An explicit Deny ACE on the rescue identity would otherwise override every
            // inherited Allow grant. Strip any Deny ACE that names the identity we're rescuing.
            if (PurgeExplicitDenyAces(security, rescueIdentity))
                dirtied = true;

            // The ACL is written back only when changed, which avoids a write per untouched item
            // on large trees.
            if (dirtied)
                dir.SetAccessControl(security);
        }

        private static void RescueFile(FileInfo file, SecurityIdentifier rescueIdentity)
        {
            var security = file.GetAccessControl();
            var dirtied = false;

            if (security.AreAccessRulesProtected)
            {
                security.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
                dirtied = true;
            }

            if (PurgeExplicitDenyAces(security, rescueIdentity))
                dirtied = true;

            if (dirtied)
                file.SetAccessControl(security);
        }

        /// <summary>
        /// Returns true when at least one explicit Deny entry for the identity was removed;
        /// inherited Deny entries are left alone.
        /// </summary>
        private static bool PurgeExplicitDenyAces(FileSystemSecurity security, SecurityIdentifier identity)
        {
            // GetAccessRules returns a snapshot, so removing entries while iterating it is
            // allowed.
            var rules = security.GetAccessRules(true, false, typeof(SecurityIdentifier));
            var removed = false;
            foreach (FileSystemAccessRule rule in rules)
            {
                if (rule.AccessControlType != AccessControlType.Deny)
                    continue;
                if (!identity.Equals(rule.IdentityReference))
                    continue;

                // RemoveAccessRuleSpecific exists only on the concrete security types, hence the
                // type switch.
                if (security is DirectorySecurity dirSecurity)
                    dirSecurity.RemoveAccessRuleSpecific(rule);
                else if (security is FileSecurity fileSecurity)
                    fileSecurity.RemoveAccessRuleSpecific(rule);
                removed = true;
            }
            return removed;
        }

        /// <summary>
        /// True only for an explicit Allow entry holding at least ReadAndExecute with container or
        /// object inheritance; either flag is enough.
        /// </summary>
        private static bool HasExplicitInheritableReadAndExecuteAce(DirectorySecurity security, SecurityIdentifier identity)
        {
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            {
                if (rule.AccessControlType != AccessControlType.Allow)
                    continue;
                if (!identity.Equals(rule.IdentityReference))
                    continue;
                if ((rule.FileSystemRights & FileSystemRights.ReadAndExecute) != FileSystemRights.ReadAndExecute)
                    continue;
                if ((rule.InheritanceFlags & (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)) == 0)
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Enumeration is lazy, so errors raised while iterating are not caught here, only those
        /// from starting it.
        /// </summary>
        private static IEnumerable<FileSystemInfo> EnumerateDescendantsSafe(DirectoryInfo root, ILogger logger)
        {
            // AllDirectories + ignore inaccessible - a single inaccessible item should not
            // abort the rescue of the rest of the tree.
            EnumerationOptions options = new EnumerationOptions() { RecurseSubdirectories = true, IgnoreInaccessible = true };
            try
            {
                return root.EnumerateFileSystemInfos("*", options);
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogDebug(
                        "Failed to enumerate descendants of '{Path}': {Error}",
                        root.FullName, ex.Message);
                }
                return Array.Empty<FileSystemInfo>();
            }
        }

        // grant permissions to files
        public static bool SetAccessToFile(string filePath, FileSystemRights fileSystemRights,
            SecurityIdentifier sid = null)
        {
            // A missing file is reported and yields false; nothing is created.
            if (!File.Exists(filePath))
            {
                System.Diagnostics.Trace.TraceError($"Can't set access - file '{filePath}' does not exist!");
                return false;
            }

            // Null SID means BUILTIN\Users.
            if (sid == null)
                sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            
            try
            {
                FileInfo fileInfo = new FileInfo(filePath);
                FileSecurity fileSecurity = fileInfo.GetAccessControl();

                // No inheritance flags, so the entry applies to this file alone.
                FileSystemAccessRule fileSystemAccessRule = new FileSystemAccessRule(
                    sid, fileSystemRights, AccessControlType.Allow);
                // Add the modified rule to the FileSecurity object.
                fileSecurity.AddAccessRule(fileSystemAccessRule);
                // Set the updated FileSecurity back to the FileInfo.
                fileInfo.SetAccessControl(fileSecurity);
                System.Diagnostics.Trace.WriteLine($"Access control set for '{filePath}'.");
                return true;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError($"Can't set access to '{filePath}'. Exception: {e}");
                return false;
            }
        }

        /// <summary>
        /// A null value throws; the resulting SecureString is left writable and owned by the
        /// caller.
        /// </summary>
        public static SecureString ToSecureString(string value)
        {
            SecureString secureString = new SecureString();

            foreach (char c in value)
                secureString.AppendChar(c);

            return secureString;
        }

        /// <summary>
        /// Encrypt string using Windows API
        /// </summary>
        /// <param name="plainText">Text that need to be encrypted</param>
        public static string EncryptByWindowsApi(string plainText, string optionalEntropy = null, DataProtectionScope protectionScope = DataProtectionScope.LocalMachine, Encoding encoder = null)
        {
            // The same encoding and entropy must be used in DecryptByWindowsApi or decryption
            // fails.
            if (encoder == null)
                encoder = Encoding.UTF8;

            byte[] plainTextBytes = encoder.GetBytes(plainText);
            byte[] optionalEntropyBytes = optionalEntropy == null ? null : encoder.GetBytes(optionalEntropy);
            // LocalMachine scope lets any account on this machine decrypt; the result cannot be
            // decrypted on another machine.
            return Convert.ToBase64String(ProtectedData.Protect(plainTextBytes, optionalEntropyBytes, protectionScope));
        }

        /// <summary>
        /// Description (decrypt string using Windows API):
        /// https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.protecteddata
        /// </summary>
        /// <param name="encryptedText">Text that need to be decrypted</param>
        public static string DecryptByWindowsApi(string encryptedText, string optionalEntropy = null, DataProtectionScope protectionScope = DataProtectionScope.LocalMachine, Encoding encoder = null)
        {
            if (encoder == null)
                encoder = Encoding.UTF8;

            // Invalid Base64 throws FormatException, and wrong entropy or scope makes Unprotect
            // throw CryptographicException; nothing is caught here.
            byte[] encryptedTextBytes = Convert.FromBase64String(encryptedText);
            byte[] optionalEntropyBytes = optionalEntropy == null ? null : encoder.GetBytes(optionalEntropy);
            byte[] plainTextBytes = ProtectedData.Unprotect(encryptedTextBytes, optionalEntropyBytes, protectionScope);
            return encoder.GetString(plainTextBytes);
        }
    }
}
