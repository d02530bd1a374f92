/*
 * Contract for the store of product metadata and package information. It lists products, queues
 * site updates and host deletions, and resolves a known package type and version from a file name.
 * It also serves the latest metadata as bytes.
 */
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.ProductDetails;

namespace VideoOS.Installation.Manager.LocalService.ProductManager;

public interface IProductsManager
{
    Task<List<ProductInfoDTO>> GetAllProductsAsync();

    void QueueSitesUpdate(List<SiteInfoDTO> sites);

    void QueueHostDeletion(params Guid[] hostIds);

    void UpdatePackageProperties(PackagePropertiesDTO newPackage);

    void UpdateProducts(ProductsMetadata productsData);

    ProductMetadata GetProductData(string name, Version version);

    WizardPluginDescriptor GetWizardPluginById(string pluginId);

    List<BlobPackageInfo> GetBlobPackageInfos();

    (ProductComponentType ComponentType, Version PackageVersion)? TryGetKnownPackageVersionAndType(string fileName);

    (ProductComponentType ComponentType, Version PackageVersion)? TryGetKnownPackageVersionAndType(string fileName, Version actualFileVersion);

    /// <summary>
    /// Takes both the online and local package lists with the online-check setting, and the site is
    /// optional, defaulting to null.
    /// </summary>
    List<PackagePropertiesDTO> CollectLatestJsonProductPackages(
        List<PackagePropertiesDTO> onlinePackages,
        List<PackagePropertiesDTO> localPackages,
        bool onlineCheckEnabled,
        SiteInfoDTO site = null);

    /// <summary>
    /// Exposes metadata loading as a task, alongside the metadata creation time and version.
    /// </summary>
    Task MetadataLoaded { get; }

    DateTime MetadataCreatedTime { get; }

    Version MetadataVersion { get; }

    byte[] GetLatestMetadataBytes();

    void RecreateMetadataCache();
}
