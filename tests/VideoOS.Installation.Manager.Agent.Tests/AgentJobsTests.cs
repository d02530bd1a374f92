using System.Net.Http.Json;
using System.Text.Json;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.ProductDetails;
using VideoOS.Installation.Manager.LocalService;
using VideoOS.Installation.Manager.LocalService.ProductManager;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace VideoOS.Installation.Manager.Agent.Tests;

/// <summary>The reboot stops the agent's worker and leaves its task with the service: it runs last.</summary>
public class RebootLastOrderer : ITestCaseOrderer
{
    /// <summary>
    /// OrderBy on a bool puts false first and is stable, so other tests keep their order and any
    /// test whose name contains "Reboot" runs last.
    /// </summary>
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name.Contains("Reboot"));
}

/// <summary>
/// Tests in one collection do not run in parallel with each other.
/// </summary>
[Collection("e2e")]
[TestCaseOrderer("VideoOS.Installation.Manager.Agent.Tests.RebootLastOrderer", "VideoOS.Installation.Manager.Agent.Tests")]
public class AgentJobsTests(ServiceAndAgentFixture fx)
{
    /// <summary>
    /// Must match the family the agent reports, or the "Operating System Family" check in the
    /// validate test fails.
    /// </summary>
    private static readonly string Family = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsLinux() ? "Linux" : "OSX";

    /// <summary>
    /// A non-empty extraProduct must start with a comma, since it is appended after the second
    /// product.
    /// </summary>
    private void LoadServiceMetadata(string extraProduct = "") =>
        fx.Get<IProductsManager>().UpdateProducts(ProductsMetadata.Deserialize("{\"SchemaVersion\":\"2.0\",\"ContentVersion\":\"1.0\",\"Products\":[" +
            fx.Product("Agent Product", "1.2.3", "EventServer", "agent.version", "uninstall-ok.sh") + "," +
            fx.Product("Broken Product", "2.0.0", "LogServer", "broken.version", "uninstall-fail.sh") + extraProduct + "]}")!);

    private async Task<TaskProperties> UninstallAsync(string component)
    {
        // Metadata is loaded again before each uninstall, so the component resolves to its
        // uninstall script whatever an earlier test loaded.
        LoadServiceMetadata();
        var response = await fx.Client().PostAsJsonAsync("/Tasks/newuninstalltasks", new[] { new Dictionary<string, string> { ["hostname"] = fx.Host, ["component"] = component } });
        var id = (await response.Content.ReadFromJsonAsync<BulkInstallResponse>(ServiceAndAgentFixture.Json))!.CreatedTaskIds.Single();
        // Waits for either end state, so a failed uninstall returns instead of timing out.
        return await fx.TaskAsync(id, t => t.State is TaskState.Done or TaskState.Error);
    }

    [Fact]
    public async Task Connect_ReportsSiteInfo_PendingUntilAuthorised_ThenAccepted()
    {
        // Captured before authorisation; the forbidden line shows the agent was refused until
        // then.
        Assert.False(fx.SiteBeforeAuthorisation.SecurityInfo.IsAuthorized);
        Assert.Contains("Server returned forbidden", fx.AgentLog);
        var site = (await fx.SiteAsync())!;
        Assert.True(site.SecurityInfo.IsAuthorized);
        Assert.False(string.IsNullOrEmpty(site.IpAddresses));
        Assert.Contains(site.ProductComponents, p => p is { DisplayName: "Broken Product", ComponentType: ProductComponentType.LogServer } && p.Version == new Version(2, 0, 0));
    }

    [Fact]
    public async Task MetadataUpdate_UnsignedMetadataIsRefused_LocalMetadataKept()
    {
        var local = File.ReadAllText(Path.Combine(fx.AgentPackages, ProductsMetadata.FILE_NAME));
        // ContentVersion 9.0 would replace the agent's metadata, but the integrity sidecar is only
        // an empty element, so validation must fail and the local file stay unchanged.
        File.WriteAllText(Path.Combine(fx.ServicePackages, ProductsMetadata.FILE_NAME), """{"SchemaVersion":"2.0","ContentVersion":"9.0","Products":[]}""");
        File.WriteAllText(Path.Combine(fx.ServicePackages, ProductsMetadata.FILE_NAME + ".integrity.xml"), "<integrity/>");
        fx.Get<IProductsManager>().RecreateMetadataCache();

        (await fx.Client().PostAsJsonAsync("/Sites/authorizesites", new[] { fx.SiteId })).EnsureSuccessStatusCode();

        await ServiceAndAgentFixture.Until(() => Task.FromResult(fx.AgentLog.Contains("Failed to validate integrity of the latest metadata JSON from server.")));
        Assert.Equal(local, File.ReadAllText(Path.Combine(fx.AgentPackages, ProductsMetadata.FILE_NAME)));
    }

    [Fact]
    public async Task ValidateSystemRequirements_AgentValidatesAndPostsItsResult()
    {
        // The detection path under Root is never created, so Runtime is unsatisfied while OS
        // family and 1 GB RAM pass, making AllSatisfied false.
        var detection = new[] { new { Platform = Family, Type = "File", Path = Path.Combine(fx.Root, "none") } };
        LoadServiceMetadata("," + JsonSerializer.Serialize(new
        {
            Name = "Req Product", Version = "3.0.0", FileName = "Req.exe",
            SystemRequirements = new { MinRamGb = 1, OperatingSystem = new { Family }, Requirements = new[] { new { Name = "Runtime", MinVersion = "1.0", PlatformDetection = detection } } }
        }));

        var response = await fx.Client().PostAsJsonAsync("/Sites/systemrequirements/validate",
            new SystemRequirementsCheckRequest { ComponentName = "Req Product", Version = "3.0.0", HostNames = [fx.Host] });

        var result = (await response.Content.ReadFromJsonAsync<List<HostSystemRequirementsResult>>(ServiceAndAgentFixture.Json))!.Single();
        Assert.False(result.AllSatisfied);
        Assert.Equal(new Dictionary<string, bool> { ["Operating System Family"] = true, ["RAM"] = true, ["Runtime"] = false },
            result.Results.ToDictionary(r => r.RequirementName, r => r.IsSatisfied));
    }

    [Fact]
    public async Task Install_DownloadsPackageAndSidecar_VerificationRefusesTheUnsignedPackage()
    {
        await fx.Get<IDatabaseServicePackages>().InsertLocalPackageAsync(new PackagePropertiesDTO
        {
            FileName = "AgentInstall.exe", Version = new Version(3, 0, 0, 0), ComponentType = ProductComponentType.DataCollector, ComponentName = "Agent Install",
            Location = PackageLocation.Local, Signer = "Examplesoft", Hash = "00", IntegrityData = "<integrity/>"
        });
        // The bytes do not match the stored hash and the sidecar is empty, so the agent downloads
        // both files but refuses the package; the task ends as Error at progress 100.
        File.WriteAllBytes(Path.Combine(fx.ServicePackages, "AgentInstall.exe"), [1, 2, 3]);

        var response = await fx.Client().PostAsJsonAsync("/Tasks/newinstalltasks", new[] { new BulkInstallRequest { HostName = fx.Host, ComponentName = "Agent Install", Version = "3.0.0.0" } });
        var id = (await response.Content.ReadFromJsonAsync<BulkInstallResponse>(ServiceAndAgentFixture.Json))!.CreatedTaskIds.Single();
        var task = await fx.TaskAsync(id, t => t.State is TaskState.Done or TaskState.Error);

        Assert.Equal((TaskState.Error, 100.0), (task.State, task.Progress));
        Assert.StartsWith("Failed to get package properties", task.Error.ErrorText);
        Assert.Contains(fx.AgentLog, l => l.StartsWith("Downloading package AgentInstall.exe from server"));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(fx.AgentPackages, "AgentInstall.exe")));
        Assert.Equal("<integrity/>", File.ReadAllText(Path.Combine(fx.AgentPackages, "AgentInstall.exe.integrity.xml")));
    }

    [Fact]
    public async Task Uninstall_RunsTheMetadataUninstaller_ReportsDone_AndTheProductLeavesTheSite()
    {
        var task = await UninstallAsync("Agent Product");

        // Exit code 0 with Done, and the removed version file, show the metadata's uninstall
        // script ran.
        Assert.Equal((TaskState.Done, 0, 100.0), (task.State, task.PackageExecutionExitCode, task.Progress));
        Assert.False(File.Exists(Path.Combine(fx.Root, "agent.version")));
        // The site's product list changes only later, so it is polled.
        await ServiceAndAgentFixture.Until(async () => (await fx.SiteAsync())!.ProductComponents.All(p => p.DisplayName != "Agent Product"));
    }

    [Fact]
    public async Task Uninstall_WithFailingExitCode_ReportsErrorWithTheCode()
    {
        var task = await UninstallAsync("Broken Product");

        // The failing script exits with 5; the code appears both as the exit code and in the error
        // text.
        Assert.Equal((TaskState.Error, 5, "Exit code 5"), (task.State, task.PackageExecutionExitCode, task.Error.ErrorText));
    }

    [Fact]
    public async Task Reboot_ReportsRunning_StopsTheAgent_AndPostsShutDown()
    {
        var response = await fx.Client().PostAsJsonAsync("/Tasks/reboothost", fx.Host);
        // The endpoint returns the task id as a JSON string, so its quotes are trimmed.
        var id = (await response.Content.ReadAsStringAsync()).Trim('"');

        var task = await fx.TaskAsync(id, t => t.State == TaskState.Running);
        // The task stays Running at 50 because the agent stops before reporting it done, which is
        // why this test runs last.
        Assert.Equal(50, task.Progress);
        await ServiceAndAgentFixture.Until(() => Task.FromResult(fx.AgentLog.Contains("Reported shutdown to server.")));
        Assert.Contains("ServiceConnectionWorker is stopping.", fx.AgentLog);
    }
}
