using System.Security;
using System.Text.Json.Serialization;
using VideoOS.Installer.Framework.Oem;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.Deployment;

/// <summary>
/// One installable product: its packages, options, handlers and security needs.
/// </summary>
public class ProductDefinition
{
    public string ProductId { get; set; } = string.Empty;

    [OEMValue]
    public string Name { get; set; } = string.Empty;

    public BaseProductOptions? Options { get; set; }

    public Version Version { get; set; } = new Version(1, 0, 0);

    public Guid UpgradeCode { get; set; }

    public string RootFolder { get; set; } = string.Empty;

    public string? InstallLocation { get; set; }

    public string? ArchiveName { get; set; }

    public List<Package> Packages { get; set; } = new();

    public InstallerHandler? DeployHandler { get; set; }

    public RequirementHandler? RequirementHandler { get; set; }

    public SecurityDefinition SecurityDefinition { get; set; } = new();

    public List<string> SilentModeInstructions { get; set; } = new();

    public Dictionary<string, string>? BuildInfo { get; set; }

    /// <summary>
    /// Service account, filled from the options' secrets before the service starts.
    /// </summary>
    [JsonIgnore]
    public string? Username { get; set; }

    [JsonIgnore]
    public SecureString? Password { get; set; }

    public ProductDefinition() { }

    public ProductDefinition(string? productId, string name, BaseProductOptions? options)
    {
        ProductId = productId ?? string.Empty;
        Name = name;
        Options = options;
    }

    public T GetOptions<T>() where T : BaseProductOptions => Options?.As<T>()!;

    /// <summary>
    /// The same product whether read from the products config or from its installed record
    /// (the components page looks the one up among the others): compared by its id.
    /// </summary>
    public override bool Equals(object? obj) => obj is ProductDefinition other && string.Equals(ProductId, other.ProductId, StringComparison.OrdinalIgnoreCase);

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ProductId);
}

/// <summary>
/// One package of a product: what kind of application it is and the files its archive holds.
/// </summary>
public class Package
{
    public string Name { get; set; } = string.Empty;

    public ApplicationType ApplicationType { get; set; }

    public string? SubFolder { get; set; }

    public Version? Version { get; set; }

    [OEMValue]
    public string? DisplayName { get; set; }

    [OEMValue]
    public string? Description { get; set; }

    public List<string> Files { get; set; } = new();

    public ArchiveInfo? Archive { get; set; }

    /// <summary>
    /// Sum of the file sizes listed for the archive, 0 without one.
    /// </summary>
    public long PackageSize => Archive?.ContentInfo.Values.Sum(f => f.Size) ?? 0;

    public Package() { }

    public Package(string name, ApplicationType applicationType)
    {
        Name = name;
        ApplicationType = applicationType;
    }
}

/// <summary>
/// The archive content of a package, keyed by entry name, and the file that starts it.
/// </summary>
public class ArchiveInfo
{
    public string Name { get; set; } = string.Empty;

    public Dictionary<string, FileDetails> ContentInfo { get; set; } = new();

    public string ApplicationFile { get; set; } = string.Empty;

    public ArchiveInfo() { }

    public ArchiveInfo(string name, Dictionary<string, FileDetails> contentInfo, string applicationFile)
    {
        Name = name;
        ContentInfo = contentInfo;
        ApplicationFile = applicationFile;
    }
}

public class FileDetails
{
    public Version? Version { get; set; }

    public long Size { get; set; }
}

public class SecurityDefinition
{
    public SecurityType SecurityType { get; set; } = SecurityType.None;

    public CredentialType CredentialType { get; set; } = CredentialType.None;

    public FirewallInfo? FirewallInfo { get; set; }
}

public class FirewallInfo
{
    public string PortDefinition { get; set; } = string.Empty;

    public FirewallNetwork NetworkProfile { get; set; } = FirewallNetwork.NotApplicable;

    public FirewallInfo() { }

    public FirewallInfo(string portDefinition, FirewallNetwork networkProfile)
    {
        PortDefinition = portDefinition;
        NetworkProfile = networkProfile;
    }
}
