using XUM.Installer.OEM;

namespace XUM.Installer;

/// <summary>
/// The names of the installer's products as its products config gives them
/// ("{BrandName} {ProductName} Agent" and so on).
/// </summary>
public static class ComponentNames
{
    public enum Product
    {
        Agent,
        Service,
        Client
    }

    public static IReadOnlyDictionary<Product, ProductResourceNames> ResourceNames { get; } = new Dictionary<Product, ProductResourceNames>
    {
        [Product.Agent] = new(Product.Agent),
        [Product.Service] = new(Product.Service),
        [Product.Client] = new(Product.Client)
    };
}

public class ProductResourceNames
{
    private readonly ComponentNames.Product _product;

    public ProductResourceNames(ComponentNames.Product product)
    {
        _product = product;
    }

    /// <summary>
    /// Read on use, since the OEM values are loaded after this type may be touched.
    /// </summary>
    public string ProductName => $"{OemManager.Instance.BrandName} {OemManager.Instance.ProductName} {_product}";
}
