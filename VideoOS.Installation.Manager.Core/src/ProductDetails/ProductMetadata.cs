using System.Text.Json;
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.Core.ProductDetails;

/// <summary>
/// One product entry of <c>ProductsMetadata.json</c> (flat, or expanded from a version group).
/// Property names are matched case-insensitively (see <see cref="ProductsMetadata.JsonOptions"/>).
/// </summary>
public class ProductMetadata
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;

    /// <summary>
    /// Name of a <see cref="ProductComponentType"/> member; read through <see cref="GetKnownComponentType"/>.
    /// </summary>
    public string? ComponentType { get; set; }

    /// <summary>
    /// Name of a <see cref="ProductInstallExperience"/> member; read through <see cref="GetInstallExperience"/>.
    /// </summary>
    public string? InstallExperience { get; set; }

    public List<string>? Brands { get; set; }
    public bool IsDemo { get; set; }
    public List<ProductDependencyMetadata>? Dependencies { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string BlobFolderPath { get; set; } = string.Empty;
    public string? ReleaseNotesFileName { get; set; }
    public string? InstallCommand { get; set; }
    public string? UninstallCommand { get; set; }
    public bool HasEula { get; set; }
    public bool UsesSharedEula { get; set; }
    public string? Category { get; set; }
    public bool RequiresManagementServer { get; set; }
    public SystemRequirementsMetadata? SystemRequirements { get; set; }
    public ShareUsageDataMetadata? ShareUsageData { get; set; }
    public VersionMetadata? InstalledVersion { get; set; }
    public UninstallPathMetadata? UninstallPath { get; set; }
    public string? LogPathArgument { get; set; }
    public List<string>? RegistryKeysToDeleteOnInstall { get; set; }
    public List<string>? RegistryKeysToDeleteAfterUninstall { get; set; }
    public WizardPluginMetadata? WizardPlugin { get; set; }

    /// <summary>
    /// The component type when <see cref="ComponentType"/> names a known member; otherwise null.
    /// </summary>
    public ProductComponentType? GetKnownComponentType()
    {
        return Enum.TryParse(ComponentType, true, out ProductComponentType type) && Enum.IsDefined(type) ? type : null;
    }

    /// <summary>
    /// The install experience named by <see cref="InstallExperience"/>; Standard when missing or unknown.
    /// </summary>
    public ProductInstallExperience GetInstallExperience()
    {
        return Enum.TryParse(InstallExperience, true, out ProductInstallExperience experience) && Enum.IsDefined(experience)
            ? experience
            : ProductInstallExperience.Standard;
    }

    public WizardPluginMetadata? GetWizardPlugin() => WizardPlugin;

    public static ProductMetadata? Deserialize(string json)
    {
        return JsonSerializer.Deserialize<ProductMetadata>(json, ProductsMetadata.JsonOptions);
    }
}

public class ProductDependencyMetadata
{
    public string? ProductId { get; set; }
}

/// <summary>
/// The wizard plug-in block of a product ("wizardPlugin"), after catalog resolution: the fields of
/// the descriptor the service hands to clients.
/// </summary>
public class WizardPluginMetadata : WizardPluginDescriptor
{
    /// <summary>
    /// A copy, so that a caller changing the descriptor leaves the catalogue as it is.
    /// </summary>
    public WizardPluginDescriptor ToDescriptor() => (WizardPluginDescriptor)MemberwiseClone();
}

/// <summary>
/// A file whose content holds the installed version, found with a regular expression.
/// </summary>
public class RegexFileMetadata
{
    public string Path { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
}

/// <summary>
/// Where the uninstaller of a product is found: a file path, or a registry key (optionally found
/// by scanning subkeys whose display name matches a pattern).
/// </summary>
public class UninstallPathMetadata
{
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public UninstallPathType Type { get; set; }
    public string? Path { get; set; }
    public string? ValueName { get; set; }
    public string? ScanRegexPattern { get; set; }
    public string? ScanExpectedValue { get; set; }
}

public class OsEdition
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Lowest OS version (e.g. "10.0.17763") accepted for this edition; any version when empty.
    /// </summary>
    public string? MinVersion { get; set; }
}

public class GpuVendorRequirement
{
    public string Vendor { get; set; } = string.Empty;
    public string? MinDriverVersion { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// How a requirement's installed value is read on one platform: a registry value ("Registry",
/// Windows) or a file's content ("File"), narrowed by Pattern (group 1 when it has one).
/// </summary>
public class PlatformDetectionMethod
{
    /// <summary>
    /// Platform name as <see cref="OperatingSystem.IsOSPlatform"/> takes it, e.g. "Windows", "Linux".
    /// </summary>
    public string Platform { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string? ValueName { get; set; }
    public string? Pattern { get; set; }
}

/// <summary>
/// The outcome of one system requirement check on a host.
/// </summary>
public class ValidationResult
{
    public string RequirementName { get; set; } = string.Empty;
    public string? ExpectedValue { get; set; }
    public string? ActualValue { get; set; }
    public bool IsSatisfied { get; set; }
    public bool IsCritical { get; set; }
    public string? ErrorMessage { get; set; }
}
