using System.Net;
using System.Net.Http.Json;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.LocalService.Bootup;

namespace VideoOS.Installation.Manager.LocalService.Tests;

[Collection("service")]
public class StartupTests(ServiceFixture service)
{
    [Fact]
    public async Task Start_CreatesSchemaRunsBootupJobsAndHostedServices()
    {
        // The bootup gate holds requests until the jobs (packages, sites from the schema) are done.
        var sites = await service.Client().GetFromJsonAsync<List<SiteInfoDTO>>("/Sites", ServiceFixture.Json);
        Assert.NotNull(sites);
        Assert.True(service.Get<IBootupState>().IsReady);
        Assert.Equal(HttpStatusCode.OK, (await service.Client().GetAsync("/Packages/local")).StatusCode);

        // Hosted services: the EULA archive is restored from the embedded EULA, the settings file is in place.
        await ServiceFixture.Until(() => Task.FromResult(File.Exists(Path.Combine(service.PackagesPath, EulaArchiveHelper.EulaZipFileName))));
        Assert.True(File.Exists(service.SettingsPath));

        // Development: both Swagger documents the UI lists exist.
        Assert.Equal(HttpStatusCode.OK, (await service.CreateClient().GetAsync("/swagger/controllers/swagger.json")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await service.CreateClient().GetAsync("/swagger/hubs/swagger.json")).StatusCode);
    }

    [Fact]
    public async Task ClientApi_RequiresBearerToken_AndLoginRefusesNonWindowsIdentity()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.CreateClient().GetAsync("/Sites")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.CreateClient().PostAsync("/Login/token", null)).StatusCode);

        // A page of another origin is not allowed to send the user's credentials to the service.
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/Sites");
        preflight.Headers.Add("Origin", "https://page.example");
        preflight.Headers.Add("Access-Control-Request-Method", "GET");
        var answer = await service.CreateClient().SendAsync(preflight);
        Assert.False(answer.Headers.Contains("Access-Control-Allow-Credentials"));
    }
}
