using System.Net;
using System.Net.Http.Json;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService.Tests;

[Collection("service")]
public class PackagesTests(ServiceFixture service)
{
    private async Task<PackagePropertiesDTO> AddLocalPackageAsync(string fileName, Version version)
    {
        var package = new PackagePropertiesDTO { FileName = fileName, Version = version, ComponentType = ProductComponentType.NotSpecified, Location = PackageLocation.Local };
        await service.Get<IDatabaseServicePackages>().InsertLocalPackageAsync(package);
        Directory.CreateDirectory(service.PackagesPath);
        File.WriteAllBytes(Path.Combine(service.PackagesPath, fileName), [4, 5, 6]);
        return package;
    }

    private async Task<List<PackagePropertiesDTO>> ListAsync(string list) =>
        (await service.Client().GetFromJsonAsync<List<PackagePropertiesDTO>>($"/Packages/{list}", ServiceFixture.Json))!;

    [Fact]
    public async Task LocalFolderScan_RefusesUnsignedPackages_AndDropsRecordsWithoutFile()
    {
        var folderManager = service.Get<IPackageFolderManager>();
        await ServiceFixture.Until(() => Task.FromResult(Directory.Exists(service.PackagesPath)));
        File.WriteAllBytes(Path.Combine(service.PackagesPath, "Unsigned.exe"), [0x4d, 0x5a]);
        File.WriteAllText(Path.Combine(service.PackagesPath, "Unsigned.exe.integrity.xml"), "<metadata version=\"1.0\"/>");
        await service.Get<IDatabaseServicePackages>().InsertLocalPackageAsync(new PackagePropertiesDTO { FileName = "Gone.exe", Location = PackageLocation.Local });

        await ServiceFixture.Until(async () =>
        {
            await folderManager.ScanAllFiles(CancellationToken.None);
            return !(await ListAsync("local")).Any(p => p.FileName == "Gone.exe");
        });
        Assert.DoesNotContain(await ListAsync("local"), p => p.FileName == "Unsigned.exe");
    }

    [Fact]
    public async Task LocalAndLatestLists_OfferEachPackageOnce_AndAgentDownloadsIt()
    {
        var agent = await service.RegisterAgentAsync();
        var package = await AddLocalPackageAsync("Latest.exe", new Version(2, 0, 0, 0));
        // Two catalogue entries share the file: the latest list still offers the package once.
        service.LoadMetadata("""[{"Name":"Latest Product","Version":"1.0.0.0","FileName":"Latest.exe"},{"Name":"Latest Product","Version":"2.0.0.0","FileName":"Latest.exe"}]""");

        Assert.Contains(await ListAsync("local"), p => p.FileName == "Latest.exe");
        Assert.Single(await ListAsync("latest"), p => p.FileName == "Latest.exe");

        var properties = await agent.Http.GetFromJsonAsync<PackagePropertiesDTO>($"agent/v1/packages/{package.Id}", ServiceFixture.Json);
        Assert.Equal("Latest.exe", properties!.FileName);
        Assert.Equal(new byte[] { 4, 5, 6 }, await agent.Http.GetByteArrayAsync($"agent/v1/packages/download/{package.Id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await agent.Http.GetAsync($"agent/v1/packages/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Eula_IsReadFromTheSharedArchive_RestoredFromTheEmbeddedEula()
    {
        service.LoadMetadata("""[{"Name":"Eula Product","Version":"1.0.0.0","FileName":"EulaProduct.exe","UsesSharedEula":true}]""");
        var client = service.Client();

        var eula = await ServiceFixture.Within(Task.Run(async () =>
        {
            HttpResponseMessage response;
            while ((response = await client.PostAsJsonAsync("/Packages/eula", new Dictionary<string, string> { ["component"] = "Eula Product", ["version"] = "1.0.0.0" })).StatusCode == HttpStatusCode.NotFound)
                await Task.Delay(100);
            return response;
        }));
        Assert.Equal("application/rtf", eula.Content.Headers.ContentType!.MediaType);
        Assert.Contains("END-USER LICENSE AGREEMENT", await eula.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/Packages/eula", new Dictionary<string, string> { ["component"] = "Eula Product" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/Packages/eula", new Dictionary<string, string> { ["component"] = "Other", ["version"] = "1.0" })).StatusCode);
    }

    [Fact]
    public async Task PluginFile_ManifestIsServed_AssemblyFailingItsIntegrityCheckIsRefused()
    {
        service.LoadMetadata("""[{"Name":"Plugin Product","Version":"1.0.0.0","FileName":"PluginProduct.exe","WizardPlugin":{"PluginId":"demo-plugin","AssemblyFileName":"Demo.Plugin.dll","Version":"1.2.0"}}]""");
        var folder = Path.Combine(service.PackagesPath, "Plugins", "demo-plugin", "1.2.0");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "Demo.Plugin.dll"), [1]);
        File.WriteAllText(Path.Combine(folder, "Demo.Plugin.dll.integrity.xml"), "<metadata version=\"1.0\"><integrity></integrity></metadata>");
        var client = service.Client();

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Packages/plugin/demo-plugin/Demo.Plugin.dll.integrity.xml")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Packages/plugin/demo-plugin/Demo.Plugin.dll")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/Packages/plugin/demo-plugin/Other.dll")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Packages/plugin/demo-plugin/Demo.Plugin.dll?version=9.9.9")).StatusCode);
    }
}
