using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using VideoOS.Installer.Framework.Serialization;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework;

/// <summary>
/// The requirements a product checks before it is deployed.
/// </summary>
[JsonConverter(typeof(RequirementHandlerConverter))]
public abstract class RequirementHandler
{
    /// <summary>
    /// The type name is exposed so a handler's concrete class can be identified without its
    /// requirements.
    /// </summary>
    public string TypeName => GetType().Name;

    /// <summary>
    /// Requirements hold check delegates, which cannot be serialized, so they are kept out of JSON.
    /// </summary>
    [JsonIgnore]
    public List<Requirement> Requirements { get; set; } = new();

    /// <summary>
    /// Sets every requirement back to unchecked.
    /// </summary>
    public void Reset()
    {
        foreach (var requirement in Requirements)
        {
            // Unknown makes the next GetStatus run the check again.
            requirement.LastStatus = RequirementStatus.Unknown;
        }
    }
}

/// <summary>
/// One requirement: a named check whose last result is kept.
/// </summary>
public class Requirement
{
    public string Name { get; set; }

    public string Description { get; set; }

    public RequirementStatus LastStatus { get; set; } = RequirementStatus.Unknown;

    public Func<bool> IsEnabled { get; set; } = () => true;

    private readonly Func<bool> _check;

    public Requirement(string name, string description, Func<bool> check)
    {
        Name = name;
        Description = description;
        _check = check;
    }

    public void Check()
    {
        bool ok;
        // A check that throws counts as Missing, so no exception ever leaves Check.
        try { ok = _check(); }
        catch { ok = false; }
        LastStatus = ok ? RequirementStatus.Ok : RequirementStatus.Missing;
    }

    /// <summary>
    /// The last status, checking first when it has not been checked yet.
    /// </summary>
    public RequirementStatus GetStatus()
    {
        // Unknown means not checked since construction or Reset; otherwise the kept status is
        // returned without checking again.
        if (LastStatus == RequirementStatus.Unknown)
        {
            Check();
        }
        return LastStatus;
    }

    public static class Defaults
    {
        /// <summary>
        /// Each read builds a new Requirement, so callers never share a LastStatus.
        /// </summary>
        public static Requirement NET8 => new(".NET 8", ".NET host 8 or later", () => HostVersions().Any(v => v.Major >= 8));

        public static Requirement RuntimeNetCore8 => SharedFramework(RuntimeType.NETCore, 8);

        public static Requirement RuntimeAspNetCore8 => SharedFramework(RuntimeType.AspNetCore, 8);

        public static Requirement RuntimeWindowsDesktop8 => SharedFramework(RuntimeType.WindowsDesktop, 8);

        private static Requirement SharedFramework(RuntimeType runtimeType, int major)
        {
            // The name must match a folder under the dotnet root's shared folder.
            var name = runtimeType.GetEnumDescription() + ".App";
            return new Requirement($"{name} {major}", $"{name} shared framework {major} or later", () => FrameworkVersions(name).Any(v => v.Major >= major));
        }

        /// <summary>
        /// The dotnet root: DOTNET_ROOT, else the folder of the running runtime's root, else the default folder.
        /// </summary>
        private static string DotnetRoot()
        {
            var root = Environment.GetEnvironmentVariable("DOTNET_ROOT");
            if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                return root;
            // <root>/shared/Microsoft.NETCore.App/<version>/
            var runtimeDir = RuntimeEnvironment.GetRuntimeDirectory();
            // With a runtime folder of <root>/shared/Microsoft.NETCore.App/8.0.1/, going up three
            // levels gives <root>.
            var candidate = Path.GetFullPath(Path.Combine(runtimeDir, "..", "..", ".."));
            // The candidate is used only if it has a shared folder; otherwise the platform's
            // default folder is used.
            if (Directory.Exists(Path.Combine(candidate, "shared")))
                return candidate;
            return OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet")
                : "/usr/share/dotnet";
        }

        private static IEnumerable<Version> FrameworkVersions(string frameworkName) => Versions(Path.Combine(DotnetRoot(), "shared", frameworkName));

        private static IEnumerable<Version> HostVersions() => Versions(Path.Combine(DotnetRoot(), "host", "fxr"));

        private static IEnumerable<Version> Versions(string folder)
        {
            // A missing folder gives no versions, so the requirement reports Missing.
            if (!Directory.Exists(folder))
                return Enumerable.Empty<Version>();
            // A folder named "8.0.1-preview.2" gives 8.0.1; names that do not parse as a version
            // are skipped.
            return Directory.GetDirectories(folder)
                .Select(d => Path.GetFileName(d).Split('-')[0])
                .Select(n => Version.TryParse(n, out var v) ? v : null)
                .Where(v => v != null)
                .Select(v => v!)
                .ToList();
        }
    }
}
