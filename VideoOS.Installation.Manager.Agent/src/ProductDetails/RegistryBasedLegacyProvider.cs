/*
 * Reads Windows Installer and uninstall registry data to report which known products are
 * installed, with version, install date and any matching patch. LoadInstalledProducts walks the
 * UpgradeCodes key and turns each subkey name into a GUID with ReverseGuidString. It keeps only
 * GUIDs found in the table from GetProductsTypes, then reads that product's InstallProperties key.
 * Patch entries come first from LoadPatchInstallerProperties and are attached to a product whose
 * display name equals the patch's parent display name. GetPackageUninstallPath searches the
 * uninstall key for a cached bundle path, and the remaining lookups return null or empty lists.
 */
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Text;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.CommonUtils;

namespace VideoOS.Installation.Manager.Agent.ProductDetails;

[SupportedOSPlatform("windows")]
public class RegistryBasedLegacyProvider : IProductDetailsProvider
{
    #region  Product Upgrade Codes 

    /// <summary>
    /// These are installer UpgradeCodes in dashed form, compared as Guid values, so letter case
    /// does not matter, as with the lowercase digits in the event server code.
    /// </summary>
    private const string UPGRADE_CODE_MANAGEMENT_CLIENT = "6A1CCE73-2227-4998-B7DD-FC07FD3B8034";
    private const string UPGRADE_CODE_MANAGEMENT_SERVER = "D5CE8192-FCE4-4DC9-8473-66320C318700";
    private const string UPGRADE_CODE_RECORDING_SERVER = "ED7DA4DE-0109-4403-A167-297A6C021FF5";
    private const string UPGRADE_CODE_SMART_CLIENT_X64 = "202429BF-0214-401F-992E-F52C38C9251B";
    private const string UPGRADE_CODE_EVENT_SERVER = "40F80DDA-081D-435a-A092-DEA90E09257D";
    private const string UPGRADE_CODE_MOBILE_SERVER = "8E0CEC16-139F-45AB-9F4B-F1ADC5A81456";
    private const string UPGRADE_CODE_LOG_SERVER = "3B4300C7-6799-43F9-A570-0F58C373437C";
    private const string UPGRADE_CODE_DLNA_SERVER = "C2D4FA90-9873-4A1E-98A0-9DFFC35EB0E3";
    private const string UPGRADE_CODE_DATA_COLLECTOR = "BAD51C3B-0E02-49B4-A7B2-1BDA6BAAAA82";
    private const string UPGRADE_CODE_SERVER_CONFIGURATOR = "0C961C89-4127-4F0E-A947-ED7234944C9B";
    private const string UPGRADE_CODE_DEVICE_PACK = "294F5010-2145-4638-9415-9EAE8A9A54DD";
    #endregion

    /// <summary>
    /// Provider that detects installed products by their installer UpgradeCodes.
    /// </summary>
    public RegistryBasedLegacyProvider()
    {
    }

    /// <summary>
    /// Returns an empty list off Windows or when the UpgradeCodes key is missing. Otherwise it adds
    /// one entry per known upgrade code whose InstallProperties key exists, plus a failover entry
    /// after each recording server when a matching service is present.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public List<ProductComponentDTO> LoadInstalledProducts()
    {
        List<ProductComponentDTO> installedProducts = new();
        // Registry-based product information is Windows-specific; other platforms find none here.
        if (!OperatingSystem.IsWindows())
        {
            return installedProducts;
        }

        // Loaded once before the scan, so every product is matched against the same patch list
        // without rereading the uninstall key.
        List<PatchInstallPropertiesDTO> patchInstallerProperties = LoadPatchInstallerProperties();
        string upgradeCodesPath =
            @"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UpgradeCodes";
        using RegistryKey? upgradeCodesKey = RegistryHelper.LocalMachine.OpenSubKey(upgradeCodesPath);
        if (upgradeCodesKey != null)
        {
            // Build a flat dictionary for fast lookup
            Dictionary<Guid, ProductComponentType> productTypes = GetProductsTypes();

            // Iterate all upgrade codes and check if it's a known product
            foreach (string upgradeCode in upgradeCodesKey.GetSubKeyNames())
            {
                using RegistryKey? upgradeCodeSubKey = upgradeCodesKey.OpenSubKey(upgradeCode);
                if (upgradeCodeSubKey == null) continue;
                if (upgradeCode == null) continue;

                // Reverse vendor encoding
                string upgradeCodeGuid = ReverseGuidString(upgradeCode);

                Guid upgradeGuid = Guid.Parse(upgradeCodeGuid);

                // Match the upgrade code to a known product
                if (!productTypes.TryGetValue(upgradeGuid, out var productType))
                    continue;
                {
                    string? productGuid = null;
                    // The values under an upgrade-code key are named with product codes. Only the
                    // first is used, so when several products share one upgrade code the others
                    // are ignored, and a key without values is skipped.
                    string[] upgradeCodeSubKeyNames = upgradeCodeSubKey.GetValueNames();
                    // Use the first value name as the ProductGuid (if any values exist)
                    if (upgradeCodeSubKeyNames is { Length : > 0 })
                    {
                        productGuid = upgradeCodeSubKeyNames[0];
                    }

                    if (string.IsNullOrEmpty(productGuid))
                        continue;

                    // The product code value name is used unchanged as the key name. S-1-5-18 is
                    // the LocalSystem account, under which per-machine installs are recorded, so a
                    // product without this key is dropped.
                    string productKeyPath =
                        $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\{productGuid}\InstallProperties";
                    using RegistryKey? productKey = RegistryHelper.LocalMachine.OpenSubKey(productKeyPath);
                    if (productKey != null)
                    {
                        string? displayVersion = productKey.GetValue("DisplayVersion")?.ToString();
                        string? displayName = productKey.GetValue("DisplayName")?.ToString();
                        string? installDateStr = productKey.GetValue("InstallDate")?.ToString();

                        // Failed parses are not errors. A missing or malformed DisplayVersion
                        // becomes Version 0.0, and an InstallDate that is not eight digits in
                        // year-month-day order leaves DateTime.MinValue.
                        Version.TryParse(displayVersion, out Version? version);
                        DateTime.TryParseExact(installDateStr, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None,
                            out DateTime installDate);

                        ProductComponentDTO product = new ProductComponentDTO
                        {
                            ComponentType = productType,
                            Version = version ?? new Version(),
                            InstallDate = installDate
                        };

                        // A patch belongs to this product when its ParentDisplayName equals the
                        // product's DisplayName exactly, including case. The first such patch wins
                        // and receives the product's component type, which changes the shared
                        // object held in the patch list.
                        if (displayName != null && patchInstallerProperties.Count > 0)
                        {
                            foreach (PatchInstallPropertiesDTO patchProperties in patchInstallerProperties)
                            {
                                if (patchProperties.ParentDisplayName == displayName)
                                {
                                    // we found one matching all components, so we set the components
                                    // display information based on this info
                                    patchProperties.ComponentType = productType;
                                    product.Patched = true;
                                    product.PatchInstallProperties = patchProperties;
                                    break;
                                }
                            }
                        }

                        installedProducts.Add(product);

                        // The failover server is inferred from a Windows service whose display
                        // name contains the fixed text. It copies the recording server's version
                        // and keeps the default install date.
                        if (productType == ProductComponentType.RecordingServer)
                        {
                            // If RS installed also check for Failover Server
                            ServiceController[] services = ServiceController.GetServices();
                            var failoverRecServerService =
                                services.FirstOrDefault(s => s.DisplayName.Contains("XProtect Failover Server"));

                            if (failoverRecServerService != null)
                            {
                                ProductComponentDTO failoverServer = new ProductComponentDTO
                                {
                                    ComponentType = ProductComponentType.FailoverRecordingServer,
                                    Version = product.Version,
                                };
                                installedProducts.Add(failoverServer);
                            }
                        }
                    }
                }
            }
        }
        return installedProducts;
    }

    /// <summary>
    /// Scans the 32-bit uninstall key for bundle entries that are patches. An entry is kept only
    /// when BundleTag, ParentDisplayName, DisplayVersion and DisplayName are all non-empty and the
    /// tag starts with one of two patch prefixes.
    /// </summary>
    public static List<PatchInstallPropertiesDTO> LoadPatchInstallerProperties()
    {
        List<PatchInstallPropertiesDTO> patchInstallProperties = new List<PatchInstallPropertiesDTO>();
        string productsPath =
            @"SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        using RegistryKey? products = RegistryHelper.LocalMachine.OpenSubKey(productsPath);
        if (products != null)
        {
            // Iterate all products
            foreach (string productId in products.GetSubKeyNames())
            {
                using RegistryKey? product = products.OpenSubKey(productId);
                if (product == null) continue;

                // check if this is a patch
                string? bundleTag = product.GetValue("BundleTag") as string;
                string? parentDisplayName = product.GetValue("ParentDisplayName") as string;
                string? displayVersion = product.GetValue("DisplayVersion") as string;
                string? displayName = product.GetValue("DisplayName") as string;
                string? cachePath = product.GetValue("BundleCachePath") as string;

                if (!string.IsNullOrEmpty(bundleTag) && !string.IsNullOrEmpty(parentDisplayName) &&
                    !string.IsNullOrEmpty(displayVersion) && !string.IsNullOrEmpty(displayName))
                {
                    try
                    {
                        // we have a patch
                        if (bundleTag.StartsWith($"{VideoOS.Installation.Manager.Core.Oem.OemManager.CompanyName}.Patch", StringComparison.InvariantCultureIgnoreCase) ||
                            bundleTag.StartsWith($"Calbevia.Patch"))
                        {
                            // new Version throws on text such as "5" or "1.x", and the catch logs
                            // it and skips only that entry, so the scan goes on. FilePath becomes
                            // an empty string when the entry has no BundleCachePath.
                            patchInstallProperties.Add(new PatchInstallPropertiesDTO
                            {
                                ParentDisplayName = parentDisplayName,
                                Version = new Version(displayVersion),
                                DisplayName = displayName,
                                FilePath = cachePath ?? string.Empty
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine($"{e.ToString()}");
                    }
                }
            }
        }

        return patchInstallProperties;
    }

    /// <summary>
    /// Gets the uninstall path for a package by matching the package file name to registry entries.
    /// </summary>
    public string GetPackageUninstallPath(ProductComponentType componentType, string packageFileName)
    {
        // Returns an empty string off Windows or when nothing matches. A match needs a DisplayName
        // that the package file name starts with and a non-empty BundleCachePath.
        string bundleCachePath = string.Empty;
        if (!OperatingSystem.IsWindows())
        {
            return bundleCachePath;
        }
        // Search in the WOW6432Node Uninstall keys
        string uninstallPath = @"SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        using (var key = Registry.LocalMachine.OpenSubKey(uninstallPath))
        {
            if (key != null)
            {
                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    using (var subKey = key.OpenSubKey(subKeyName))
                    {
                        string? keyDisplayName = subKey?.GetValue("DisplayName") as string;
                        string? keyBundleCachePath = subKey?.GetValue("BundleCachePath") as string;

                        // Matching is a case-sensitive prefix test, so an entry named "Product A"
                        // matches a file "Product A 2.0.exe". The loop does not stop at a match,
                        // so when several entries match, the last one enumerated wins.
                        if (!string.IsNullOrEmpty(keyDisplayName) && packageFileName.StartsWith(keyDisplayName)
                                                                  && !string.IsNullOrEmpty(keyBundleCachePath))
                        {
                            bundleCachePath = keyBundleCachePath;
                        }
                    }
                }
            }
        }
        if (string.IsNullOrEmpty(bundleCachePath))
        {
            return bundleCachePath;
        }
        // Path.GetFullPath normalizes the stored path, resolving a relative one against the
        // current directory.
        return Path.GetFullPath(bundleCachePath);
    }

    /// <summary>
    /// Gets the share usage data argument for the specified component type based on version.
    /// </summary>
    public string? GetShareUsageDataArgument(string packageFileName)
    {
        // Null means this provider has no usage-data argument for any package.
        return null;
    }

    /// <summary>
    /// Gets the log path argument for the specified component type based on version.
    /// </summary>
    public string? GetLogPathArgument(string packageFileName)
    {
        // Null means this provider has no log path argument for any package.
        return null;
    }

    public string? GetProductName(string packageFileName)
    {
        // Legacy packages are not recognised by file name, so no product name is derived.
        return null;
    }

    public (ProductComponentType componentType, Version version)? TryGetKnownPackageVersionAndType(string packageFileName)
    {
        // Null means the file name maps to no known component type and version.
        return null;
    }
    /// <summary>
    /// A new list is returned on each call, so a caller can change it without affecting later
    /// calls.
    /// </summary>
    public List<string> GetRegistryKeysToDeleteOnInstall(string packageFileName)
    {
        // Legacy products don't have specific registry keys to delete on install
        return new List<string>();
    }

    public List<string> GetRegistryKeysToDeleteAfterUninstall(string packageFileName)
    {
        // Legacy products don't have specific registry keys to delete after uninstall
        return new List<string>();
    }

    /// <summary>
    /// Gets the dictionary mapping upgrade codes to product component types.
    /// </summary>
    private static Dictionary<Guid, ProductComponentType> GetProductsTypes()
    {
        // Builds a new dictionary on every call. The collection initializer would throw if two
        // constants parsed to the same GUID.
        return new Dictionary<Guid, ProductComponentType>
        {
            {Guid.Parse(UPGRADE_CODE_MANAGEMENT_CLIENT),ProductComponentType.ManagementClient},
            {Guid.Parse(UPGRADE_CODE_MANAGEMENT_SERVER),ProductComponentType.ManagementServer},
            {Guid.Parse(UPGRADE_CODE_RECORDING_SERVER),ProductComponentType.RecordingServer},
            {Guid.Parse(UPGRADE_CODE_SMART_CLIENT_X64),ProductComponentType.SmartClientX64},

            {Guid.Parse(UPGRADE_CODE_EVENT_SERVER),ProductComponentType.EventServer},
            {Guid.Parse(UPGRADE_CODE_MOBILE_SERVER),ProductComponentType.MobileServer},
            {Guid.Parse(UPGRADE_CODE_LOG_SERVER),ProductComponentType.LogServer},
            {Guid.Parse(UPGRADE_CODE_DLNA_SERVER),ProductComponentType.DlnaServer},
            {Guid.Parse(UPGRADE_CODE_DATA_COLLECTOR),ProductComponentType.DataCollector},
            {Guid.Parse(UPGRADE_CODE_SERVER_CONFIGURATOR),ProductComponentType.ServerConfigurator},
            {Guid.Parse(UPGRADE_CODE_DEVICE_PACK),ProductComponentType.DevicePack}
        };
    }

    // Vendor encoding: reverse characters per field
    public static string ReverseGuidString(string guidString)
    {
        StringBuilder sb = new();
        // Guid format: {8-4-4-4-12}
        // So we take each "field" (segment) and reverse its chars
        int[] segments = { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 };
        // Lengths 8, 4, 4 and then eight 2s total 32, so the input must hold at least 32
        // characters: Substring throws if it is shorter, and extra characters are ignored. For
        // example, the group "01234567" becomes "76543210", a pair "AB" becomes "BA", and the
        // result has no dashes.
        int pos = 0;
        foreach (int len in segments)
        {
            sb.Append(guidString.Substring(pos, len).Reverse().ToArray());
            pos += len;
        }
        return sb.ToString();
    }
}
