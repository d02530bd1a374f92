using VideoOS.Installation.Manager.Core.Oem;

namespace VideoOS.Installation.Manager.Core;

/// <summary>
/// Provides well-known installation manager paths used by client, agent, and server code.
/// </summary>
public static class PathHelper
{
    /// <summary>
    /// Resolved once, for the life of the process; later changes to the environment are not picked
    /// up.
    /// </summary>
    static PathHelper()
    {
        // Try standard API first. Off Windows the machine-wide folder (/usr/share) is not writable
        // for a service user, so the user's data folder ($XDG_DATA_HOME or ~/.local/share) is used.
        var commonAppData = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        // Fallback for service context
        if (string.IsNullOrEmpty(commonAppData))
        {
            // Used when the special-folder lookup returns empty, which can happen when running as
            // a service. This hard-coded path assumes the system drive is C:.
            commonAppData = "C:\\ProgramData";
        }

        CommonAppData = commonAppData;
    }

    /// <summary>
    /// Gets the Program Data root used when running in a service context.
    /// </summary>
    private static string CommonAppData { get; set; }

    /// <summary>
    /// Gets the roaming application data folder for the current user.
    /// </summary>
    public static string CommonUserAppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// Gets the local application data folder for the current user.
    /// </summary>
    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Gets the machine-wide Management Server data root.
    /// </summary>
    public static string ProgramDataServer => Path.Combine(CommonAppData, OemManager.CompanyName, $"{OemManager.BrandName} {OemManager.ProductName}", "Server");

    /// <summary>
    /// Gets the machine-wide Agent data root.
    /// </summary>
    public static string ProgramDataAgent => Path.Combine(CommonAppData, OemManager.CompanyName, $"{OemManager.BrandName} {OemManager.ProductName}", "Agent");
    
    /// <summary>
    /// Gets the Management Client data root under Program Data.
    /// </summary>
    public static string ProgramDataClient => Path.Combine(CommonAppData, OemManager.CompanyName, $"{OemManager.BrandName} {OemManager.ProductName}", "Client");

    /// <summary>
    /// Gets the Management Client data root under Local AppData.
    /// </summary>
    public static string LocalAppDataClient => Path.Combine(LocalAppData, OemManager.CompanyName, $"{OemManager.BrandName} {OemManager.ProductName}", "Client");

    /// <summary>
    /// Determines whether a single path segment is safe to join.
    /// Rejects segments containing path separators, traversal tokens,
    /// rooted ("C:\windows", "\\server\share") or drive-qualified ("C:foo") paths.
    /// </summary>
    /// <param name="segment">Untrusted path segment to validate.</param>
    /// <returns><c>true</c> if the segment is safe to use as a single path component.</returns>
    public static bool IsSafePathSegment(string? segment)
    {
        // Each check rejects a separate case; the two root checks catch drive-relative forms such
        // as "C:foo", which contain no slash.
        if (string.IsNullOrWhiteSpace(segment)) return false;
        if (segment == "." || segment == "..") return false;
        if (segment.IndexOf('/') >= 0 || segment.IndexOf('\\') >= 0) return false;
        if (segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        if (Path.IsPathRooted(segment)) return false;
        if (!string.IsNullOrEmpty(Path.GetPathRoot(segment))) return false;

        return true;
    }
}
