namespace VideoOS.Installation.Manager.LocalService;

/// <summary>
/// Builds the list of latest packages offered for the sites' components.
/// </summary>
internal static class DependentComponentsHelper
{
    /// <summary>
    /// Adds the local and the online latest package, each when given and not listed yet (same
    /// location, file name and version), so a package offered for several sites is listed once.
    /// </summary>
    public static void AddLatestPackage(this List<PackagePropertiesDTO> packages, PackagePropertiesDTO? localLatest, PackagePropertiesDTO? onlineLatest)
    {
        foreach (var package in new[] { localLatest, onlineLatest })
        {
            if (package != null && !packages.Any(p => p.Location == package.Location &&
                    string.Equals(p.FileName, package.FileName, StringComparison.OrdinalIgnoreCase) && Equals(p.Version, package.Version)))
            {
                packages.Add(package);
            }
        }
    }
}
