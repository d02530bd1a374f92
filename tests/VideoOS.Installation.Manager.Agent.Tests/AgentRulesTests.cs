using System.Text.RegularExpressions;
using VideoOS.Installation.Manager.Agent;
using VideoOS.Installation.Manager.Agent.ProductDetails;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.ProductDetails;

namespace VideoOS.Installation.Manager.Agent.Tests;

public class AgentRulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("agent-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static PackageExecutionQueueItem Item(string fileName) =>
        new() { TaskProperties = new TaskProperties(), PackageProperties = new PackagePropertiesDTO { FileName = fileName } };

    [Fact]
    public void Queue_IsFifo_AndRefusesAFileNameAlreadyQueued()
    {
        var queue = new PackageExecutionQueue();
        Assert.True(queue.IsEmpty);
        Assert.False(queue.TryDequeue(out _));

        Assert.True(queue.Enqueue(Item("a.exe")));
        Assert.True(queue.Enqueue(Item("b.exe")));
        Assert.False(queue.Enqueue(Item("A.EXE")));
        Assert.True(queue.Contains("B.exe"));
        Assert.Equal(["a.exe", "b.exe"], queue.ToList().Select(i => i.PackageProperties.FileName));

        Assert.True(queue.TryDequeue(out var first));
        Assert.Equal("a.exe", first.PackageProperties.FileName);
        Assert.False(queue.Contains("a.exe"));
    }

    [Theory]
    [InlineData(false, false, false, true, false)] // missing: download, write sidecar
    [InlineData(true, false, true, true, false)]   // stale version: download, rewrite sidecar
    [InlineData(true, true, false, false, false)]  // matching but no sidecar: no download, write sidecar
    [InlineData(true, true, true, false, true)]    // matching with sidecar: reuse both
    public void PackageAcquisition_DownloadsOnlyMissingOrStalePackages(bool present, bool matches, bool sidecar, bool download, bool reuse)
    {
        Assert.Equal((download, reuse), ServiceConnectionWorker.ResolvePackageAcquisition(present, matches, sidecar));
    }

    [Fact]
    public void VersionMatching_NeedsAKnownEqualVersion()
    {
        Assert.True(ServiceConnectionWorker.ExpectedVersionMatches(null, null));
        Assert.True(ServiceConnectionWorker.ExpectedVersionMatches(new Version(1, 2, 3), new Version(1, 2, 3)));
        Assert.False(ServiceConnectionWorker.ExpectedVersionMatches(null, new Version(1, 2, 3)));
        Assert.False(ServiceConnectionWorker.ExpectedVersionMatches(new Version(1, 2, 3, 0), new Version(1, 2, 3)));
    }

    [Fact]
    public void UninstallScan_MatchesGroupOneAgainstExpectedValue()
    {
        var regex = new Regex(@"^Example (\w+) Server", RegexOptions.IgnoreCase);
        Assert.True(JsonBasedProductDetailsProvider.IsUninstallScanMatch(regex, "Example Recording Server 2024", "recording"));
        Assert.False(JsonBasedProductDetailsProvider.IsUninstallScanMatch(regex, "Example Event Server", "Recording"));
        Assert.True(JsonBasedProductDetailsProvider.IsUninstallScanMatch(regex, "Example Event Server", null));
        Assert.False(JsonBasedProductDetailsProvider.IsUninstallScanMatch(regex, "Other product", null));
        Assert.True(JsonBasedProductDetailsProvider.IsUninstallScanMatch(new Regex("Server"), "Event Server", "x"));
    }

    [Fact]
    public void SiteInfo_ReportsProductsFoundByRegexFile()
    {
        var versionFile = Path.Combine(_dir, "version.txt");
        File.WriteAllText(versionFile, "Product build 24.1.7 (release)");
        File.WriteAllText(Path.Combine(_dir, ProductsMetadata.FILE_NAME), $$"""
            { "SchemaVersion": "2.0", "ContentVersion": "1.0", "Products": [
              { "Name": "Recorder", "Version": "24.1.7", "ComponentType": "RecordingServer", "FileName": "rec.exe",
                "InstalledVersion": { "RegexFile": { "Path": "{{versionFile}}", "Pattern": "\\d+\\.\\d+\\.\\d+" } } },
              { "Name": "Absent", "Version": "1.0", "FileName": "absent.exe",
                "InstalledVersion": { "RegexFile": { "Path": "{{Path.Combine(_dir, "none.txt")}}", "Pattern": ".+" } } } ] }
            """);

        var siteInfo = SystemHelper.GetSiteInfo(new ProductAndPatchDetailsManager(_dir));

        Assert.Equal(NetworkHelper.MachineName, siteInfo.Hostname);
        Assert.True(siteInfo.HasInstalledComponents);
        var product = Assert.Single(siteInfo.ProductComponents);
        Assert.Equal((ProductComponentType.RecordingServer, new Version(24, 1, 7), "Recorder"), (product.ComponentType, product.Version, product.DisplayName));
    }

    [Fact]
    public void Validator_ChecksOsRamRequirementsAndGpu()
    {
        var family = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsLinux() ? "Linux" : "OSX";
        var frameworkFile = Path.Combine(_dir, "framework.txt");
        File.WriteAllText(frameworkFile, "Version=4.8.1");
        var gpuFile = Path.Combine(_dir, "gpu.txt");
        File.WriteAllText(gpuFile, "NVRM version: NVIDIA UNIX Kernel Module  535.54.03");
        List<PlatformDetectionMethod> Detect(string file) => [new() { Platform = family, Type = "File", Path = file }];

        var results = new SystemRequirementsValidator().ValidateAll(new SystemRequirementsMetadata
        {
            OperatingSystem = new OperatingSystemRequirement { Family = family, Editions = [new OsEdition { Name = "NoSuchEdition" }] },
            MinRamGb = 1_000_000,
            MinRamIsCritical = false,
            Requirements =
            [
                new RequirementItem { Name = "Framework", MinVersion = "4.8", PlatformDetection = Detect(frameworkFile) },
                new RequirementItem { Name = "Framework 5", SupportedVersions = ["5.0"], PlatformDetection = Detect(frameworkFile) },
                new RequirementItem { Name = "Missing", MinVersion = "1.0", PlatformDetection = Detect(Path.Combine(_dir, "none")) },
                new RequirementItem { Name = "Other OS", MinVersion = "1.0", PlatformDetection = [new() { Platform = "FreeBSD", Type = "File", Path = frameworkFile }] }
            ],
            HardwareAcceleration = new HardwareAccelerationRequirement
            {
                PlatformDetection = Detect(gpuFile),
                GpuRequirements = [new GpuVendorRequirement { Vendor = "AMD" }, new GpuVendorRequirement { Vendor = "nvidia", MinDriverVersion = "530.0" }]
            }
        });

        var satisfied = results.ToDictionary(r => r.RequirementName, r => r.IsSatisfied);
        Assert.Equal(new Dictionary<string, bool>
        {
            ["Operating System Family"] = true, ["Operating System"] = false, ["RAM"] = false, ["Framework"] = true,
            ["Framework 5"] = false, ["Missing"] = false, ["Other OS"] = false, ["Hardware Acceleration"] = true
        }, satisfied);
        Assert.False(results.Single(r => r.RequirementName == "RAM").IsCritical);
        Assert.Equal("4.8.1", results.Single(r => r.RequirementName == "Framework").ActualValue);
        Assert.NotNull(results.Single(r => r.RequirementName == "Missing").ErrorMessage);
    }
}
