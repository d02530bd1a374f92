/*
 * Describes one product component and works out its update state from AvailableNewerPackages. The
 * current version is the patch install version when PatchInstallProperties is set, and Version
 * otherwise. The source version is the highest Local package, and the latest version is the
 * highest package from any location. The update flags compare these against the current version,
 * so they are recomputed on each read and change whenever the package list or the patch properties
 * change.
 */
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Core.Common.Enums;

namespace VideoOS.Installation.Manager.Core;

public class ProductComponentDTO
{
    private string? _customDisplayName;

    /// <summary>
    /// Id is never written to or read from JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Guid Id { get; set; }

    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public ProductComponentType ComponentType { get; set; }

    public string? DisplayName 
    { 
        get => _customDisplayName ?? InstalledComponentNamesHelper.GetComponentFromInstalled(ComponentType); 
        set => _customDisplayName = value; 
    }

    public Version Version { get; set; } = new();

    public Version? CurrentVersion => GetCurrentComponentVersion();

    public Version? SourceVersion => GetLatestLocalComponentVersion();

    public Version? LatestVersion
    {
        get
        {
            // An empty list gives null, which makes HasAvailableUpdate false.
            if (AvailableNewerPackages.Count == 0)
            {
                return null;
            }
            return AvailableNewerPackages.OrderBy(x => x.Version).Last().Version;
        }
    }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public List<PackagePropertiesDTO> AvailableNewerPackages { get; set; } = new();

    public bool Patched { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public PatchInstallPropertiesDTO? PatchInstallProperties { get; set; }

    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public ComponentStatus Status { get; set; }

    public bool CanUninstall => GetIfCanUninstall();

    public Guid SiteInfoId { get; set; }

    public Guid? PatchInstallPropertiesId { get; set; }

    public DateTime? InstallDate { get; set; }

    public bool HasAvailableDownloadedUpdate => GetIfHasAvailableDownloadedUpdate();

    public bool HasAvailableUpdate => GetIfCanUpdate();

    /// <summary>
    /// A component counts as installed only when InstallDate has a value.
    /// </summary>
    public bool IsInstalled => InstallDate.HasValue;

    private bool GetIfCanUninstall()
    {
        // Only patched components can be uninstalled, and not while an uninstall is running or
        // queued.
        return Patched && Status != ComponentStatus.Uninstalling && Status != ComponentStatus.Queued;
    }

    private Version? GetCurrentComponentVersion()
    {
        if (PatchInstallProperties == null) return Version;

        return PatchInstallProperties.Version;
    }

    private Version? GetLatestLocalComponentVersion()
    {
        // Returns null when no package is stored locally, so packages held only elsewhere never
        // count as downloaded.
        if (!AvailableNewerPackages.Any(p => p.Location == PackageLocation.Local)) return null;
        return AvailableNewerPackages.Where(a => a.Location == PackageLocation.Local).OrderBy(x => x.Version).Last().Version;
    }

    private bool GetIfHasAvailableDownloadedUpdate()
    {
        var latestLocalVersion = GetLatestLocalComponentVersion();

        if (latestLocalVersion == null) return false;

        var currentVersion = GetCurrentComponentVersion();

        return latestLocalVersion > currentVersion;
    }

    private bool GetIfCanUpdate()
    {
        var latestVersion = LatestVersion;
        if (latestVersion == null) return false;

        var currentVersion = GetCurrentComponentVersion();

        return latestVersion > currentVersion;
    }
}
