/*
 * Carries one package's metadata (file name, hash, integrity text, signer, location, component
 * type and version) for JSON transfer and storage. ComponentName, InstallParameters and
 * UninstallParameters fall back to values looked up by ComponentType until a caller sets its own.
 * Enum members are written to JSON as their names, and the nullable optional fields are left out
 * when they are null.
 */
using System.ComponentModel.DataAnnotations.Schema;
using VideoOS.Installation.Manager.Core.CommonUtils;

namespace VideoOS.Installation.Manager.Core;

public class PackagePropertiesDTO
{
    private string? _customComponentName;
    /// <summary>
    /// Both parameter fields start as empty rather than null, because empty means "use the
    /// looked-up default", while a null set by a caller is returned as null.
    /// </summary>
    private string? _installParameters = string.Empty;
    private string? _uninstallParameters = string.Empty;

	/// <summary>
	/// Marks Id as a value the database generates when the row is inserted.
	/// </summary>
	[DatabaseGenerated (DatabaseGeneratedOption.Identity)]
	public Guid Id { get; set; }

    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Field indicating whenever package was successfully uploaded to server
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool? Uploaded { get; set; }

    public Version Version { get; set; } = new();

    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public PackageLocation Location { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public string? Url { get; set; }

    public string Hash { get; set; } = string.Empty;

    public string IntegrityData { get; set; } = string.Empty;

    public bool HasDigitalSignature { get; set; }

    public bool IsPackageSignatureValid { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public string? Signer { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public DateTime? SignatureExpires { get; set; }

    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public ProductComponentType ComponentType { get; set; }

    public string? ComponentName 
    { 
        // Only null triggers the lookup, so an empty custom name set by a caller is returned as it
        // is.
        get => _customComponentName ?? InstalledComponentNamesHelper.GetComponentFromInstalled(ComponentType); 
        set => _customComponentName = value; 
    }

    public string? InstallParameters 
    { 
        // Setting null turns the fallback off and the getter then returns null; setting
        // string.Empty turns the lookup back on.
        get => _installParameters == string.Empty ? InstalledComponentNamesHelper.GetInstallParameters(ComponentType) : _installParameters; 
        set => _installParameters = value; 
    }

    public string? UninstallParameters 
    { 
        get => _uninstallParameters == string.Empty ? InstalledComponentNamesHelper.GetUninstallParameters(ComponentType) : _uninstallParameters; 
        set => _uninstallParameters = value; 
    }

    public string? ReleaseNotes { get; set; } = string.Empty;

    /// <summary>
    /// Holds the UTC time at which the object was created unless a caller overwrites it.
    /// </summary>
    public DateTime LastModified { get; set; } = DateTime.UtcNow;
}
