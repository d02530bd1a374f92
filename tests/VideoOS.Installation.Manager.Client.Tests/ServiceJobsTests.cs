/*
 * Runs the client library end to end against the real local service, hosted in-process.
 * ServiceFixture starts the service once over temp folders and a settings file it writes. It signs
 * in by caching a token that the service itself minted, and it hands out LocalServiceClient
 * instances and connected hub clients that all go through the test server's handler. Every test
 * shares that one service through the "service" collection, so each test signs in again and uses
 * fresh ids or host names. Hub pushes are awaited through a TaskCompletionSource with a time
 * limit.
 */
using System.Runtime.Caching;
using System.Security;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using VideoOS.Installation.Manager.Client.Plugins;
using VideoOS.Installation.Manager.Client.SignalR;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Identity;
using VideoOS.Installation.Manager.Core.ProductDetails;
using VideoOS.Installation.Manager.LocalService.ProductManager;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.Client.Tests;

/// <summary>
/// The real local service in-process (its own Program through Mvc.Testing, over a temp data folder);
/// the client reaches it through LocalServiceClient over the test server's handler.
/// </summary>
public sealed class ServiceFixture : WebApplicationFactory<LocalService.Program>
{
    public ServiceFixture()
    {
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the folder holding the solution file; if none is
        // found, Parent becomes null at the drive root and the loop throws.
        while (!File.Exists(Path.Combine(repo.FullName, "VideoOS.Installation.Manager.slnx")))
            repo = repo.Parent!;
        // WebApplicationFactory takes its content root from ASPNETCORE_TEST_CONTENTROOT_ followed
        // by the upper-cased assembly name with dots replaced by underscores; here that root is
        // the service project folder.
        Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_VIDEOOS_INSTALLATION_MANAGER_LOCALSERVICE", Path.Combine(repo.FullName, "VideoOS.Installation.Manager.LocalService"));
        // The fixture works in a fresh temp current directory, and PathHelper.ProgramDataServer is
        // created before the settings file is written into it.
        Directory.SetCurrentDirectory(TestSetup.TempDir());
        Directory.CreateDirectory(PathHelper.ProgramDataServer);
        // Packages come from an empty temp folder, the online package check is off and the batch
        // size is 5; the settings test later raises that batch size by one.
        File.WriteAllText(Path.Combine(PathHelper.ProgramDataServer, "serversettings.json"), JsonSerializer.Serialize(new
        {
            ServerOptions = new { PackagesLocalPath = TestSetup.TempDir(), RemoteSitesUpdateBatchSize = 5, PackagesOnlineCheckEnabled = false }
        }));
        // Reading Server builds and starts the host now, after all the set-up above, instead of on
        // first use.
        _ = Server;
    }

    /// <summary>
    /// Kestrel gives each connection an items bag, where Negotiate authentication keeps its state;
    /// TestServer has none, so each request gets one.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureTestServices(services => services.AddSingleton<IStartupFilter, ConnectionItemsFilter>());

    /// <summary>
    /// Stands in for the Windows sign-in: a token minted by the service's own token service with the
    /// claims LoginController gives, put where SecurityTokenHandler caches tokens (per host).
    /// </summary>
    public void SignIn()
    {
        var tokens = Services.GetRequiredService<ITokenService>();
        var options = Services.GetRequiredService<IOptions<JwtOptions>>().Value;
        // A new jti on each call makes every sign-in mint a distinct token.
        var token = tokens.GenerateAccessToken([new("sub", "S-1-5-21-1"), new("jti", Guid.NewGuid().ToString()), new("role", "client")], options);
        // The token is keyed by the host name that clients from NewClient connect to, and it stays
        // cached for 30 minutes.
        MemoryCache.Default.Set("localhost", token, DateTimeOffset.UtcNow.AddMinutes(30));
    }

    /// <summary>
    /// Port 1 has no listener: the handler's own token fetch from /login/token fails there.
    /// </summary>
    public LocalServiceClient NewClient(Microsoft.Extensions.Logging.ILogger logger) =>
        new(new ConnectionDetails("localhost", 1), logger, LoginType.CurrentUser, string.Empty, new SecureString(), Server.CreateHandler());

    public async Task<Guid> AddSite(string hostName)
    {
        var id = Guid.NewGuid();
        // The site is stored with certificate text that holds only a PEM header, and the insert
        // has to report success before the id is returned.
        Assert.True(await Services.GetRequiredService<IDatabaseServiceSites>().InsertSiteAsync(id, "-----BEGIN CERTIFICATE-----", hostName));
        return id;
    }

    /// <summary>
    /// Connects a hub client of the program to the test server (the program's own start needs the
    /// WPF App logger), registering the client's handlers as its start does.
    /// </summary>
    public async Task<T> Connect<T>(T hub) where T : SignalRHubClientBase
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(Server.BaseAddress, hub.HubName), o =>
            {
                o.HttpMessageHandlerFactory = _ => Server.CreateHandler();
                // Long polling runs over ordinary HTTP requests, so every exchange goes through
                // the test server's handler.
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        HubAccess.Attach(hub, connection);
        await connection.StartAsync();
        return hub;
    }

}

/// <summary>
/// All classes in the "service" collection share one ServiceFixture, so the service starts once and
/// those tests never run in parallel.
/// </summary>
[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>;

[Collection("service")]
public class ServiceJobsTests(ServiceFixture service)
{
    /// <summary>
    /// Waits for a hub push; after 15 seconds WaitAsync throws TimeoutException and the test fails.
    /// </summary>
    private static async Task<T> Next<T>(TaskCompletionSource<T> received) =>
        await received.Task.WaitAsync(TimeSpan.FromSeconds(15));

    [Fact]
    public async Task Login_TokenIsFetchedPerHost_401WithoutIt_LogoutEndsTheSession()
    {
        // Drops any token an earlier test cached, so this client starts without one.
        MemoryCache.Default.Remove("localhost");
        var logger = new ListLogger();
        var client = service.NewClient(logger);

        // No token can be fetched (no sign-in here): the 401 comes back after the retry.
        Assert.Empty(await client.GetSitesInfo());
        // LastError begins with the HTTP status code of the failed call.
        Assert.StartsWith("401", client.LastError);
        Assert.True(logger.Saw("Failed to get security token from server"));

        service.SignIn();
        Assert.True(await client.RequestSiteInfoAll());
        Assert.True(client.IsConnected);

        // Disconnect removes the host's cached token, and from then on the client throws on calls
        // instead of sending them.
        client.Disconnect();
        Assert.False(client.IsConnected);
        Assert.False(MemoryCache.Default.Contains("localhost"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetSitesInfo());
    }

    [Fact]
    public async Task Hosts_AuthoriseByIdText_Restart_RemoveWithHubEvent()
    {
        service.SignIn();
        var client = service.NewClient(new ListLogger());
        // A random suffix keeps host names distinct on the service the tests share.
        var id = await service.AddSite("host-a-" + Guid.NewGuid().ToString("N")[..6]);
        var unknown = Guid.NewGuid();
        Assert.Contains(await client.GetSitesInfo(), s => s.Id == id);

        var sites = await service.Connect(new SitesHubClient());
        var updated = new TaskCompletionSource<List<SiteInfoDTO>>();
        // TrySetResult keeps the first pushed list and ignores any later ones.
        sites.OnUpdateSitesInfo += (_, list) => updated.TrySetResult(list);

        // The texts name each site's id; unknown ids come last, whatever their order in the request.
        var (json, ok) = await client.AuthorizeSites([unknown, id]);
        Assert.True((await Next(updated)).Single(s => s.Id == id).SecurityInfo.IsAuthorized);
        Assert.True(ok);
        var results = JsonSerializer.Deserialize<List<string>>(json!)!;
        Assert.Contains("is authorized", results.Single(r => r.Contains(id.ToString())));
        Assert.Contains("There is no site", results.Single(r => r.Contains(unknown.ToString())));
        Assert.Contains(id.ToString(), results[0]);

        // Restarting only an unknown site fails as a whole, with the reason in LastError.
        var restart = await client.RestartHosts([unknown]);
        Assert.False(restart.Item2);
        Assert.Contains("Site not found", client.LastError);

        // The handler is attached before DeleteHosts, so the push it causes cannot arrive
        // unobserved.
        var deleted = new TaskCompletionSource<string[]>();
        sites.OnDeleteHosts += (_, ids) => deleted.TrySetResult(ids);
        var removal = await client.DeleteHosts([id, unknown]);
        Assert.True(removal.Item2);
        Assert.Equal([id], removal.Item1!.SuccessfullyDeleted);
        Assert.Equal([unknown], removal.Item1.FailedToDelete);
        // The hub names deleted sites by their id text and lists only the site that existed.
        Assert.Equal([id.ToString()], await Next(deleted));
        await sites.CloseHubAsync();

        // An empty id list is refused, and the reason goes to LastError.
        Assert.False((await client.DeleteHosts([])).Item2);
        Assert.Contains("No site IDs provided", client.LastError);
    }

    [Fact]
    public async Task Components_TaskRequestsReachTheService_ErrorsComeBackInTheDtos()
    {
        service.SignIn();
        var client = service.NewClient(new ListLogger());
        Assert.NotNull(await client.GetProductsInfo());
        Assert.NotNull(await client.GetLatestPackages());
        Assert.True(await client.RefreshUpdates());

        // The host is not in the database, so the bulk install fails, yet the reply still carries
        // the error text and an operation id, which the progress subscription below uses.
        var install = await client.CreateNewTaskInstallBulk([new BulkInstallRequest { HostName = "no-such-host", ComponentName = "Recording Server", Version = "1.0" }]);
        Assert.False(install.Item2);
        Assert.Contains("Hostname 'no-such-host' was not found in database.", install.Item1!.Errors);
        Assert.False(string.IsNullOrEmpty(install.Item1.OperationId));

        var uninstall = await client.CreateNewTaskUninstallBulk([new() { ["hostname"] = "no-such-host", ["component"] = "Recording Server" }]);
        Assert.False(uninstall.Item2);
        Assert.Contains("Hostname 'no-such-host' was not found in database.", uninstall.Item1!.Errors);

        // For downloads the failure text comes back in LastError, not in a returned DTO.
        var download = await client.CreateNewTaskDownloadWithStatusUpdates("NoSuchPackage.exe", ["no-such-host"]);
        Assert.False(download.Item2);
        Assert.Contains("No valid package was found.", client.LastError);

        var packages = await service.Connect(new PackagesHubClient());
        var progress = new TaskCompletionSource<InstallOperationProgress>();
        packages.OnInstallOperationProgress += (_, p) => progress.TrySetResult(p);
        // Subscribing to the failed operation's id still brings a progress message carrying that
        // id.
        await packages.SubscribeToOperationAsync(install.Item1.OperationId);
        Assert.Equal(install.Item1.OperationId, (await Next(progress)).OperationId);
        await packages.CloseHubAsync();
    }

    [Fact]
    public async Task PluginWizard_EulaRequirementsAndPluginFile_AsTheServiceAnswers()
    {
        service.SignIn();
        var client = service.NewClient(new ListLogger());

        Assert.Null(await client.GetEulaContentAsync("No Such Product", new Version(1, 0)));
        Assert.Contains("Product metadata not found.", client.LastError);
        // Loads a catalog with a single product that uses the shared EULA, so the service has
        // something to answer for.
        service.Services.GetRequiredService<IProductsManager>().UpdateProducts(ProductsMetadata.Deserialize(
            """{"SchemaVersion":"2.0","ContentVersion":"1.0","Products":[{"Name":"Eula Product","Version":"1.0.0.0","FileName":"EulaProduct.exe","UsesSharedEula":true}]}""")!);
        string? eula = null;
        // Polls up to 150 times, 100 ms apart (about 15 seconds), until EULA text is returned.
        for (var i = 0; i < 150 && (eula = await client.GetEulaContentAsync("Eula Product", new Version(1, 0, 0, 0))) == null; i++)
            await Task.Delay(100);
        Assert.Contains("END-USER LICENSE AGREEMENT", eula);

        // Without known requirements every host is reported as satisfied, in request order.
        var requirements = await client.CheckSystemRequirementsAsync("No Such Product", "1.0", ["h1", "h2"]);
        Assert.Equal(["h1", "h2"], requirements.Select(r => r.HostName));
        Assert.All(requirements, r => Assert.True(r.AllSatisfied));
        // A version that is not numeric makes the request throw HttpRequestException instead of
        // returning results.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.CheckSystemRequirementsAsync("No Such Product", "one", ["h1"]));

        // The server does not serve a plug-in it does not know; the server source then has nothing to load.
        var source = new ServerPluginSource(new LocalServicePluginFileDownloader(() => client),
            new PluginSourceOptions { ClientPluginsRoot = TestSetup.TempDir(), PluginsRoot = TestSetup.TempDir() }, new ListLogger(), maxAttempts: 1);
        // Plug-in files come through this client; with one attempt, the server's refusal makes
        // EnsureAssemblyAsync return null.
        Assert.Null(await source.EnsureAssemblyAsync(new WizardPluginDescriptor { PluginId = "unknown", AssemblyFileName = "Unknown.dll", Version = "1.0" }));
        Assert.Contains("Plugin metadata not found.", client.LastError);
    }

    [Fact]
    public async Task Settings_ReadAndWrittenWithTheKeysTheServiceTakes_HubAnnouncesThem()
    {
        service.SignIn();
        var client = service.NewClient(new ListLogger());
        var options = await client.GetServerOptions();

        var hub = await service.Connect(new OptionsHubClient());
        var announced = new TaskCompletionSource<ServerOptions>();
        hub.OnOptionsChanged += (_, o) => announced.TrySetResult(o);
        // Keys are the ServerOptions name constants, and every value is sent as a string.
        var changed = new Dictionary<string, string>
        {
            { ServerOptions.PACKAGES_LOCAL_PATH, options.PackagesLocalPath },
            { ServerOptions.PACKAGES_ONLINE_CHECK_ENABLED, false.ToString() },
            { ServerOptions.PACKAGES_ONLINE_CHECK_INTERVAL, $"{2 * 24 * 60 * 60}" },
            { ServerOptions.OFFLINE_TIMEOUT_INTERVAL, $"{60 * 60}" },
            { ServerOptions.REMOTE_SITES_UPDATE_BATCH_SIZE, $"{options.RemoteSitesUpdateBatchSize + 1}" },
        };
        Assert.True(await client.SetServerOptions(changed));

        var pushed = await Next(announced);
        // The interval is 2 × 24 × 60 × 60 = 172800 seconds, two days, the offline timeout is 3600
        // seconds, one hour, and the batch size is one above the value read earlier, so every
        // pushed value shows the change.
        Assert.Equal((172800, 3600, options.RemoteSitesUpdateBatchSize + 1), (pushed.PackagesOnlineCheckInterval, pushed.OfflineTimeoutInterval, pushed.RemoteSitesUpdateBatchSize));
        Assert.Equal(172800, (await client.GetServerOptions()).PackagesOnlineCheckInterval);
        await hub.CloseHubAsync();

        // Adding a key the service does not know makes SetServerOptions return false.
        Assert.False(await client.SetServerOptions(new() { ["PackagesOnlineCheckEnabled"] = "False", ["NoSuchOption"] = "1" }));
        Assert.Contains("Can't identify property type", client.LastError);
    }
}
