/*
 * Records how a patch for one product component was installed, with its file path, version and
 * display names. The component type is written to JSON as its name and is checked as a defined
 * enum value.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace VideoOS.Installation.Manager.Core;

public class PatchInstallPropertiesDTO
{
    public Guid Id { get; set; }

    [EnumDataType(typeof(ProductComponentType))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public ProductComponentType ComponentType { get; set; }

    public string FilePath { get; set; } = string.Empty;

    public Version Version { get; set; } = new();

    public string? DisplayName { get; set; }

    public string? ParentDisplayName { get; set; }

    public Guid? ProductComponentId { get; set; }

    /// <summary>
    /// DefaultValue only describes the default, and the initializer is what makes new instances
    /// start as used.
    /// </summary>
    [DefaultValue(true)]
    public bool IsUsed { get; set; } = true;
}
