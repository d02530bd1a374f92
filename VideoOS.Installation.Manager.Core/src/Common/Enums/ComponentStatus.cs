
namespace VideoOS.Installation.Manager.Core.Common.Enums
{
    /// <summary>
    /// Status of the Installed Software Component
    /// </summary>
    public enum ComponentStatus
    {
        /// <summary>
        /// Upgrades not available, Software is Up-to-Date
        /// </summary>
        [ResourceDescription("UpToDate")]
        UpToDate,
        /// <summary>
        /// Newer versions exist for the installed component.
        /// </summary>
        [ResourceDescription("UpdatesAvailable")]
        UpdatesAvailable,
        /// <summary>
        /// Indicates that the Package Manager has detected a previous Upgrade in progress on the Server. Allows Server Builder to resume installing from a broken/interrupted Install.
        /// </summary>
        [ResourceDescription("Updating")]
        Updating,
        [ResourceDescription("Uninstalling")]
        Uninstalling,
        [ResourceDescription("Error")]
        Error,
        /// <summary>
        /// There is no Software Available on the Early Access Component List available to be Installed or Upgraded
        /// </summary>
        [ResourceDescription("")]
        NA,
        [ResourceDescription("Queued")]
        Queued,
        [ResourceDescription("Installing")]
        Installing,
    }
	
	   /// <summary>
	   /// Unlike ComponentStatus, these values carry no resource keys.
	   /// </summary>
	   public enum ProductState
    {
        NewProduct,
        UpToDate,
        AvailableVersion,
        AvailablePatch,
    }
}
