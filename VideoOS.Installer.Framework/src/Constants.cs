/*
 * Defines shared enumerations for application, security, installer, credential, firewall, error,
 * runtime and requirement kinds.
 */
using System.ComponentModel;
using System.Reflection;

namespace VideoOS.Installer.Framework
{
    public enum ApplicationType
    {
        Content,
        Executable,
        WindowsService,
        WebApplicationPool
    }

    public enum SecurityType
    {
        Optional,
        Required,
        AgentOnlySecureTransport,
        RecordingServerSecureTransport,
        /// <summary>
        /// None is -1, below every other value, so Max() over a selection gives its strongest need.
        /// </summary>
        None = -1
    }

    public enum InstallerType
    {
        Installer,
        Update,
        Uninstaller
    }

    public enum CredentialType
    {
        None,
        LocalSystem,
        NetworkService,
        UserAccount
    }

    /// <summary>
    /// Values are fixed explicitly from 0 to 4, so reordering members keeps their numbers.
    /// </summary>
    public enum FirewallNetwork
    {
        Any = 0,
        Domain = 1,
        Private = 2,
        Public = 3,
        NotApplicable = 4,
    }

    /// <summary>
    /// Every failure code is negative, and only None is zero.
    /// </summary>
    public enum ErrorCodes
    {
        None = 0,
        ArgumentError = -1,
        CommandError = -2,
        UnknownError = -3,
        CriticalError = -4
    }

    public enum RuntimeType
    {
        /// <summary>
        /// Each member's Description attribute holds the runtime name as text, separate from the
        /// member name.
        /// </summary>
        [Description("Microsoft.AspNetCore")]
        AspNetCore = 0,

        [Description("Microsoft.NETCore")]
        NETCore = 1,

        [Description("Microsoft.WindowsDesktop")]
        WindowsDesktop = 2
    }

    /// <summary>
    /// Unknown is zero, so an unset status defaults to it.
    /// </summary>
    public enum RequirementStatus
    {
        Unknown,
        Missing,
        Ok
    }
}
