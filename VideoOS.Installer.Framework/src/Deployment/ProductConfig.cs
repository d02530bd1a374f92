namespace VideoOS.Installer.Framework.Deployment;

/// <summary>
/// One option entry: its name, its value as a string, and whether it may be left unset.
/// </summary>
public class OptionNameValue
{
    public bool IsOptional { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public OptionNameValue() { }

    public OptionNameValue(string key, string value)
    {
        Name = key;
        Value = value;
    }
}

/// <summary>
/// Represents a product configuration entry as loaded from deployment JSON.
/// </summary>
public class ProductConfig
{
    /// <summary>
    /// Gets or sets the name of the product.
    /// </summary>
    public string? ProductName { get; set; }

    /// <summary>
    /// Gets or sets the collection of options defined for the product.
    /// </summary>
    public IEnumerable<OptionNameValue>? Options { get; set; }
}
