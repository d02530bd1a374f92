using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using VideoOS.Installer.Framework.Interop;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.Deployment;

/// <summary>
/// Provides configuration state for the installation wizard and helper utilities to track
/// selected products, installed products, certificates, deployment settings, and secret management.
/// </summary>
public class ConfigurationHelper
{
    private HashSet<ProductDefinition> _selectedProducts;

    private IEnumerable<ProductDefinition> _installedProducts;

    /// <summary>
    /// Gets a read-only collection of currently selected product definitions.
    /// </summary>
    public IEnumerable<ProductDefinition> SelectedProducts { get { return _selectedProducts.ToList().AsReadOnly(); } }

    /// <summary>
    /// Gets the collection of products already installed on this machine.
    /// </summary>
    public IEnumerable<ProductDefinition> InstalledProducts { get => _installedProducts; }

    /// <summary>
    /// Gets or sets the previously selected certificate to be used by the installer, if any.
    /// </summary>
    public X509Certificate2? SelectedCertificate { get; set; }

    private Vault _secretsVault = new Vault();

    /// <summary>
    /// Gets or sets the installation location path.
    /// </summary>
    public string InstallLocation { get; set; } =
        @$"C:\Program Files\{InstallerResources.CompanyName}\{InstallerResources.BrandName} {InstallerResources.ProductName}";

    /// <summary>
    /// Gets or sets the deployment settings as key/value pairs.
    /// </summary>
    public Dictionary<string, string> DeploymentSettings { get; set; } = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="ConfigurationHelper"/> class and loads installed products.
    /// </summary>
    public ConfigurationHelper()
    {
        _selectedProducts = new HashSet<ProductDefinition>();
        // Installed products are read once at construction and are not refreshed afterwards.
        _installedProducts = WindowsHelper.GetInstalledProductsDefinitions();
    }

    /// <summary>
    /// Updates the selection state for a product.
    /// </summary>
    /// <param name="productDefinition">The product to update.</param>
    /// <param name="selected">True to select the product; false to remove selection.</param>
    public void ChangeProductSelection(ProductDefinition productDefinition, bool selected)
    {
        if (selected)
        {
            // A HashSet ignores duplicate selections; removing an unselected product does nothing.
            _selectedProducts.Add(productDefinition);
        }
        else
        {
            _selectedProducts.Remove(productDefinition);
        }
    }


    /// <summary>
    /// Gets the secrets  associated with an individual product component.
    /// </summary>
    public List<VaultRecord>? GetProductSecrets(ProductDefinition productDefinition)
    {
        // Returns null when the product has no stored secrets.
        _secretsVault.ProductSecrets.TryGetValue(productDefinition, out var productVault);
        return productVault;
    }

    /// <summary>
    /// Stores an encrypted secret for a given product and option key/value pair. Returns the updated encrypted value.
    /// </summary>
    public string AddProductSecret(ProductDefinition selectedProduct, string key, string value, EncryptedOptionInfo info)
    {
        var encryptedContent = value;
        try
        {
            // check if already encrypted
            var decrypted = EncryptionHelper.Decrypt(value);
        }
        catch
        {
            // not encrypted content, apply encryption
            encryptedContent = EncryptionHelper.Encrypt(value);
        }

        if (!_secretsVault.ProductSecrets.TryGetValue(selectedProduct, out var productVault))
        {
            _secretsVault.ProductSecrets.Add(selectedProduct, productVault = new List<VaultRecord>());
        }

        // Duplicates are detected against the input value, while password records store the
        // encrypted form; other kinds of secret store the input value as given.
        if (!productVault.Any(s => s.EncryptedData.Equals(value)))
        {
            productVault.Add(new VaultRecord
            {
                Info = info,
                EncryptedData = info == EncryptedOptionInfo.ServicePassword ? encryptedContent : value
            });
        }

        return encryptedContent;
    }

    /// <summary>
    /// Removes a secret for a given product and option key/value pair.
    /// </summary>
    public void RemoveProductSecret(ProductDefinition selectedProduct, string key, EncryptedOptionInfo info)
    {
        if (_secretsVault.ProductSecrets.TryGetValue(selectedProduct, out var productVault) && productVault != null)
        {
            var itemsToDelete = new List<VaultRecord>();
            foreach (var item in productVault)
            {
                // Removes every record with the given Info; the key is not used for matching.
                if (item.Info == info)
                {
                    itemsToDelete.Add(item);
                }
            }

            foreach (var item in itemsToDelete)
            {
                productVault.Remove(item);
            }
        }
    }

    /// <summary>
    /// Builds a JSON node that represents the selected certificate security option for configuration.
    /// </summary>
    /// <returns>A <see cref="JsonNode"/> describing the certificate binding, or null when no certificate is selected.</returns>
    public JsonNode? GetSecurityOptionAsJsonNode()
    {
        if (SelectedCertificate != null)
        {
            var jsonArray = new JsonArray();
            jsonArray.Add(
                new
                {
                    // Kestrel's store-certificate keys, which the service reads.
                    Subject = RemoveLeadingRdnType(SelectedCertificate.Subject),
                    Store = "My",
                    Location = "LocalMachine",
                    ChangePrivateKeyACL = "false"
                }
            );

            // Returns a copy of the node built for the anonymous object, since the array's own
            // element cannot be added to the caller's configuration while the array holds it.
            return jsonArray.First()?.DeepClone();
        }

        return null;
    }

    /// <summary>
    /// Extracts a certificate subject value by removing the leading RDN type prefix (e.g., CN=...).
    /// </summary>
    /// <param name="subject">The full X.500 subject string.</param>
    /// <returns>The subject value without the leading RDN type; otherwise the original string.</returns>
    private static string RemoveLeadingRdnType(string subject)
    {
        if (string.IsNullOrEmpty(subject))
        {
            return subject;
        }

        // The first '=' separates the first RDN type from the rest of the string
        var sep = subject.IndexOf('=');
        if (sep < 0)
        {
            return subject; // not a valid "TYPE=value" DN
        }

        // Take everything AFTER the first '=' (e.g., " EX=2" from "CN=EX=2")
        var remainder = subject.Substring(sep + 1);

        // Trim leading whitespace after the '='
        return remainder.TrimStart();
    }

    public static class WatchDog
    {
        public static bool CheckProductsRequirements(IEnumerable<ProductDefinition> productDefinitions, Action<Requirement, ProductDefinition>? onRequirementStatus = null, int mainThreadID = -1)
        {
            bool checkSuccessStatus = true;
            foreach (ProductDefinition productDefinition in productDefinitions)
            {
                if (productDefinition.RequirementHandler != null && productDefinition.RequirementHandler.Requirements != null)
                {
                    var productRequirements = productDefinition.RequirementHandler.Requirements;
                    foreach (Requirement requirement in productRequirements)
                    {
                        if (requirement.IsEnabled.Invoke())
                        {
                            // Off the given main thread, each check waits 100 ms first; with the
                            // default of -1 there is no wait.
                            if (mainThreadID != -1 && mainThreadID != Environment.CurrentManagedThreadId)
                            {
                                Thread.Sleep(100);
                            }

                            // Every enabled requirement is checked even after a failure, so the
                            // callback reports every status.
                            requirement.Check();
                            if (requirement.LastStatus != RequirementStatus.Ok)
                            {
                                checkSuccessStatus = false;
                            }

                            if (onRequirementStatus != null)
                            {
                                onRequirementStatus(requirement, productDefinition);
                            }
                        }
                    }
                }
            }

            return checkSuccessStatus;
        }

        public static bool CheckProductsValidation(IEnumerable<ProductDefinition> productDefinitions, Action<ProductDefinition, string>? onProductValidationFailed = null)
        {
            bool checkSuccessStatus = true;
            foreach (ProductDefinition productDefinition in productDefinitions.Where(pd => pd.Options != null))
            {
                Trace.Write($"Checking validations for [{productDefinition.Name}]: ");
                // Each product is validated on its own; a failure does not stop the checks for the
                // remaining products.
                if (productDefinition.Options is { } options && !options.IsValid(out var errorMsg))
                {
                    checkSuccessStatus = false;
                    if (onProductValidationFailed != null)
                    {
                        onProductValidationFailed(productDefinition, errorMsg);
                    }
                }
                else
                {
                    Trace.WriteLine("OK");
                }
            }

            return checkSuccessStatus;
        }
    }
}
