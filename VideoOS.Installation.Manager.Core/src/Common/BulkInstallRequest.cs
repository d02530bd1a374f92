namespace VideoOS.Installation.Manager.Core.Common
{
    /// <summary>
    /// Request structure for starting bulk installation.
    /// </summary>
    public class BulkInstallRequest
    {
        /// <summary>
        /// User consent to uploading any information to the vendor.
        /// Does not result in any data being uploaded. Allows the installer to potentially upload anything it wants in the future.
        /// </summary>
        public bool ShareUsageData { get; set; }

        /// <summary>
        /// Target machine for the install; empty by default.
        /// </summary>
        public string HostName { get; set; } = string.Empty;

        /// <summary>
        /// Component to install (e.g., ManagementClient).
        /// </summary>
        public string ComponentName { get; set; } = string.Empty;

        /// <summary>
        /// Version of the component to install. Optional if using latest available.
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Optional command-line arguments for the installation.
        /// </summary>
        public string Arguments { get; set; } = string.Empty;
    }
}
