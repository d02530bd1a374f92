/*
 * Answers questions about packages and installed products from a product metadata JSON file in the
 * packages folder. Each public method reloads and deserializes the file, looks for a product entry
 * whose FileName matches the package file name, and returns a field of that entry. Errors are
 * written to Trace and turned into null, an empty string or an empty list. Whether a product is
 * installed, and its version, comes either from a file whose content is matched by a regex or, on
 * Windows, from an uninstall registry key. That key is opened directly or found by scanning
 * subkeys by DisplayName.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.ProductDetails;

namespace VideoOS.Installation.Manager.Agent.ProductDetails;

/// <summary>
/// JSON-based implementation of IProductDetailsProvider.
/// Loads product information from ProductsMetadata.json.
/// </summary>
public class JsonBasedProductDetailsProvider : IProductDetailsProvider
{
    /// <summary>
    /// Fixed at construction; the file itself is not read until a method needs it, so a missing
    /// file only shows up later as null metadata.
    /// </summary>
    private readonly string _productsJsonPath;
    
    public JsonBasedProductDetailsProvider(string packagesLocalPath)
    {
        _productsJsonPath = Path.Combine(packagesLocalPath, ProductsMetadata.FILE_NAME);
    }
    
    public List<ProductComponentDTO> LoadInstalledProducts()
    {
        // Returned even when loading throws, so callers get a partial or empty list instead of an
        // exception.
        List<ProductComponentDTO> products = [];
        
        try
        {
            ProductsMetadata? metadata = LoadProductsMetadata();
            if (metadata?.Products == null)
            {
                return products;
            }
            
            // Names are claimed case-insensitively before the install check, so a later entry
            // named "SERVER" is skipped after "Server", even when "Server" turned out not to be
            // installed.
            HashSet<string> productNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            foreach (ProductMetadata product in metadata.Products)
            {
                if (!productNames.Add(product.Name))
                {
                    continue;
                }
                
                if (!IsProductInstalled(product))
                {
                    continue;
                }
                
                // Null when no version can be read, so an installed product with an unreadable
                // version is dropped.
                ProductComponentDTO? dto = CreateProductComponent(product);
                if (dto != null)
                {
                    products.Add(dto);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, such as invalid JSON or an IO failure, ends the loop; products
            // already added are still returned.
            Trace.WriteLine($"Error loading product components from product metadata: {ex}");
        }
        
        return products;
    }
    
    /// <summary>
    /// Returns null for an empty file name, missing metadata or an empty registry uninstall value.
    /// Returns an empty string when no entry matches, the entry has no uninstall data, the key is
    /// not found, the platform is not Windows, or an exception occurs.
    /// </summary>
    public string GetPackageUninstallPath(ProductComponentType componentType, string packageFileName)
    {
        try
        {
            if (string.IsNullOrEmpty(packageFileName))
            {
                return null;
            }
            
            ProductsMetadata? metadata = LoadProductsMetadata();
            if (metadata?.Products == null)
            {
                return null;
            }
            
            foreach (ProductMetadata product in metadata.Products)
            {
                // The plain Equals here is ordinal and case-sensitive, whereas the other lookups
                // ignore case. The first matching entry decides the result and later entries are
                // never consulted.
                if (product.FileName.Equals(packageFileName))
                {
                    UninstallPathMetadata uninstall = product.UninstallPath;
                    if (uninstall == null)
                    {
                        return string.Empty;
                    }

                    if (uninstall.Type == UninstallPathType.File)
                    {
                        // The stored path is returned as written, without checking that it exists.
                        return uninstall.Path;
                    }

                    if (uninstall.Type == UninstallPathType.Registry)
                    {
                        try
                        {
                            // Registry-based uninstall information is Windows-specific; other platforms fall through.
                            if (OperatingSystem.IsWindows())
                            {
                                using Microsoft.Win32.RegistryKey key = OpenUninstallRegistryKey(uninstall);
                                if (key != null)
                                {
                                    // The value name falls back to "UninstallString" when the
                                    // metadata names none.
                                    string uninstallString = key.GetValue(uninstall.ValueName ?? "UninstallString") as string;
                                    if (string.IsNullOrEmpty(uninstallString))
                                    {
                                        return null;
                                    }
                                    
                                    // Strips "--uninstall" anywhere in the command, then takes the
                                    // leading path. For example, "C:\App\setup.exe" --uninstall
                                    // (with the path in quotes) becomes C:\App\setup.exe before
                                    // GetFullPath.
                                    string uninstallPath = uninstallString.Replace("--uninstall", string.Empty);
                                    return Path.GetFullPath(ExtractPathFromUninstallString(uninstallPath));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Registry failures are logged here and fall through to the
                            // empty-string result below.
                            Trace.WriteLine($"Error reading uninstall registry value: {ex}");
                        }
                    }

                    // Reached for other uninstall types, on non-Windows platforms, or when the
                    // registry key cannot be opened.
                    return string.Empty;
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error getting uninstall path from product metadata: {ex}");
        }
        
        return string.Empty;
    }
    
    /// <summary>
    /// Keeps searching past entries with the same file name but no enabled argument, and returns
    /// the first non-empty one.
    /// </summary>
    public string GetShareUsageDataArgument(string packageFileName)
    {
        try
        {
            if (string.IsNullOrEmpty(packageFileName))
            {
                return null;
            }
            
            ProductsMetadata? metadata = LoadProductsMetadata();
            if (metadata?.Products == null)
            {
                return null;
            }
            
            foreach (ProductMetadata product in metadata.Products)
            {
                if (product.FileName.Equals(packageFileName, StringComparison.OrdinalIgnoreCase) &&
                    product.ShareUsageData != null &&
                    !string.IsNullOrEmpty(product.ShareUsageData.EnabledArgument))
                {
                    return product.ShareUsageData.EnabledArgument;
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error getting share usage data argument from product metadata: {ex}");
        }
        
        return null;
    }
    
    /// <summary>
    /// Matches file names case-insensitively and skips matching entries whose argument is empty.
    /// </summary>
    public string GetLogPathArgument(string packageFileName)
    {
        try
        {
            if (string.IsNullOrEmpty(packageFileName))
            {
                return null;
            }

            ProductsMetadata? metadata = LoadProductsMetadata();
            if (metadata?.Products == null)
            {
                return null;
            }

            foreach (ProductMetadata product in metadata.Products)
            {
                if (product.FileName.Equals(packageFileName, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(product.LogPathArgument))
                {
                    return product.LogPathArgument;
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error getting log path argument from product metadata: {ex}");
        }

        return null;
    }

    /// <summary>
    /// Skips matching entries with an empty Name, so a later duplicate entry can still supply the
    /// name.
    /// </summary>
    public string GetProductName(string packageFileName)
    {
        try
        {
            if (string.IsNullOrEmpty(packageFileName))
            {
                return null;
            }

            ProductsMetadata? metadata = LoadProductsMetadata();
            if (metadata?.Products == null)
            {
                return null;
            }

            foreach (ProductMetadata product in metadata.Products)
            {
                if (product.FileName.Equals(packageFileName, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(product.Name))
                {
                    return product.Name;
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error getting product display name from product metadata: {ex}");
        }

        return null;
    }

    /// <summary>
    /// The first entry with a matching file name decides; an unparsable version returns null at
    /// once without looking at later entries.
    /// </summary>
    public (ProductComponentType componentType, Version version)? TryGetKnownPackageVersionAndType(
        string packageFileName)
    {
        try
        {
            if (string.IsNullOrEmpty(packageFileName))
            {
                return null;
            }

            ProductsMetadata? metadata = LoadProductsMetadata();
            if (metadata?.Products == null)
            {
                return null;
            }

            foreach (ProductMetadata product in metadata.Products)
            {
                if (product.FileName.Equals(packageFileName, StringComparison.OrdinalIgnoreCase))
                {
                    // Version.TryParse needs at least major.minor: "23.1.5" parses, while "23"
                    // fails and yields null.
                    if (!Version.TryParse(product.Version, out Version version))
                    {
                        return null;
                    }

                    // A product type the metadata cannot resolve becomes NotSpecified rather than
                    // failing the lookup.
                    ProductComponentType packageType = product.GetKnownComponentType() ?? ProductComponentType.NotSpecified;
                    return (packageType, version);
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error getting package version and type from product metadata: {ex}");
        }

        return null;
    }

    /// <summary>
    /// Matching entries with a null or empty list are passed over, so a later duplicate entry can
    /// supply the keys.
    /// </summary>
    public List<string> GetRegistryKeysToDeleteOnInstall(string packageFileName)
    {
        try
        {
            if (string.IsNullOrEmpty(packageFileName))
            {
                return new List<string>();
            }

            ProductsMetadata? metadata = LoadProductsMetadata();
            if (metadata?.Products == null)
            {
                return new List<string>();
            }

            foreach (ProductMetadata product in metadata.Products)
            {
                if (product.FileName.Equals(packageFileName, StringComparison.OrdinalIgnoreCase))
                {
                    // The null-conditional Count makes this false for a null list as well as an
                    // empty one.
                    if (product.RegistryKeysToDeleteOnInstall?.Count > 0)
                    {
                        return product.RegistryKeysToDeleteOnInstall;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error getting registry keys to delete on install from product metadata: {ex}");
        }

        return new List<string>();
    }

    public List<string> GetRegistryKeysToDeleteAfterUninstall(string packageFileName)
    {
        try
        {
            if (string.IsNullOrEmpty(packageFileName))
            {
                return new List<string>();
            }

            ProductsMetadata? metadata = LoadProductsMetadata();
            if (metadata?.Products == null)
            {
                return new List<string>();
            }

            foreach (ProductMetadata product in metadata.Products)
            {
                if (product.FileName.Equals(packageFileName, StringComparison.OrdinalIgnoreCase))
                {
                    if (product.RegistryKeysToDeleteAfterUninstall?.Count > 0)
                    {
                        return product.RegistryKeysToDeleteAfterUninstall;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error getting registry keys to delete after uninstall from product metadata: {ex}");
        }

        return new List<string>();
    }

    /// <summary>
    /// Reads the whole file on every call with no caching, so edits are seen on the next call.
    /// Deserialization errors propagate to each caller's catch.
    /// </summary>
    private ProductsMetadata LoadProductsMetadata()
    {
        if (File.Exists(_productsJsonPath))
        {
            string jsonContent = File.ReadAllText(_productsJsonPath);
            return ProductsMetadata.Deserialize(jsonContent);
        }
        return null;
    }
    
    /// <summary>
    /// A configured RegexFile takes precedence: the registry is not consulted even when that file
    /// is missing.
    /// </summary>
    private static bool IsProductInstalled(ProductMetadata metadata)
    {
        if (metadata.InstalledVersion?.RegexFile != null)
        {
            string filePath = metadata.InstalledVersion.RegexFile.Path;
            return File.Exists(filePath);
        }
        
        // Counts as installed only when the uninstall key is found and its uninstall value is
        // non-empty.
        RegistryProductInfo? registryInfo = FindProductInRegistry(metadata.UninstallPath);
        return registryInfo != null;
    }
    
    private static ProductComponentDTO CreateProductComponent(ProductMetadata metadata)
    {
        Version version = ExtractVersion(metadata);
        if (version == null)
        {
            return null;
        }
        
        ProductComponentType componentType = metadata.GetKnownComponentType() ?? ProductComponentType.NotSpecified;
        
        return new ProductComponentDTO
        {
            ComponentType = componentType,
            DisplayName = metadata.Name,
            Version = version,
            InstallDate = GetInstallDate(metadata)
        };
    }
    
    /// <summary>
    /// Uses the same precedence as IsProductInstalled, so the version comes from the same source
    /// that proved installation.
    /// </summary>
    private static Version ExtractVersion(ProductMetadata metadata)
    {
        if (metadata.InstalledVersion?.RegexFile != null)
        {
            try
            {
                string filePath = metadata.InstalledVersion.RegexFile.Path;
                if (!File.Exists(filePath))
                {
                    return null;
                }
                
                string fileContent = File.ReadAllText(filePath);
                // An invalid pattern throws here and is logged by the catch below, giving null.
                Regex regex = new Regex(metadata.InstalledVersion.RegexFile.Pattern);
                Match match = regex.Match(fileContent);
                
                // The whole match, not a capture group, must be the version text. For example,
                // pattern \d+\.\d+\.\d+ on "Version=23.2.1" yields 23.2.1.
                if (match.Success && Version.TryParse(match.Value, out Version version))
                {
                    return version;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Error extracting version: {ex}");
            }
            return null;
        }
        
        // Version is null when DisplayVersion is missing or unparsable, which makes
        // CreateProductComponent drop the product.
        RegistryProductInfo registryInfo = FindProductInRegistry(metadata.UninstallPath);
        return registryInfo?.Version;
    }
    
    /// <summary>
    /// File mode uses the file's creation time. If that file is absent, it falls back to the
    /// registry, and the result is DateTime.MinValue when neither supplies a date.
    /// </summary>
    private static DateTime GetInstallDate(ProductMetadata metadata)
    {
        if (metadata.InstalledVersion?.RegexFile != null)
        {
            string filePath = metadata.InstalledVersion.RegexFile.Path;
            if (File.Exists(filePath))
            {
                return File.GetCreationTime(filePath);
            }
        }
        
        return FindProductInRegistry(metadata.UninstallPath)?.InstallDate ?? DateTime.MinValue;
    }
    
    /// <summary>
    /// Returns null on non-Windows platforms, with no uninstall data, for non-registry types, for a
    /// missing key, for an empty uninstall value, or on any exception.
    /// </summary>
    private static RegistryProductInfo FindProductInRegistry(UninstallPathMetadata? uninstall)
    {
        if (uninstall == null || !OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            if (uninstall.Type == UninstallPathType.Registry)
            {
                using Microsoft.Win32.RegistryKey key = OpenUninstallRegistryKey(uninstall);
                if (key != null)
                {
                    string uninstallString = key.GetValue(uninstall.ValueName ?? "UninstallString") as string;
                    if (!string.IsNullOrEmpty(uninstallString))
                    {
                        // Values are read before the using declaration disposes the key at the end
                        // of the block.
                        return ReadRegistryProductInfo(key);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error detecting installed product from registry: {ex}");
        }

        return null;
    }

    /// <summary>
    /// Returns an open key that the caller must dispose, or null when the path or scan cannot
    /// resolve one.
    /// </summary>
    private static Microsoft.Win32.RegistryKey OpenUninstallRegistryKey(UninstallPathMetadata uninstall)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // A null path becomes empty, which SplitHiveAndSubPath maps to HKLM with an empty subpath.
        string keyPath = uninstall.Path ?? string.Empty;
        (Microsoft.Win32.RegistryKey Hive, string SubPath) = SplitHiveAndSubPath(keyPath);
        if (Hive == null)
        {
            // Reached for an unrecognized hive prefix such as "HKEY_FOO\SOFTWARE".
            Trace.WriteLine($"Unsupported registry hive in uninstall path '{keyPath}'.");
            return null;
        }

        // Fast path: no scan configuration, so the uninstall key path is a literal path
        // under the hive (e.g. "SOFTWARE\VideoOS\Server").
        if (string.IsNullOrEmpty(uninstall.ScanRegexPattern))
        {
            return Hive.OpenSubKey(SubPath);
        }

        // Scanning path: treat the configured key as a parent key and enumerate its
        // subkeys, returning the first subkey whose DisplayName matches the
        // configured regex (and optional expected value).
        using Microsoft.Win32.RegistryKey parentKey = Hive.OpenSubKey(SubPath);
        if (parentKey == null)
        {
            return null;
        }

        Regex scanRegex;
        try
        {
            // The 250 ms timeout bounds each match. A timeout exception raised while matching is
            // caught in the loop below, and that subkey is skipped.
            scanRegex = new Regex(
                uninstall.ScanRegexPattern,
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase,
                TimeSpan.FromMilliseconds(250));
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Invalid uninstall scan regex '{uninstall.ScanRegexPattern}': {ex.Message}");
            return null;
        }

        string[] subKeyNames;
        try
        {
            subKeyNames = parentKey.GetSubKeyNames();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error enumerating uninstall subkeys under '{SubPath}': {ex.Message}");
            return null;
        }

        foreach (string subKeyName in subKeyNames)
        {
            // Declared outside the try so the catch can dispose a key that was opened before the
            // failure.
            Microsoft.Win32.RegistryKey candidate = null;
            try
            {
                candidate = parentKey.OpenSubKey(subKeyName);
                if (candidate == null)
                {
                    continue;
                }

                string displayName = candidate.GetValue("DisplayName") as string;
                // Subkeys without a string DisplayName cannot be matched and are released
                // immediately.
                if (string.IsNullOrEmpty(displayName))
                {
                    candidate.Dispose();
                    continue;
                }

                if (IsUninstallScanMatch(scanRegex, displayName, uninstall.ScanExpectedValue))
                {
                    return candidate; // Caller owns and disposes.
                }

                candidate.Dispose();
            }
            catch (Exception ex)
            {
                candidate?.Dispose();
                Trace.WriteLine($"Error scanning uninstall subkey '{subKeyName}': {ex.Message}");
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false when there is no match, and true when there is no expected value. Otherwise
    /// compares capture group 1 case-insensitively. For example, pattern ^Server (\w+)$ on "Server
    /// Pro" with expected "pro" gives true.
    /// </summary>
    internal static bool IsUninstallScanMatch(Regex regex, string displayName, string expectedValue)
    {
        Match match = regex.Match(displayName);
        if (!match.Success)
        {
            return false;
        }

        if (string.IsNullOrEmpty(expectedValue))
        {
            return true;
        }

        // Groups.Count includes the whole match as group 0, so a count of 1 means the pattern has
        // no capture group and the expected value is ignored.
        if (match.Groups.Count <= 1)
        {
            return true;
        }

        return string.Equals(match.Groups[1].Value, expectedValue, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits at the first backslash and maps the prefix case-insensitively. For example,
    /// "hklm\SOFTWARE\X" gives LocalMachine and "SOFTWARE\X", and a bare "HKCU" gives CurrentUser
    /// with an empty subpath.
    /// </summary>
    private static (Microsoft.Win32.RegistryKey Hive, string SubPath) SplitHiveAndSubPath(string keyPath)
    {
        if (string.IsNullOrEmpty(keyPath))
        {
            return (Microsoft.Win32.Registry.LocalMachine, string.Empty);
        }

        int separatorIndex = keyPath.IndexOf('\\');
        string hiveSegment = separatorIndex >= 0 ? keyPath.Substring(0, separatorIndex) : keyPath;
        string subPath = separatorIndex >= 0 ? keyPath.Substring(separatorIndex + 1) : string.Empty;

        Microsoft.Win32.RegistryKey hive = hiveSegment.ToUpperInvariant() switch
        {
            "HKEY_LOCAL_MACHINE" or "HKLM" => Microsoft.Win32.Registry.LocalMachine,
            "HKEY_CURRENT_USER" or "HKCU" => Microsoft.Win32.Registry.CurrentUser,
            "HKEY_CLASSES_ROOT" or "HKCR" => Microsoft.Win32.Registry.ClassesRoot,
            "HKEY_USERS" or "HKU" => Microsoft.Win32.Registry.Users,
            "HKEY_CURRENT_CONFIG" or "HKCC" => Microsoft.Win32.Registry.CurrentConfig,
            _ => null
        };

        return (hive, subPath);
    }
    
    /// <summary>
    /// Failed parses leave defaults: version is null when DisplayVersion is missing or not a
    /// version, and the date is DateTime.MinValue unless InstallDate is exactly yyyyMMdd.
    /// </summary>
    private static RegistryProductInfo ReadRegistryProductInfo(Microsoft.Win32.RegistryKey key)
    {
        if (key == null)
        {
            return null;
        }
        
        string displayVersion = key.GetValue("DisplayVersion") as string;
        string installDate = key.GetValue("InstallDate") as string;
        
        Version.TryParse(displayVersion, out Version version);
        
        DateTime.TryParseExact(installDate, "yyyyMMdd", null, DateTimeStyles.None, out DateTime parsedInstallDate);
        
        return new RegistryProductInfo(version, parsedInstallDate);
    }
    
    /// <summary>
    /// For a quoted command, returns the text between the first pair of quotes. An unclosed quote
    /// or an unquoted command returns the whole trimmed string, trailing arguments included.
    /// </summary>
    private static string ExtractPathFromUninstallString(string uninstallString)
    {
        string trimmed = uninstallString.Trim();
        if (trimmed.StartsWith('"'))
        {
            int closingQuote = trimmed.IndexOf('"', 1);
            if (closingQuote > 0)
            {
                return trimmed.Substring(1, closingQuote - 1);
            }
        }
        return trimmed;
    }
    
    /// <summary>
    /// Carries the registry version and install date, either of which may be left at its default by
    /// a failed parse.
    /// </summary>
    private record RegistryProductInfo(Version Version, DateTime InstallDate);
}
