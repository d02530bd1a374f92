using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.ProductDetails;
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.LocalService.ProductManager;

/// <summary>
/// Resolves display names, metadata, and wizard plugin info from bundled product metadata.
/// Built from the product metadata; fileName indexing keeps the highest version when duplicates exist.
/// </summary>
public sealed class ProductMetadataResolver
{
    private readonly Dictionary<string, ProductMetadata> _productsByFileName;
    private readonly List<DuplicateFileName> _duplicateFileNames = [];

    public ProductMetadataResolver(ProductsMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        Metadata = metadata;

        // Case-insensitive keys match the grouping comparer, so "A.exe" and "a.exe" fall into one
        // group and one entry.
        _productsByFileName = new Dictionary<string, ProductMetadata>(StringComparer.OrdinalIgnoreCase);

        // Group by fileName to detect duplicates across version branches.
        var fileNameGroups = metadata.Products
            .Where(p => p.FileName != null)
            .GroupBy(p => p.FileName, StringComparer.OrdinalIgnoreCase);
        foreach (var group in fileNameGroups)
        {
            // Keep the entry with the highest version for the fileName-based lookup
            var selected = group.OrderByDescending(p => Version.TryParse(p.Version, out var v)
                ? v
                : new Version(0, 0)).First();

            // Only rows sharing a file name are recorded, so a name that appears once never shows
            // up in DuplicateFileNames; the recorded version is the one kept for lookup.
            if (group.Count() > 1)
            {
                // Duplicate fileName: metadata should use distinct fileNames per entry
                _duplicateFileNames.Add(new DuplicateFileName(group.Key, selected.Version));
            }

            _productsByFileName[group.Key] = selected;
        }
    }

    public ProductsMetadata Metadata { get; }

    public IReadOnlyDictionary<string, ProductMetadata> ProductsByFileName => _productsByFileName;

    public IReadOnlyList<DuplicateFileName> DuplicateFileNames => _duplicateFileNames;

    /// <summary>
    /// Resolves a product name: if name is non-empty returns it directly; otherwise looks up
    /// the script product by version and returns its display name.
    /// </summary>
    public string ResolveProductName(string name, Version version)
    {
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }
        // Only entries without a known component type are candidates. The match is on exact string
        // equality with Version.ToString(), so "13.3" in metadata never matches a version parsed
        // as 13.3.0.0.
        var product = Metadata.Products.FirstOrDefault(p =>
            !p.GetKnownComponentType().HasValue
            && p.Version == version.ToString());
        // When nothing matches, the original empty or null name is returned unchanged.
        return product?.Name ?? name;
    }

    /// <summary>
    /// Resolves a product category: first resolves the product name, then looks up the product
    /// whose name matches and returns its Category. Returns empty string if not found.
    /// </summary>
    public string ResolveProductCategory(string name, Version version)
    {
        var productName = ResolveProductName(name, version);
        // This matches only by name, so the first metadata row with that name wins whatever its
        // version. A name row under another version can supply the category.
        var product = Metadata.Products.FirstOrDefault(p => p.Name.Equals(productName, StringComparison.OrdinalIgnoreCase));
        return product?.Category ?? string.Empty;
    }

    /// <summary>
    /// Resolves product install experience metadata for UI destination/guidance decisions.
    /// Returns ProductInstallExperience.Standard when no product metadata entry is found.
    /// </summary>
    public ProductInstallExperience ResolveInstallExperience(string name, Version version)
    {
        var productName = ResolveProductName(name, version);
        var product = Metadata.Products.FirstOrDefault(p => p.Name.Equals(productName, StringComparison.OrdinalIgnoreCase));
        return product?.GetInstallExperience() ?? ProductInstallExperience.Standard;
    }

    /// <summary>
    /// Returns true when the product metadata declares requiresManagementServer for the resolved product.
    /// Falls back to false when the product is not found in metadata (conservative).
    /// </summary>
    public bool ResolveRequiresManagementServer(string name, Version version)
    {
        var productName = ResolveProductName(name, version);
        var product = Metadata.Products.FirstOrDefault(p => p.Name.Equals(productName, StringComparison.OrdinalIgnoreCase));
        // A missing product yields false, so callers treat unknown products as not needing a
        // management server.
        return product?.RequiresManagementServer ?? false;
    }

    /// <summary>
    /// Resolves wizard plugin information for a product from metadata.
    /// Returns null if the product is not found or does not define a wizard plugin.
    /// </summary>
    public WizardPluginDescriptor? ResolveWizardPlugin(string name, Version version)
    {
        var productName = ResolveProductName(name, version);
        var product = Metadata.Products.FirstOrDefault(p => p.Name.Equals(productName, StringComparison.OrdinalIgnoreCase));
        var pluginMetadata = product?.GetWizardPlugin();
        return pluginMetadata?.ToDescriptor();
    }

    /// <summary>
    /// Resolves wizard plugin info by plugin ID. Useful for plugins provided by another product.
    /// </summary>
    public WizardPluginDescriptor? ResolveWizardPluginById(string? pluginId)
    {
        // Null, empty and whitespace-only ids never match a plugin.
        if (string.IsNullOrWhiteSpace(pluginId))
            return null;

        // Products are searched in metadata order, and the first plugin with a matching id wins
        // even if later products declare the same id.
        foreach (var product in Metadata.Products)
        {
            var pluginMetadata = product.GetWizardPlugin();
            if (pluginMetadata != null &&
                string.Equals(pluginMetadata.PluginId, pluginId, StringComparison.OrdinalIgnoreCase))
            {
                return pluginMetadata.ToDescriptor();
            }
        }
        return null;
    }

    /// <summary>
    /// Returns true if the named product appears in script installables whose Version string equals
    /// latestVersion.ToString().
    /// </summary>
    public bool IsLatestVersionJsonProduct(string productName, Version latestVersion)
    {
        // Callers can pass null despite the non-nullable signature, so this guard keeps ToString
        // from throwing.
        if (latestVersion == null)
            return false;

        var versionStr = latestVersion.ToString();
        return Metadata.Products.Any(p =>
            p.Name.Equals(productName, StringComparison.OrdinalIgnoreCase) &&
            p.Version == versionStr);
    }

    /// <summary>
    /// Returns true if (name, version) exists as a script product in the metadata.
    /// </summary>
    public bool HasJsonProduct(VideoOS.Installation.Manager.Core.ProductComponentDTO component)
    {
        var resolvedName = ResolveProductName(component.DisplayName, component.Version);
        // GetProductData compares the version string exactly. A component whose Version formats
        // differently from the metadata string counts as unknown.
        return GetProductData(resolvedName, component.Version) != null;
    }

    /// <summary>
    /// Determines whether a component can be uninstalled.
    /// Script-known products (found in metadata by name+version) may be uninstalled regardless
    /// of <see cref="ProductComponentDTO.CanUninstall"/>. Unknown products rely on the flag.
    /// </summary>
    public bool CanUninstall(VideoOS.Installation.Manager.Core.ProductComponentDTO component)
    {
        if (HasJsonProduct(component))
            return true;
        return component.CanUninstall;
    }

    /// <summary>
    /// Attempts to determine a known product type and version from a package file name
    /// using the loaded metadata. Returns <c>null</c> when the file is not recognised
    /// as a known product. Note: this will return the package type as defined in the metadata
    /// which may not match the actual file type if the file extension doesn't match.
    /// </summary>
    public (ProductComponentType ComponentType, Version PackageVersion)? TryGetKnownPackageVersionAndType(string fileName)
    {
        return TryGetKnownPackageVersionAndType(fileName, null);
    }

    /// <summary>
    /// Attempts to determine a known product type and version from a package file name
    /// using the loaded metadata, with optional file version validation.
    /// Returns <c>null</c> when the file is not recognised as a known product.
    /// </summary>
    /// <param name="fileName">The package file name to match</param>
    /// <param name="actualFileVersion">Optional: actual file version from PE header. If provided, matching prioritizes entries with this version.</param>
    public (ProductComponentType ComponentType, Version PackageVersion)? TryGetKnownPackageVersionAndType(string fileName, Version? actualFileVersion)
    {
        // Find all metadata entries that match this fileName
        var matches = Metadata.Products
            .Where(p => p.FileName != null && p.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (matches.Count == 0)
            return null;

        // If actual file version is provided, try to find exact match first
        ProductMetadata? selected = null;
        // A row is chosen by exact file version only when that version parses and equals the given
        // one. Otherwise it falls back to the highest parseable version.
        if (actualFileVersion != null)
        {
            selected = matches.FirstOrDefault(p =>
                Version.TryParse(p.Version, out var metadataVersion) &&
                metadataVersion.Equals(actualFileVersion));
        }

        // If no exact match or no file version provided, use the highest version from metadata
        if (selected == null)
        {
            // Rows with unparseable versions are filtered out first, so Version.Parse in the
            // ordering cannot throw.
            selected = matches
                .Where(p => Version.TryParse(p.Version, out _))
                .OrderByDescending(p => Version.Parse(p.Version))
                .FirstOrDefault();
        }

        // No entry with a parseable version: not a known package.
        if (selected == null || !Version.TryParse(selected.Version, out var parsedVersion))
            return null;

        // A matched row without a known component type still counts as a known package, reported
        // as Unknown with its version.
        var knownType = selected.GetKnownComponentType() ?? ProductComponentType.NotSpecified;
        return (knownType, parsedVersion);
    }

    /// <summary>
    /// Looks up metadata for a specific product by name and (optional) version.
    /// Returns null if the product is not found in metadata.
    /// </summary>
    public ProductMetadata? GetProductData(string name, Version? version)
    {
        foreach (var product in Metadata.Products)
        {
            if (product.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && product.Version != null
                && product.Version == version?.ToString())
            {
                return product;
            }
        }
        return null;
    }
    public readonly record struct DuplicateFileName(string FileName, string SelectedVersion);
}
