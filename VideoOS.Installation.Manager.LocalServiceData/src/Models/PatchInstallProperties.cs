/*
 * Describes one stored patch install entry: which component type it targets, its display names, an
 * optional product component link, a file path and version, and whether the entry is in use.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.LocalServiceData.Models;
public class PatchInstallProperties : IDatabaseEntity
{
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid Id { get; set; }
    [System.ComponentModel.DataAnnotations.EnumDataType(typeof(ProductComponentType))]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ProductComponentType ComponentType { get; set; }
    public string DisplayName { get; set; }
    public string ParentDisplayName { get; set; }
    public Guid? ProductComponentId { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public Version Version { get; set; } = new Version();
    /// <summary>
    /// The backing field starts at true, so new entries count as used; DefaultValue is only
    /// metadata and sets nothing itself.
    /// </summary>
    [System.ComponentModel.DefaultValue(true)]
    public bool IsUsed
    {
        get => _isUsed;
        set => _isUsed = value;
    }

    private bool _isUsed = true;
}
