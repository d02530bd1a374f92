namespace VideoOS.Installation.Manager.Core.ProductDetails
{
    /// <summary>
    /// Specifies whether an uninstall path identifies a file on disk or a Windows registry key.
    /// </summary>
    public enum UninstallPathType
    {
        /// <summary>
        /// The path points to a file on disk.
        /// </summary>
        File,
        Registry
    }
}
