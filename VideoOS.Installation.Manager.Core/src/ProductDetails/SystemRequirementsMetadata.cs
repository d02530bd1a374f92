/*
 * Defines the JSON shapes for a product's system requirements, along with the outcome of checking
 * them on one host. Each requirement property maps to an exact JSON name through JsonPropertyName.
 * An omitted IsCritical or MinRam/MinDisk critical flag defaults to true, while hardware
 * acceleration defaults to non-critical. HostSystemRequirementsResult gathers the validation
 * results, an overall satisfied flag and an optional error message for a named host.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace VideoOS.Installation.Manager.Core.ProductDetails;

public class HostSystemRequirementsResult
{
    public string HostName { get; set; } = string.Empty;
    public bool AllSatisfied { get; set; }
    public List<ValidationResult> Results { get; set; } = new();
    /// <summary>
    /// Null unless checking the host produced an error message.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

public class SystemRequirementsMetadata
{
    [JsonPropertyName("OperatingSystem")]
    public OperatingSystemRequirement? OperatingSystem { get; set; }

    [JsonPropertyName("Requirements")]
    public List<RequirementItem>? Requirements { get; set; }

    [JsonPropertyName("MinRamGb")]
    public int MinRamGb { get; set; } = 0;

    [JsonPropertyName("MinDiskGb")]
    public int MinDiskGb { get; set; } = 0;

    [JsonPropertyName("MinRamIsCritical")]
    public bool MinRamIsCritical { get; set; } = true;

    [JsonPropertyName("MinDiskIsCritical")]
    public bool MinDiskIsCritical { get; set; } = true;

    [JsonPropertyName("HardwareAcceleration")]
    public HardwareAccelerationRequirement? HardwareAcceleration { get; set; }
}

public class OperatingSystemRequirement
{
    [JsonPropertyName("Family")]
    public string? Family { get; set; }

    [JsonPropertyName("Architecture")]
    public string? Architecture { get; set; }

    [JsonPropertyName("Editions")]
    public List<OsEdition>? Editions { get; set; }

    [JsonPropertyName("IsCritical")]
    public bool IsCritical { get; set; } = true;
}

public class RequirementItem
{
    [JsonPropertyName("Name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("IsCritical")]
    public bool IsCritical { get; set; } = true;

    [JsonPropertyName("MinVersion")]
    public string? MinVersion { get; set; }

    [JsonPropertyName("SupportedVersions")]
    public List<string>? SupportedVersions { get; set; }

    [JsonPropertyName("PlatformDetection")]
    public List<PlatformDetectionMethod>? PlatformDetection { get; set; }
}

public class HardwareAccelerationRequirement
{
    [JsonPropertyName("IsCritical")]
    public bool IsCritical { get; set; } = false;

    [JsonPropertyName("PlatformDetection")]
    public List<PlatformDetectionMethod>? PlatformDetection { get; set; }

    [JsonPropertyName("GpuRequirements")]
    public List<GpuVendorRequirement> GpuRequirements { get; set; } = new();
}
