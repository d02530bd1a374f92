/*
 * Entity mapped to the ProductComponents table: one component on one site, with its version,
 * status, optional patch record and the newer packages that apply to it.
 */
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common.Enums;

namespace VideoOS.Installation.Manager.LocalServiceData.Models;

/// <summary>
/// A product component installed on a site; stored entity behind ProductComponentDTO.
/// </summary>
public class ProductComponent : IDatabaseEntity
{
    public Guid Id { get; set; }
    public ProductComponentType ComponentType { get; set; }
    public string? DisplayName { get; set; }
    public Version Version { get; set; } = new Version();
    public bool Patched { get; set; }
    public Guid? PatchInstallPropertiesId { get; set; }
    public PatchInstallProperties? PatchInstallProperties { get; set; }
    public ComponentStatus Status { get; set; }
    public Guid SiteInfoId { get; set; }
    public DateTime? InstallDate { get; set; }
    /// <summary>
    /// Stored as rows of the PackagePropertiesProductComponent join table, not as a column of this
    /// table.
    /// </summary>
    public List<PackageProperties> AvailableNewerPackages { get; set; } = new List<PackageProperties>();
}
