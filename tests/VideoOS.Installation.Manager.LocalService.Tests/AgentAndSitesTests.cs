using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.LocalServiceClient;
using VideoOS.Installation.Manager.Core.ProductDetails;

namespace VideoOS.Installation.Manager.LocalService.Tests;

[Collection("service")]
public class AgentAndSitesTests(ServiceFixture service)
{
    [Fact]
    public async Task Agent_RegistersPending_IsAuthorised_ThenHeartbeatsAndPolls()
    {
        var agent = await service.RegisterAgentAsync();   // 403 new site, 401 pending, authorised

        var site = (await service.Client().GetFromJsonAsync<List<SiteInfoDTO>>("/Sites", ServiceFixture.Json))!.Single(s => s.Id == agent.Id);
        Assert.Equal(agent.Host, site.Hostname);
        Assert.True(site.SecurityInfo.IsAuthorized);

        Assert.True((await agent.PostSiteInfoAsync()).IsSuccessStatusCode);   // heartbeat
        Assert.Equal(HttpStatusCode.OK, (await agent.Http.GetAsync("agent/v1/tasks")).StatusCode);
    }

    [Fact]
    public async Task Agent_WithAnotherCertificateForTheSameId_OrWithoutOne_IsForbidden()
    {
        var agent = await service.RegisterAgentAsync();
        var impostor = new Agent(service, [], Agent.CreateCertificate(agent.Id));

        Assert.Equal(HttpStatusCode.Forbidden, (await impostor.Http.GetAsync("agent/v1/tasks")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await service.CreateClient().GetAsync("agent/v1/tasks")).StatusCode);

        // An authorised agent's certificate opens the agents hub under its own host name only, not
        // under another host's name, whose tasks it would then be sent.
        var other = await service.RegisterAgentAsync();
        var own = service.WebSocketHub($"agentshub?agentHostName={other.Host}", other.Certificate);
        await own.StartAsync();
        var claim = service.WebSocketHub($"agentshub?agentHostName={agent.Host}", other.Certificate);
        try { await claim.StartAsync(); } catch (Exception) { }
        await ServiceFixture.Until(() => Task.FromResult(claim.State == HubConnectionState.Disconnected));
        Assert.Equal(agent.Hub.ConnectionId, SignalR.AgentsCommunicator.Connections[agent.Host]);
        Assert.Equal(HubConnectionState.Connected, own.State);
    }

    [Fact]
    public async Task Sites_RequestSiteInfo_ValidateRequirementsThroughAgent_AndDelete()
    {
        var agent = await service.RegisterAgentAsync();
        var client = service.Client();
        var hub = service.Hub("siteshub");
        var deleted = new TaskCompletionSource<Guid[]>();
        hub.On<Guid[]>("OnDeleteHosts", ids => deleted.TrySetResult(ids));
        await hub.StartAsync();

        (await client.GetAsync("/Sites/requestsiteinfoall")).EnsureSuccessStatusCode();
        Assert.Equal(agent.Host, await ServiceFixture.Within(agent.SiteInfoRequests.Reader.ReadAsync().AsTask()));

        // The agent answers the requirements request it is sent; a host without an agent fails at once.
        service.LoadMetadata("""[{"Name":"Req Product","Version":"3.0.0.0","FileName":"Req.exe","SystemRequirements":{"MinRamGb":4}}]""");
        var answer = Task.Run(async () =>
        {
            var (correlationId, requirementsJson) = await agent.Validations.Reader.ReadAsync();
            Assert.Equal(4, JsonDocument.Parse(requirementsJson).RootElement.GetProperty("MinRamGb").GetInt32());
            (await agent.Http.PostAsJsonAsync($"agent/v1/systemrequirements/{correlationId}",
                new HostSystemRequirementsResult { HostName = agent.Host, AllSatisfied = true })).EnsureSuccessStatusCode();
        });
        var response = await client.PostAsJsonAsync("/Sites/systemrequirements/validate",
            new SystemRequirementsCheckRequest { ComponentName = "Req Product", Version = "3.0.0.0", HostNames = [agent.Host, "no-such-host"] });
        await answer;
        var results = (await response.Content.ReadFromJsonAsync<List<HostSystemRequirementsResult>>(ServiceFixture.Json))!;
        Assert.True(results.Single(r => r.HostName == agent.Host).AllSatisfied);
        Assert.Equal("Agent is not connected.", results.Single(r => r.HostName == "no-such-host").ErrorMessage);

        var delete = await client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "/Sites/delete") { Content = JsonContent.Create(new[] { agent.Id, Guid.NewGuid() }) });
        var result = (await delete.Content.ReadFromJsonAsync<DeleteResult>(ServiceFixture.Json))!;
        Assert.Equal([agent.Id], result.SuccessfullyDeleted);
        Assert.Single(result.FailedToDelete);
        Assert.Equal([agent.Id], await ServiceFixture.Within(deleted.Task));
        Assert.DoesNotContain((await client.GetFromJsonAsync<List<SiteInfoDTO>>("/Sites", ServiceFixture.Json))!, s => s.Id == agent.Id);
    }
}
