/*
 * Turns a user name typed in one of several forms into a Credentials record, and can check a
 * password against it. TransformCredentials splits the name into account and domain and resolves
 * the SID through GetUserSID. It sets IsAdministrator by matching that SID against the local
 * Administrators group, which is read through NetLocalGroupGetMembers. When the machine is
 * domain-joined it also builds a UPN. IsInDomain queries NetGetJoinInformation afresh on every
 * call, and several paths call it more than once. Most public methods trace errors and return an
 * empty string, false or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace VideoOS.Installer.Framework.Utilities
{
    /// <summary>
    /// Windows only, because every path ends in Netapi32, advapi32 or System.DirectoryServices.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class CredentialsHelper
    {
        /// <summary>
        /// Values follow the NETSETUP_JOIN_STATUS order, so the declaration order must not change.
        /// </summary>
        public enum NetJoinStatus
        {
            /// <summary>
            /// The explicit zero fixes the rest: Unjoined is 1, WorkgroupName 2 and DomainName 3,
            /// matching the integers the native call writes into status.
            /// </summary>
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        /// <summary>
        /// Must match the native level-2 layout, because the buffer is walked by Marshal.SizeOf
        /// strides.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LOCALGROUP_MEMBERS_INFO_2
        {
            /// <summary>
            /// Points into the same native buffer as the entry itself, so it is only usable until
            /// NetApiBufferFree releases that buffer.
            /// </summary>
            public IntPtr lgrmi2_sid;
            public int lgrmi2_sidusage;
            /// <summary>
            /// PtrToStructure copies this Unicode text into a managed string, so the copy outlives
            /// the native buffer.
            /// </summary>
            public string lgrmi2_domainandname;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct LOCALGROUP_INFO_1
        {
            public IntPtr lpszGroupName;
            public IntPtr lpszComment;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct LOCALGROUP_MEMBERS_INFO_1
        {
            public IntPtr lgrmi1_sid;
            public IntPtr lgrmi1_sidusage;
            public IntPtr lgrmi1_name;
        }
        /// <summary>
        /// The Win32 success code that IsInDomain compares the NetGetJoinInformation return value
        /// against.
        /// </summary>
        public const int ErrorSuccess = 0;

        /// <summary>
        /// The domain out-pointer is allocated by the API and must be released with
        /// NetApiBufferFree. SetLastError lets the parameterless Win32Exception in IsInDomain read
        /// the last error code.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NetGetJoinInformation(string server, out IntPtr domain, out NetJoinStatus status);

        [DllImport("Netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// On failure the ref string is left as it was passed in, which callers rely on by passing
        /// null and testing for empty.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ConvertSidToStringSid(IntPtr sid, [In] [Out] [MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);

        /// <summary>
        /// resume_handle is passed as a plain IntPtr, so IntPtr.Zero means no resumed enumeration.
        /// </summary>
        [DllImport("NetAPI32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupGetMembers([MarshalAs(UnmanagedType.LPWStr)] string servername,
            [MarshalAs(UnmanagedType.LPWStr)] string localgroupname,
            int level,
            out IntPtr bufptr,
            int prefmaxlen,
            out int entriesread,
            out int totalentries,
            IntPtr resume_handle);
        /// <summary>
        /// Returns one text line per member for diagnostics. The return code is ignored; a failure
        /// gives an empty list.
        /// </summary>
        public static IEnumerable<string> GetLocalGroupMembers(string serverName, string groupName)
        {
            var result = new List<string>();
            int QueryLevel = 2;
            IntPtr pResumeHandle = IntPtr.Zero;
            LOCALGROUP_MEMBERS_INFO_2[] Members = null;

            // prefmaxlen -1 (MAX_PREFERRED_LENGTH) fetches every member in one buffer, so no
            // resume handle is needed.
            int result1 = NetLocalGroupGetMembers(serverName, groupName, QueryLevel, out var pBuff, -1, out var EntriesRead, out var TotalRead, pResumeHandle);

            if (EntriesRead > 0)
            {
                Members = new LOCALGROUP_MEMBERS_INFO_2[EntriesRead];
                IntPtr iter = pBuff;

                // Entries sit back to back with a stride of Marshal.SizeOf. On 64-bit that is 8
                // for the pointer, 4 for the int plus 4 padding, and 8 for the string pointer, so
                // entry i starts at pBuff + 24 * i.
                for (int i = 0; i < EntriesRead; i++)
                {
                    Members[i] = Marshal.PtrToStructure<LOCALGROUP_MEMBERS_INFO_2>(iter);
                    iter += Marshal.SizeOf(typeof(LOCALGROUP_MEMBERS_INFO_2));
                    // The SID is printed as a pointer value, not as S-1-... text.
                    result.Add($"Name: [{Members[i].lgrmi2_domainandname}], SID: [{Members[i].lgrmi2_sid}], SID Usage: [{Members[i].lgrmi2_sidusage}]");
                }
                // The buffer is only freed when entries were read.
                NetApiBufferFree(pBuff);
            }

            return result;
        }

        /// <summary>
        /// Reads the local machine (null server) and returns the string SIDs; members whose SID
        /// conversion fails are skipped.
        /// </summary>
        public static List<string> GetLocalGroupMembersSids(string groupName)
        {
            var result = new List<string>();
            int QueryLevel = 2;
            IntPtr pResumeHandle = IntPtr.Zero;
            LOCALGROUP_MEMBERS_INFO_2[] Members = null;

            int result1 = NetLocalGroupGetMembers(null, groupName, QueryLevel, out var pBuff, -1, out var EntriesRead, out var TotalRead, pResumeHandle);

            if (EntriesRead > 0)
            {
                Members = new LOCALGROUP_MEMBERS_INFO_2[EntriesRead];
                IntPtr iter = pBuff;

                for (int i = 0; i < EntriesRead; i++)
                {
                    Members[i] = Marshal.PtrToStructure<LOCALGROUP_MEMBERS_INFO_2>(iter);
                    iter += Marshal.SizeOf(typeof(LOCALGROUP_MEMBERS_INFO_2));
                    // Reset on every entry so that a failed conversion cannot reuse the previous
                    // member's SID.
                    string ssid = null;
                    // The bool result is ignored; a null or empty ssid is what signals failure.
                    ConvertSidToStringSid(Members[i].lgrmi2_sid, ref ssid);
                    if(!string.IsNullOrEmpty(ssid))
                    {
                        result.Add(ssid);
                    }
                }
                // Freed only after every SID has been converted, because each lgrmi2_sid points
                // into this buffer.
                NetApiBufferFree(pBuff);
            }

            return result;
        }

        /// <summary>
        /// Throws when the query fails, so that a failure is not taken to mean workgroup. The
        /// domain buffer is freed before the result is checked.
        /// </summary>
        public static bool IsInDomain()
        {
            var joinStatus = NetJoinStatus.NetSetupUnknownStatus;
            IntPtr pDomain = IntPtr.Zero;
            // A null server name asks about the local computer.
            int result = NetGetJoinInformation(null, out pDomain, out joinStatus);

            if (pDomain != IntPtr.Zero)
            {
                NetApiBufferFree(pDomain);
            }

            if (result == ErrorSuccess)
            {
                // Only a domain join counts, so unjoined, workgroup and unknown status all return
                // false.
                return joinStatus == NetJoinStatus.NetSetupDomainName;
            }

            // Callers such as GetUserSID and TransformCredentials catch this and turn it into an
            // empty or null result.
            throw new Exception("Domain Info Get Failed", new System.ComponentModel.Win32Exception());
        }

        /// <summary>
        /// Plain holder filled by TransformCredentials. Password stays a SecureString and is only
        /// decrypted inside ValidateCredentials.
        /// </summary>
        public class Credentials
        {
            public string UPN { get; set; }
            public bool IsAdministrator { get; set; }
            public string Sid { get; set; }
            public string Username { get; set; }
            public SecureString Password { get; set; }
            public string Domain { get; set; }
            public UserType UserType { get; set; }

            /// <summary>
            /// Returns an empty string when the account cannot be resolved; callers then get
            /// IsAdministrator false.
            /// </summary>
            public static string GetUserSID(string username, string domainName)
            {
                try
                {
                    NTAccount account; ;

                    // If IsInDomain throws, the catch below turns it into an empty string.
                    if (IsInDomain())
                    {
                        account = new NTAccount(domainName, username);
                    }
                    else
                    {
                        // Outside a domain the name alone is translated, so domainName is ignored.
                        account = new NTAccount(username);
                    }

                    // Translate throws when the name cannot be mapped, which also lands in the
                    // catch.
                    SecurityIdentifier identifier = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));

                    return identifier.ToString();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                    return string.Empty;
                }
            }

            /// <summary>
            /// Compares against the local group named "Administrators", which matches by name;
            /// membership through nested groups is not seen.
            /// </summary>
            public static bool IsInAdminRole(string sid)
            {
                try
                {
                    // An empty SID from a failed GetUserSID returns false before any native call
                    // is made.
                    if (string.IsNullOrEmpty(sid))
                    {
                        return false;
                    }

                    var administrators = GetLocalGroupMembersSids("Administrators");

                    // String SIDs are compared case-insensitively, so "s-1-5-..." and "S-1-5-..."
                    // count as equal.
                    return administrators.Any(a => string.Equals(a, sid, StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                    return false;
                }
            }
        }

        public enum UserType
        {
            Domain,
            Local
        }

        /// <summary>
        /// Accepts "account@domain", "DOMAIN\account", ".\account" or a bare account name, in that
        /// order of testing, and returns null if anything throws.
        /// </summary>
        public static Credentials TransformCredentials(string username, SecureString password)
        {
            try
            {
                string accountName = string.Empty;
                string domainName = string.Empty;

                Regex domainRegEx = new Regex(@"^[a-zA-Z0-9\-\.]{0,61}[a-zA-Z0-9]@\w[\w\.\-]+$");
                // Same shape with a backslash, so "CORP\svc" gives account "svc" and domain
                // "CORP". ".\svc" fails here because the character before the backslash must be a
                // letter or digit, so it reaches the ".\" branch.
                Regex localRegEx = new Regex(@"^[a-zA-Z0-9\-\.]{0,61}[a-zA-Z0-9]\\\w[\w\.\-]+$");

                if (domainRegEx.IsMatch(username))
                {
                    // Neither side of the pattern allows '@', so the split always yields exactly
                    // two parts. The same holds for the backslash split below.
                    string[] splitString = username.Split('@');
                    accountName = splitString[0];
                    domainName = splitString[1];
                }
                else if (localRegEx.IsMatch(username))
                {
                    string[] splitString = username.Split('\\');
                    accountName = splitString[1];
                    domainName = splitString[0];
                }
                else if (username.StartsWith(".\\"))
                {
                    accountName = username.Substring(2);
                    domainName = Environment.MachineName;
                }
                else
                {
                    accountName = username;
                    // A bare name takes the computer's domain name when joined, otherwise the
                    // machine name, so a workgroup bare name ends up as UserType.Local.
                    domainName = IsInDomain() ? Domain.GetComputerDomain().Name : Environment.MachineName;
                }

                // May be empty, which makes IsAdministrator false and, in the domain branch, makes
                // the UPN lookup return empty.
                var sid = Credentials.GetUserSID(accountName, domainName);

                if (IsInDomain())
                {
                    // UserType is Local whenever the domain part equals the machine name, ignoring
                    // case. For example, ".\svc" always resolves to Local.
                    return new Credentials
                    {
                        Username = accountName,
                        Password = password,
                        Sid = sid,
                        UPN = GetUserPrincipleNameFromSid(sid),
                        IsAdministrator = Credentials.IsInAdminRole(sid),
                        Domain = domainName,
                        UserType = string.Compare(domainName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) == 0 ? UserType.Local : UserType.Domain
                    };
                }

                // Outside a domain no UPN is built, so UPN stays null.
                return new Credentials
                {
                    Username = accountName,
                    Password = password,
                    Sid = sid,
                    UPN = null,
                    IsAdministrator = Credentials.IsInAdminRole(sid),
                    Domain = domainName,
                    UserType = string.Compare(domainName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) == 0 ? UserType.Local : UserType.Domain
                };
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns false on any error. The password argument is not used; the one stored in
        /// credentials is checked.
        /// </summary>
        public static bool ValidateCredentials(Credentials credentials, SecureString password)
        {
            bool returnValue = false;
            try
            {
                // A domain user is checked against credentials.Domain with Negotiate and a local
                // user against the machine's account store. Any other UserType throws, and the
                // catch turns that into false.
                using (var context = credentials.UserType switch
                {
                    UserType.Domain => new PrincipalContext(ContextType.Domain, credentials.Domain, null, ContextOptions.Negotiate),
                    UserType.Local => new PrincipalContext(ContextType.Machine),
                    _ => throw new InvalidOperationException("Cannot detect user type!"),
                })
                {
                    // The account name is upper-cased before validation, and a null Username stays
                    // null through the null-conditional call.
                    returnValue = context.ValidateCredentials(credentials.Username?.ToUpper(), EncryptionHelper.DecryptFromSecureString(credentials.Password));
                }
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(exception.Message);
            }

            return returnValue;
        }

        public static string GetUserPrincipleNameFromSid(string sid)
        {
            try
            {
                // Throws on an empty or malformed SID, which the catch turns into an empty string.
                var securityIdentifier = new SecurityIdentifier(sid);

                // Produces text in the form "DOMAIN\account".
                var ntAccount = securityIdentifier.Translate(typeof(NTAccount)).ToString();

                var splitString = ntAccount.Split('\\');

                // The part before the backslash is used to look up the domain so that its full
                // name replaces the short prefix.
                var directoryContext = new DirectoryContext(DirectoryContextType.Domain, splitString[0]);

                var name = Domain.GetDomain(directoryContext).Name;

                splitString[0] = name;

                return splitString[1] + "@" + splitString[0];
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
                return string.Empty;
            }
        }
    }
}
