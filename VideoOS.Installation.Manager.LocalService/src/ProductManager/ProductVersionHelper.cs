using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.LocalService.ProductManager;

/// <summary>
/// Helper methods for product version operations
/// </summary>
public static class ProductVersionHelper
{
    /// <summary>
    /// Gets the product key used for caching latest versions
    /// </summary>
    public static string GetProductKey(ProductComponentType type, string name)
    {
        // Known types share one cache key regardless of display name. Only Unknown products are
        // keyed by name, so two differently named products of one known type collide.
        return type != ProductComponentType.NotSpecified ? type.ToString() : name;
    }

    /// <summary>
    /// Checks if the product has a newer version available for the same host and installed version
    /// </summary>
    public static bool HasNewerVersionForSameHostAndInstalledVersion(ProductInfoDTO product, List<ProductInfoDTO> allProducts)
    {
        if (product.State != Core.Common.Enums.ProductState.UpToDate || product.Hosts.Count == 0 || product.LatestVersion == null)
        {
            return false;
        }

        // Only the first host is compared, so products installed on several hosts are matched by
        // their first host alone.
        var hostId = product.Hosts[0].Id;
        foreach (var otherProduct in allProducts)
        {
            if (otherProduct == product || otherProduct.Hosts.Count == 0 || otherProduct.LatestVersion == null)
            {
                continue; // Skip self or products without valid version info
            }
            if (otherProduct.Hosts[0].Id != hostId)
            {
                continue; // Different host
            }
            // The InstalledVersion comparison uses ==. When both installed versions are null they
            // are equal, and the row can still be hidden.
            if (otherProduct.Name.Equals(product.Name, StringComparison.OrdinalIgnoreCase) &&
                otherProduct.InstalledVersion == product.InstalledVersion &&
                otherProduct.LatestVersion > product.LatestVersion)
            {
                return true; // Found newer version
            }
        }
        return false;
    }

    /// <summary>
    /// Determines whether there is another result for the same host and product name
    /// with a higher installed version, meaning this row contributes nothing to the user.
    ///
    /// This happens when two products share the same Name string — for example:
    ///   Management Server [Standard]     (13.3.2792.1)
    ///   Management Server [Standard(0)]  (13.3.2716.1)
    ///
    /// The check compares InstalledVersion:
    ///   • [Standard(0)] installed version 13.3.2716.1 → drop (higher version exists)
    ///   • [Standard]    installed version 13.3.2792.1 → keep (highest found so far)
    ///
    /// A row with a higher installed version does not cause a drop when both rows have known
    /// latest versions and that row's latest version is lower.
    ///
    /// If two rows are identical in both name AND installed version, the second is NOT dropped.
    /// </summary>
    public static bool HasHigherInstalledVersionForSameHostAndProduct(ProductInfoDTO product, List<ProductInfoDTO> allProducts)
    {
        // Rows without a host or installed version are never dropped, and they never cause another
        // row to be dropped.
        if (product.Hosts.Count == 0 || product.InstalledVersion == null)
        {
            return false;
        }

        var hostId = product.Hosts[0].Id;
        foreach (var other in allProducts)
        {
            if (other == product || other.Hosts.Count == 0 || other.InstalledVersion == null)
            {
                continue;
            }
            if (other.Hosts[0].Id != hostId)
            {
                continue;
            }
            if (!other.Name.Equals(product.Name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Equal installed versions are skipped, so exact duplicates both survive rather than
            // eliminating each other.
            if (other.InstalledVersion <= product.InstalledVersion)
            {
                continue;
            }
            // When both have known latest versions, check if other is outdated relative to ours.
            // If other is outdated (LatestVersion < product's LatestVersion), keep product to show it needs update.
            if (product.LatestVersion != null && other.LatestVersion != null && other.LatestVersion < product.LatestVersion)
            {
                continue;
            }
            return true;
        }
        return false;
    }
}
