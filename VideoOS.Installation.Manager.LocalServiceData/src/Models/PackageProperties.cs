/*
 * Entity mapped to the PackageProperties table, holding a package file's version, location, hash,
 * signature and install data.
 */
using System.ComponentModel.DataAnnotations.Schema;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.LocalServiceData.Models;

/// <summary>
/// A local or online installation package; stored entity behind PackagePropertiesDTO.
/// </summary>
public class PackageProperties : IDatabaseEntity
{
    /// <summary>
    /// EF Core generates a new Guid for an entity added with an empty Id, so callers need not set
    /// it.
    /// </summary>
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public bool? Uploaded { get; set; }
    public Version Version { get; set; } = new Version();
    public PackageLocation Location { get; set; }
    public string? Url { get; set; }
    public string Hash { get; set; } = string.Empty;
    public string IntegrityData { get; set; } = string.Empty;
    public bool HasDigitalSignature { get; set; }
    public bool IsPackageSignatureValid { get; set; }
    public string? Signer { get; set; }
    public DateTime? SignatureExpires { get; set; }
    public ProductComponentType ComponentType { get; set; }
    public string? InstallParameters { get; set; }
    public string? UninstallParameters { get; set; }
    public string? ReleaseNotes { get; set; }
    /// <summary>
    /// Set to the UTC time the object is constructed, not when it is saved; an update keeps the old
    /// value unless this is assigned again.
    /// </summary>
    public DateTime LastModified { get; set; } = DateTime.UtcNow;
}
