using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Agent.ProductDetails;

/// <summary>
/// Source of installed component data and of the package-specific arguments and registry clean-up
/// used during install and uninstall.
/// </summary>
public interface IProductDetailsProvider
{
    /// <summary>
    /// Returns an empty list when nothing is found.
    /// </summary>
    List<ProductComponentDTO> LoadInstalledProducts();

    /// <summary>
    /// Gets the uninstall path for a package by matching the package file name.
    /// </summary>
    string GetPackageUninstallPath(ProductComponentType componentType, string packageFileName);

    /// <summary>
    /// Gets the share usage data argument for the specified package file name.
    /// </summary>
    string? GetShareUsageDataArgument(string packageFileName);

    /// <summary>
    /// Gets the log path argument for the specified package file name.
    /// </summary>
    string? GetLogPathArgument(string packageFileName);

    /// <summary>
    /// Gets the product name from a package file name.
    /// </summary>
    string? GetProductName(string packageFileName);

    /// <summary>
    /// Tries to determine the version and component type from a package file name.
    /// </summary>
    (ProductComponentType componentType, Version version)? TryGetKnownPackageVersionAndType(string packageFileName);

    /// <summary>
    /// Gets registry keys that should be deleted on install for this package.
    /// Returns an empty list if no keys need to be deleted.
    /// </summary>
    List<string> GetRegistryKeysToDeleteOnInstall(string packageFileName);

    /// <summary>
    /// Gets registry keys that should be deleted after uninstall for this package.
    /// Returns an empty list if no keys need to be deleted.
    /// </summary>
    List<string> GetRegistryKeysToDeleteAfterUninstall(string packageFileName);
}
