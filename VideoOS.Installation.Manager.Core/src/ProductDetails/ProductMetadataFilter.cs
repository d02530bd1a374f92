namespace VideoOS.Installation.Manager.Core.ProductDetails;

/// <summary>
/// Post-filters for product metadata lists.
/// </summary>
public static class ProductMetadataFilter
{
    public const string PRODUCTION_UPDATE_CHANNEL = "Production";
    private const string CLIENT_PLUGINS_SEGMENT = "ClientPlugins";

    /// <summary>
    /// Removes products whose Brands list does not include the supplied brand value.
    /// Products with a null or empty Brands list are treated as brand-agnostic and are kept.
    /// A null/whitespace brand value disables the filter (everything is kept).
    /// </summary>
    public static List<ProductMetadata> FilterForBrand(List<ProductMetadata> products, string brand)
    {
        // Brand null or whitespace returns the same list instance, not a copy. Filtered calls
        // return a new list.
        if (string.IsNullOrWhiteSpace(brand)) return products;

        var filtered = new List<ProductMetadata>();
        foreach (var product in products)
        {
            // Null or empty Brands means the product suits every brand. Otherwise the brand match
            // ignores case.
            if (product.Brands == null || product.Brands.Count == 0 || product.Brands.Contains(brand, StringComparer.OrdinalIgnoreCase))
                filtered.Add(product);
        }

        return filtered;
    }

    /// <summary>
    /// Removes products whose IsDemo flag is true when the installation is running on the
    /// Production update channel. Other update channels see every package, including demo
    /// packages. If the channel is null/empty or does not match the production channel the
    /// input is returned unchanged.
    /// </summary>
    public static List<ProductMetadata> FilterForChannel(List<ProductMetadata> products, string updateChannel)
    {
        // Any channel other than Production, including null, keeps demo products and returns the
        // same list instance.
        if (!string.Equals(updateChannel, PRODUCTION_UPDATE_CHANNEL, StringComparison.OrdinalIgnoreCase))
            return products;

        var filtered = new List<ProductMetadata>();
        foreach (var product in products)
        {
            if (!product.IsDemo)
                filtered.Add(product);
        }

        return filtered;
    }

    /// <summary>
    /// Clears the Brands filter on each product in the list.
    /// </summary>
    public static void ClearBrands(List<ProductMetadata> products)
    {
        foreach (var product in products)
        {
            // Mutates the products in place. Run this after FilterForBrand, or the brand filter
            // has nothing to compare.
            product.Brands = null;
        }
    }

    /// <summary>
    /// Removes dependencies from every product whose ProductId does not correspond to
    /// any product in the input list (case-insensitive). Dependencies without a ProductId
    /// are removed as well; an emptied dependency list is set to null.
    /// </summary>
    public static void PruneDanglingDependencies(List<ProductMetadata> products)
    {
        // Only products that survive earlier filtering count as known. Run this after brand and
        // channel filters so dependencies on removed products are dropped.
        var knownProductIds = new HashSet<string>(
            products.Where(p => !string.IsNullOrEmpty(p.ProductId)).Select(p => p.ProductId), StringComparer.OrdinalIgnoreCase);

        foreach (var product in products)
        {
            if (product.Dependencies == null || product.Dependencies.Count == 0) continue;

            product.Dependencies.RemoveAll(dep =>
                string.IsNullOrEmpty(dep.ProductId) || !knownProductIds.Contains(dep.ProductId));

            // An emptied list becomes null, matching products that never had dependencies.
            if (product.Dependencies.Count == 0)
                product.Dependencies = null;
        }
    }

    /// <summary>
    /// Replaces the path segment that follows the ClientPlugins segment with the supplied
    /// update channel. Paths without a ClientPlugins segment are returned unchanged.
    /// </summary>
    public static string ApplyUpdateChannelToPluginPath(string blobFolderPath, string updateChannel)
    {
        if (string.IsNullOrWhiteSpace(blobFolderPath) || string.IsNullOrWhiteSpace(updateChannel))
            return blobFolderPath;

        string[] segments = blobFolderPath.Split('/');
        // The loop stops one short of the end, so a trailing "ClientPlugins" with no following
        // segment leaves the path unchanged.
        for (int i = 0; i < segments.Length - 1; i++)
        {
            if (string.Equals(segments[i], CLIENT_PLUGINS_SEGMENT, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first ClientPlugins occurrence is rewritten. For example,
                // "ClientPlugins/Preview" with "Production" gives "ClientPlugins/Production".
                segments[i + 1] = updateChannel;
                return string.Join('/', segments);
            }
        }

        return blobFolderPath;
    }
}
