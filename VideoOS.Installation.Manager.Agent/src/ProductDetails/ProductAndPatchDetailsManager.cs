using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Agent.ProductDetails;

/// <summary>
/// Central manager for all product providers.
/// Uses JSON-based provider and registry-based legacy provider.
/// </summary>
public class ProductAndPatchDetailsManager
{
    private readonly string _packagesLocalPath;
    /// <summary>
    /// When set, these providers replace the defaults entirely and are used in the order given.
    /// </summary>
    private List<IProductDetailsProvider> _customProviders;
    
    public ProductAndPatchDetailsManager(string packagesLocalPath)
    {
        _packagesLocalPath = packagesLocalPath;
    }
    
    /// <summary>
    /// Allows replacing the default providers with custom ones (useful for testing or specialized agents).
    /// </summary>
    public void ReplaceDefaultProviders(List<IProductDetailsProvider> providers)
    {
        _customProviders = providers;
    }
    
    /// <summary>
    /// Loads installed products using all available providers.
    /// </summary>
    public List<ProductComponentDTO> LoadInstalledProducts()
    {
        List<IProductDetailsProvider> providers = GetProviders();
        List<ProductComponentDTO> allProducts = [];
        
        foreach (IProductDetailsProvider provider in providers)
        {
            List<ProductComponentDTO> products = provider.LoadInstalledProducts();
            allProducts.AddRange(products);
        }
        
        // Providers are queried in order, so earlier providers win when duplicates are removed.
        return GetDistinctInstalledProducts(allProducts);
    }
    
    /// <summary>
    /// A product is dropped if its DisplayName or its known type name was already seen, ignoring
    /// case. Display names and type names share one set, so a display name equal to an earlier type
    /// name also counts as a duplicate.
    /// </summary>
    private static List<ProductComponentDTO> GetDistinctInstalledProducts(List<ProductComponentDTO> products)
    {
        HashSet<string> productNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<ProductComponentDTO> distinctProducts = [];
        
        foreach (ProductComponentDTO product in products)
        {
            string typeName = product.ComponentType != ProductComponentType.NotSpecified 
                ? product.ComponentType.ToString() 
                : null;
                
            if (productNames.Contains(product.DisplayName))
            {
                continue;
            }
            
            if (typeName != null && productNames.Contains(typeName))
            {
                continue;
            }
            
            productNames.Add(product.DisplayName);
            if (typeName != null)
            {
                productNames.Add(typeName);
            }
            
            distinctProducts.Add(product);
        }
        
        return distinctProducts;
    }
    
    /// <summary>
    /// Gets uninstall path from the provider that supports the given package.
    /// </summary>
    public string GetPackageUninstallPath(ProductComponentType componentType, string packageFileName)
    {
        List<IProductDetailsProvider> providers = GetProviders();
        
        foreach (IProductDetailsProvider provider in providers)
        {
            string uninstallPath = provider.GetPackageUninstallPath(componentType, packageFileName);
            // An empty string from a provider means "not resolved" and moves on to the next
            // provider. Null from every provider gives null.
            if (uninstallPath != null && !string.IsNullOrEmpty(uninstallPath))
            {
                return uninstallPath;
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Gets ShareUsageData argument from the provider that supports the given package.
    /// </summary>
    public string GetShareUsageDataArgument(string packageFileName)
    {
        List<IProductDetailsProvider> providers = GetProviders();
        
        foreach (IProductDetailsProvider provider in providers)
        {
            string argument = provider.GetShareUsageDataArgument(packageFileName);
            // Unlike the other lookups, an empty argument counts as an answer and stops the
            // search.
            if (argument != null)
            {
                return argument;
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// The default providers are created fresh on every call. The legacy registry provider comes
    /// first, so it takes precedence in every lookup and in duplicate removal.
    /// </summary>
    private List<IProductDetailsProvider> GetProviders()
    {
        if (_customProviders != null)
        {
            return _customProviders;
        }
        
        return
        [
            new RegistryBasedLegacyProvider(),
            new JsonBasedProductDetailsProvider(_packagesLocalPath)
        ];
    }
    
    /// <summary>
    /// Gets log path argument from the provider that supports the given package.
    /// </summary>
    public string GetLogPathArgument(string packageFileName)
    {
        List<IProductDetailsProvider> providers = GetProviders();

        foreach (IProductDetailsProvider provider in providers)
        {
            string argument = provider.GetLogPathArgument(packageFileName);
            if (argument != null && !string.IsNullOrEmpty(argument))
            {
                return argument;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets product display name from the provider that supports the given package.
    /// </summary>
    public string GetProductName(string packageFileName)
    {
        List<IProductDetailsProvider> providers = GetProviders();

        foreach (IProductDetailsProvider provider in providers)
        {
            string productName = provider.GetProductName(packageFileName);
            if (!string.IsNullOrEmpty(productName))
            {
                return productName;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets package's known version and product type from the provider that supports the given package. <br />
    /// Returns null if the package is unknown or missing.
    /// </summary>
    public (ProductComponentType ProductComponentType, Version Version)? TryGetKnownPackageVersionAndType(
        string packageFileName)
    {
        List<IProductDetailsProvider> providers = GetProviders();

        foreach (IProductDetailsProvider provider in providers)
        {
            (ProductComponentType ProductComponentType, Version Version)? versionAndType =
                provider.TryGetKnownPackageVersionAndType(packageFileName);
            if (versionAndType.HasValue)
            {
                return versionAndType.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets registry keys to delete on install from the provider that supports the given package.
    /// </summary>
    public List<string> GetRegistryKeysToDeleteOnInstall(string packageFileName)
    {
        List<IProductDetailsProvider> providers = GetProviders();

        foreach (IProductDetailsProvider provider in providers)
        {
            List<string> keys = provider.GetRegistryKeysToDeleteOnInstall(packageFileName);
            // A provider must never return null here, because the Count check would then throw.
            if (keys.Count > 0)
            {
                return keys;
            }
        }

        return [];
    }

    /// <summary>
    /// Gets registry keys to delete after uninstall from the provider that supports the given package.
    /// </summary>
    public List<string> GetRegistryKeysToDeleteAfterUninstall(string packageFileName)
    {
        List<IProductDetailsProvider> providers = GetProviders();

        foreach (IProductDetailsProvider provider in providers)
        {
            List<string> keys = provider.GetRegistryKeysToDeleteAfterUninstall(packageFileName);
            if (keys.Count > 0)
            {
                return keys;
            }
        }

        return [];
    }
}
