using System.Text;

using VideoOS.Installer.Framework.Oem;

namespace XUM.Installer.OEM;

/// <summary>
/// Process-wide singleton that caches vendor resource strings on first use.
/// </summary>
public class OemManager
{
    public static OemManager Instance { get; } = new();
    private string _primaryColor = string.Empty;
    private string _companyName = string.Empty;
    private string _brandName = string.Empty;
    private string _productName = string.Empty;

    private OemManager() { }

    /// <summary>
    /// Gets the primary color in hexadecimal format
    /// </summary>
    public string PrimaryColor
    {
        get
        {
            // A null or empty result is not cached, so the resource is looked up again on the next
            // access.
            if (string.IsNullOrEmpty(_primaryColor))
            {
                _primaryColor = OemResourceManager.GetResource<string>("Primary_Color", false);
            }
            return _primaryColor;
        }
    }

    /// <summary>
    /// Gets the name of the company.
    /// </summary>
    /// <value>
    /// The name of the company.
    /// </value>
    public string CompanyName
    {
        get
        {
            if (string.IsNullOrEmpty(_companyName))
            {
                _companyName = OemResourceManager.GetResource<string>("Company_Name_Short", false);
            }
            return _companyName;
        }
    }

    /// <summary>
    /// Gets the name of the brand.
    /// </summary>
    /// <value>
    /// The name of the brand.
    /// </value>
    public string BrandName
    {
        get
        {
            if (string.IsNullOrEmpty(_brandName))
            {
                _brandName = OemResourceManager.GetResource<string>("Brand_Name", false);
            }
            return _brandName;
        }
    }

    /// <summary>
    /// Gets the name of the product
    /// </summary>
    /// <value>
    /// The name of the product.
    /// </value>
    public string ProductName
    {
        get
        {
            if (string.IsNullOrEmpty(_productName))
            {
                _productName = OemResourceManager.GetResource<string>("Product_Name", false);
            }
            return _productName;
        }
    }

    /// <summary>
    /// Get abbreviated version of a name parameter
    /// </summary>
    /// <param name="names">Names to be abbreviated</param>
    public string GetAbbreviation(params string[] names)
    {
        // Null or empty input yields an empty string rather than throwing.
        if (names == null || names.Length == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        foreach (var name in names)
        {
            // Null, empty and whitespace-only names contribute nothing.
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var trimmedName = name.Trim();
            // Takes the first character of each space-separated word, with case kept. For example,
            // ("Update Server", "agent") gives "USa".
            var subnames = trimmedName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var subName in subnames)
            {
                sb.Append(subName.First());
            }
        }

        return sb.ToString();

    }
}
