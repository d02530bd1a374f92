using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.Deployment;

/// <summary>
/// Holds the secrets given for each product's encrypted options.
/// </summary>
public class Vault
{
    public Dictionary<ProductDefinition, List<VaultRecord>> ProductSecrets { get; } = new();
}

public class VaultRecord
{
    public EncryptedOptionInfo Info { get; set; }

    public string EncryptedData { get; set; } = string.Empty;
}
