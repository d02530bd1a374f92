using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR.Client;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.LocalService.ProductManager;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService.Tests;

[Collection("service")]
public class OptionsAndProductsTests(ServiceFixture service)
{
    private Task<HttpResponseMessage> SetAsync(Dictionary<string, string> options) => service.Client().PutAsJsonAsync("/Options", options);

    [Fact]
    public async Task Options_SetIsSavedReloadedAndAnnounced_AndSwitchingOnlineOnReadsTheFeed()
    {
        var agent = await service.RegisterAgentAsync();
        service.LoadMetadata("""
            [{"Name":"Blob Product","Version":"4.0.0.0","FileName":"Blob.exe","ComponentType":"EventServer","BlobFolderPath":"Products/Blob"},
             {"Name":"Plugin Product","Version":"1.0.0.0","FileName":"PluginHost.exe","WizardPlugin":{"PluginId":"online-plugin","AssemblyFileName":"Online.Plugin.dll","Version":"2.0.0","BlobFolderPath":"ClientPlugins/Preview/online"}}]
            """);
        await service.Get<IDatabaseServicePackages>().InsertPackageAsync(new PackagePropertiesDTO { FileName = "Stale.exe", Location = PackageLocation.Online, Url = ServiceFixture.OnlineUrl + "/Stale.exe" });
        lock (service.Storage)
        {
            service.Storage[$"{ServiceFixture.OnlineUrl}/files/ClientPlugins/Production/online/Online.Plugin.dll"] = [1];
            service.Storage[$"{ServiceFixture.OnlineUrl}/files/ClientPlugins/Production/online/Online.Plugin.dll.integrity.xml"] = "<metadata/>"u8.ToArray();
            service.Storage[$"{ServiceFixture.OnlineUrl}/files/Update Manager/Feed/ProductsMetadata.json"] = """{"SchemaVersion":"2.0","ContentVersion":"9.0","Products":[]}"""u8.ToArray();
            service.Storage[$"{ServiceFixture.OnlineUrl}/files/Update Manager/Feed/ProductsMetadata.json.integrity.xml"] = "<metadata version=\"1.0\"><integrity></integrity></metadata>"u8.ToArray();
        }
        var hub = service.Hub("optionshub");
        var announced = new TaskCompletionSource<ServerOptions>();
        hub.On<ServerOptions>("OnSetOptions", o => announced.TrySetResult(o));
        await hub.StartAsync();

        var set = await SetAsync(new() { ["PackagesOnlineCheckEnabled"] = "true", ["RemoteSitesUpdateBatchSize"] = "3" });
        try
        {
            Assert.Equal(HttpStatusCode.OK, set.StatusCode);
            Assert.Equal(3, (await ServiceFixture.Within(announced.Task)).RemoteSitesUpdateBatchSize);
            var options = await service.Client().GetFromJsonAsync<ServerOptions>("/Options", ServiceFixture.Json);
            Assert.Equal((true, 3, service.PackagesPath), (options!.PackagesOnlineCheckEnabled, options.RemoteSitesUpdateBatchSize, options.PackagesLocalPath));
            Assert.Equal(3, JsonNode.Parse(File.ReadAllText(service.SettingsPath))!["ServerOptions"]!["RemoteSitesUpdateBatchSize"]!.GetValue<int>());

            // The online check stored the catalogue's blob package as an online package, now offered as latest.
            var latest = await service.Client().GetFromJsonAsync<List<PackagePropertiesDTO>>("/Packages/latest", ServiceFixture.Json);
            var online = Assert.Single(latest!, p => p.FileName == "Blob.exe");
            Assert.Equal((PackageLocation.Online, $"{ServiceFixture.OnlineUrl}/files/Products/Blob/Blob.exe"), (online.Location, online.Url));
            Assert.Null(await service.Get<IDatabaseServicePackages>().FindOnlinePackageByFileNameAsync("Stale.exe"));

            // Plug-in files missing from the cache are fetched from the update channel's folder; the assembly
            // is still refused when it fails its integrity check.
            Assert.Equal(HttpStatusCode.OK, (await service.Client().GetAsync("/Packages/plugin/online-plugin/Online.Plugin.dll.integrity.xml")).StatusCode);
            Assert.True(File.Exists(Path.Combine(service.PackagesPath, "Plugins", "online-plugin", "2.0.0", "Online.Plugin.dll")));
            Assert.Equal(HttpStatusCode.NotFound, (await service.Client().GetAsync("/Packages/plugin/online-plugin/Online.Plugin.dll")).StatusCode);

            // It also copied the feed's metadata (9.0) into the packages folder, where the watcher refuses it
            // unsigned: the catalogue stays the one loaded above and no metadata is served to agents.
            Assert.True(File.Exists(Path.Combine(service.PackagesPath, "ProductsMetadata.json")));
            await Task.Delay(1500);
            Assert.Equal(new Version(1, 0), service.Get<IProductsManager>().MetadataVersion);
            Assert.Equal(HttpStatusCode.NotFound, (await agent.Http.GetAsync("agent/v1/metadata/latest")).StatusCode);

            // A key that is no option, or a request without the online flag, changes nothing.
            Assert.Equal(HttpStatusCode.InternalServerError, (await SetAsync(new() { ["PackagesOnlineCheckEnabled"] = "true", ["NoSuchOption"] = "1" })).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await SetAsync(new() { ["RemoteSitesUpdateBatchSize"] = "4" })).StatusCode);
        }
        finally
        {
            Assert.Equal(HttpStatusCode.OK, (await SetAsync(new() { ["PackagesOnlineCheckEnabled"] = "false", ["RemoteSitesUpdateBatchSize"] = "5" })).StatusCode);
        }
    }

    [Fact]
    public async Task Products_CatalogueListsTheAgentsInstalledComponents_AndTheProductsHubAnnouncesThem()
    {
        var hub = service.Hub("productshub");
        var announced = new List<ProductInfoDTO>();
        hub.On<List<ProductInfoDTO>>("OnGetUpdatedProducts", products => { lock (announced) announced.AddRange(products); });
        await hub.StartAsync();
        var agent = await service.RegisterAgentAsync(new ProductComponentDTO
        {
            DisplayName = "Catalog Server", ComponentType = ProductComponentType.RecordingServer, Version = new Version(1, 0, 0, 0), InstallDate = DateTime.UtcNow
        });

        var products = await service.Client().GetFromJsonAsync<List<ProductInfoDTO>>("/Products", ServiceFixture.Json);
        var product = Assert.Single(products!, p => p.Hosts.Any(h => h.Id == agent.Id));
        Assert.Equal(new Version(1, 0, 0, 0), product.InstalledVersion);
        await ServiceFixture.Until(() => { lock (announced) return Task.FromResult(announced.Any(p => p.Hosts.Any(h => h.Id == agent.Id))); });
    }
}
