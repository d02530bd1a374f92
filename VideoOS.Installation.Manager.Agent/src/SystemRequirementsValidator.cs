/*
 * Compares a product's system requirements with this host and returns one ValidationResult per
 * check the requirements ask for; null requirements give an empty list. OS, RAM and disk checks
 * read the runtime and drives directly, while required components and GPU drivers go through
 * Detect, which reads registry or file values for the current platform and optionally narrows them
 * with a regex. ParseVersion pulls a dotted version out of detected text, and Result builds each
 * entry with a failure message when the check is not met.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using VideoOS.Installation.Manager.Core.ProductDetails;

namespace VideoOS.Installation.Manager.Agent;

/// <summary>
/// Checks this host against a product's system requirements: one result per OS aspect, RAM, disk,
/// required component and hardware acceleration given in the requirements.
/// </summary>
public class SystemRequirementsValidator
{
    /// <summary>
    /// Matches two to four numeric parts, so "Driver 31.0.15.4601 (x64)" yields 31.0.15.4601, while
    /// a lone "12" matches nothing.
    /// </summary>
    private static readonly Regex _versionRegex = new(@"\d+(\.\d+){1,3}");

    public List<ValidationResult> ValidateAll(SystemRequirementsMetadata requirements)
    {
        var results = new List<ValidationResult>();
        if (requirements == null)
        {
            return results;
        }

        var os = requirements.OperatingSystem;
        if (os != null)
        {
            if (!string.IsNullOrEmpty(os.Family))
            {
                // The family name is only shown; the check itself asks the runtime whether the
                // requested family is the current platform.
                var actualFamily = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsLinux() ? "Linux" : OperatingSystem.IsMacOS() ? "OSX" : RuntimeInformation.OSDescription;
                results.Add(Result("Operating System Family", os.Family, actualFamily, OperatingSystem.IsOSPlatform(os.Family), os.IsCritical));
            }

            if (!string.IsNullOrEmpty(os.Architecture))
            {
                var actualArchitecture = RuntimeInformation.OSArchitecture.ToString();
                results.Add(Result("Architecture", os.Architecture, actualArchitecture,
                    string.Equals(os.Architecture, actualArchitecture, StringComparison.OrdinalIgnoreCase), os.IsCritical));
            }

            if (os.Editions is { Count: > 0 })
            {
                var osName = GetOsName();
                // An edition passes when the OS name contains its name and, if a MinVersion is
                // given, the OS version reaches it; an unparsable MinVersion fails that edition.
                var satisfied = os.Editions.Any(e => osName.Contains(e.Name, StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrEmpty(e.MinVersion) || (Version.TryParse(e.MinVersion, out var min) && Environment.OSVersion.Version >= min)));
                results.Add(Result("Operating System", string.Join(", ", os.Editions.Select(e => e.Name)), $"{osName} ({Environment.OSVersion.Version})", satisfied, os.IsCritical));
            }
        }

        if (requirements.MinRamGb > 0)
        {
            // Bytes are divided by 2^30, so 17179869184 bytes shows as 16 GB.
            var ramGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024d * 1024 * 1024);
            results.Add(Result("RAM", $"{requirements.MinRamGb} GB", $"{ramGb:0.#} GB", ramGb >= requirements.MinRamGb, requirements.MinRamIsCritical));
        }

        if (requirements.MinDiskGb > 0)
        {
            // Free space of the system drive, where products are installed.
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            // When no root can be taken from the system directory, the file system root "/" is
            // measured instead.
            var freeGb = new DriveInfo(string.IsNullOrEmpty(root) ? "/" : root).AvailableFreeSpace / (1024d * 1024 * 1024);
            results.Add(Result("Disk Space", $"{requirements.MinDiskGb} GB", $"{freeGb:0.#} GB", freeGb >= requirements.MinDiskGb, requirements.MinDiskIsCritical));
        }

        foreach (var requirement in requirements.Requirements ?? [])
        {
            results.Add(ValidateRequirement(requirement));
        }

        var acceleration = requirements.HardwareAcceleration;
        if (acceleration != null)
        {
            // All detected texts are joined, so vendor names are matched anywhere in them, but
            // only the first version found in the joined text is compared with driver minimums.
            var gpuText = string.Join(" ", Detect(acceleration.PlatformDetection));
            var gpuVersion = ParseVersion(gpuText);
            // With no GPU entries Any is false, so the check fails.
            var satisfied = acceleration.GpuRequirements.Any(g => gpuText.Contains(g.Vendor, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrEmpty(g.MinDriverVersion) || (gpuVersion != null && Version.TryParse(g.MinDriverVersion, out var min) && gpuVersion >= min)));
            var expected = string.Join(", ", acceleration.GpuRequirements.Select(g => $"{g.Vendor} >= {g.MinDriverVersion}"));
            results.Add(Result("Hardware Acceleration", expected, gpuText, satisfied, acceleration.IsCritical));
        }

        return results;
    }

    /// <summary>
    /// The first detected value holding a version decides; it must reach MinVersion and start with
    /// one of the supported versions when they are given.
    /// </summary>
    private static ValidationResult ValidateRequirement(RequirementItem requirement)
    {
        var version = Detect(requirement.PlatformDetection).Select(ParseVersion).FirstOrDefault(v => v != null);
        // Shows MinVersion when set, otherwise the supported versions, e.g. "2.1, 3.0".
        var expected = requirement.MinVersion ?? string.Join(", ", requirement.SupportedVersions ?? []);
        // Supported versions match on whole parts: "2.1" accepts 2.1.5 ("2.1.5." starts with
        // "2.1.") but not 2.10.1.
        var satisfied = version != null &&
                        (string.IsNullOrEmpty(requirement.MinVersion) || (Version.TryParse(requirement.MinVersion, out var min) && version >= min)) &&
                        (requirement.SupportedVersions is not { Count: > 0 } ||
                         requirement.SupportedVersions.Any(s => (version + ".").StartsWith(s.TrimEnd('.') + ".", StringComparison.Ordinal)));
        var result = Result(requirement.Name, expected, version?.ToString(), satisfied, requirement.IsCritical);
        if (version == null)
        {
            // Replaces the generic mismatch text when nothing was detected at all.
            result.ErrorMessage = $"{requirement.Name} was not found";
        }
        return result;
    }

    /// <summary>
    /// Values read by the methods meant for this platform; methods that find nothing give no value.
    /// </summary>
    private static List<string> Detect(List<PlatformDetectionMethod>? methods)
    {
        var values = new List<string>();
        foreach (var method in methods ?? [])
        {
            if (!OperatingSystem.IsOSPlatform(method.Platform))
            {
                continue;
            }

            try
            {
                string? text = null;
                // A null ValueName reads the key's default value.
                if (method.Type.Equals("Registry", StringComparison.OrdinalIgnoreCase) && OperatingSystem.IsWindows())
                {
                    // Registry paths are under HKEY_LOCAL_MACHINE, with or without the hive prefix.
                    using var key = RegistryHelper.LocalMachine.OpenSubKey(Regex.Replace(method.Path, @"^(HKLM|HKEY_LOCAL_MACHINE)\\", "", RegexOptions.IgnoreCase));
                    text = key?.GetValue(method.ValueName ?? string.Empty)?.ToString();
                }
                else if (method.Type.Equals("File", StringComparison.OrdinalIgnoreCase) && File.Exists(method.Path))
                {
                    text = File.ReadAllText(method.Path);
                }

                if (text != null && !string.IsNullOrEmpty(method.Pattern))
                {
                    var match = Regex.Match(text, method.Pattern);
                    // The first capture group wins over the whole match; a pattern that does not
                    // match drops the value.
                    text = !match.Success ? null : match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
                }

                if (!string.IsNullOrWhiteSpace(text))
                {
                    values.Add(text.Trim());
                }
            }
            catch (Exception)
            {
                // An unreadable source counts as not detected.
            }
        }
        return values;
    }

    private static Version? ParseVersion(string text)
    {
        var match = _versionRegex.Match(text);
        return match.Success && Version.TryParse(match.Value, out var version) ? version : null;
    }

    private static string GetOsName()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // Any key or value that is missing or not a string falls back to the runtime's OS
            // description.
            if (key?.GetValue("ProductName") is string productName)
            {
                return productName;
            }
        }
        return RuntimeInformation.OSDescription;
    }

    private static ValidationResult Result(string name, string? expected, string? actual, bool satisfied, bool critical)
    {
        // ErrorMessage stays null for a met requirement, otherwise it reads e.g. "RAM requirement
        // not met: expected 16 GB, found 7.8 GB".
        return new ValidationResult
        {
            RequirementName = name,
            ExpectedValue = expected,
            ActualValue = actual,
            IsSatisfied = satisfied,
            IsCritical = critical,
            ErrorMessage = satisfied ? null : $"{name} requirement not met: expected {expected}, found {actual}"
        };
    }
}
