namespace VideoOS.Installation.Manager.LocalService.PackageManagers;

/// <summary>
/// Tracks the package file names which are currently being replaced on disk.
/// A package file might be seen during this short moment partially written or
/// deleted - checks of the package folder must skip them while the replacement runs.
/// </summary>
public interface IPackageReplacementTracker
{
    /// <summary>
    /// Marks the package file name as being replaced until <see cref="EndReplace"/> is called.
    /// </summary>
    void BeginReplace(string packageFileName);

    /// <summary>
    /// Ends a replacement started by <see cref="BeginReplace"/>.
    /// </summary>
    void EndReplace(string packageFileName);

    /// <summary>
    /// True when the package file name is currently being replaced on disk.
    /// </summary>
    bool IsReplacing(string packageFileName);
}
