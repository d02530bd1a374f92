using VideoOS.Installation.Manager.Core.Common;
using System.ComponentModel.DataAnnotations;

namespace VideoOS.Installation.Manager.Core
{
    public enum TaskType
    {
        Install,
        Uninstall,
        Download,
        Reboot,
        Patch,
        Scan
    }

    public enum TaskState
    {
        /// <summary>
        /// The task is scheduled and will start till all running task finish
        /// </summary>
        Pending,
        Starting,
        Running,
        Done,
        Error,
        Uploading
    }

    public enum TaskErrorType
    {
        Unknown,
        /// <summary>
        /// Explicit value 1 pins the wire and stored form; Unknown is 0.
        /// </summary>
        NoConnection = 1
    }

    public enum InstallOperationState
    {
        Queued,
        Running,
        Completed,
        CompletedWithErrors,
        Failed,
    }

    /// <summary>
    /// ResourceDescription keys pick the displayed text; UpToDate uses an empty key.
    /// </summary>
    public enum HostStatus
    {
        [ResourceDescription("Offline")]
        NotResponding, // 'NotResponding' is offline in VideoOS List component.

        [ResourceDescription("")]
        UpToDate,

        [ResourceDescription("UpdatesAvailable")]
        UpdatesAvailable,

        [ResourceDescription("Updating")]
        Updating,

        [ResourceDescription("RemovingPatch")]
        RemovingPatch,

        /// <summary>
        /// Value is named PendingReboot but its resource key is PendingRestart, and Rebooting maps
        /// to Restarting.
        /// </summary>
        [ResourceDescription("PendingRestart")]
        PendingReboot,

        [ResourceDescription("Unauthorized")]
        Unauthorized,

        [ResourceDescription("Restarting")]
        Rebooting,

        [ResourceDescription("Error")]
        Error,

        [ResourceDescription("Installing")]
        Installing,

        [ResourceDescription("Uninstalling")]
        Uninstalling,
    }

    public enum PackageLocation
    {
        Local,
        Online
    }

    /// <summary>
    /// Defined the component types for visibility dependencies.
    /// To add more products extend the enum.
    /// </summary>
    public enum ProductComponentType
    {
        NotSpecified,
        ManagementServer,
        ManagementClient,
        RecordingServer,
        SmartClientX64,
        EventServer,
        MobileServer,
        LogServer,
        DlnaServer,
        DataCollector,
        ServerConfigurator,
        DevicePack,
        VideoOSInstaller,
        FailoverRecordingServer,
        AxisOptimizer,
        Component,
        ManagementServerPatch,
    }

    /// <summary>
    /// Values are explicit, so they can be stored or compared as numbers; keep them stable when
    /// adding members.
    /// </summary>
    public enum ProductInstallExperience
    {
        /// <summary>
        /// Typical single MSI silent install/uninstall with an outer grid progress reading the percent file MSI writes.
        /// </summary>
        Standard = 0,

        /// <summary>
        /// Bootstrapper-then-theater MSI (managementsetup + logsetup, etc.). Outer grid hands progress off to the theater's owned surface.
        /// </summary>
        Calbevia = 1,

        /// <summary>
        /// External Axis driver/installer executable. Theatre hands off to <c>ExternalManagerProgressSurfaceHost</c> for the install or uninstall window.
        /// </summary>
        Axis = 2,

        /// <summary>
        /// No descriptive text here; only the number 3 is fixed.
        /// </summary>
        Plugin = 3
    }
}
