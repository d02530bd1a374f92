/*
 * Checks the in-memory DataStore that tracks which sites have pending config or heartbeat writes,
 * against the fixture's Store, Sites repository and Reopen. Each test builds an authorized site
 * through CreateSite, marks it dirty through store calls, and flushes the dirty set into the Sites
 * repository. Where persistence matters, the test reopens the database and reads the rows back.
 * Hostname lookups in the store are exercised with differing case.
 */
using VideoOS.Installation.Manager.Core;
using static VideoOS.Installation.Manager.LocalServiceData.Tests.SitesTests;

namespace VideoOS.Installation.Manager.LocalServiceData.Tests;

public class DataStoreTests : TestDb
{
    /// <summary>
    /// Creating through the store queues the site in ConfigDirtyItems. The site is then authorized,
    /// and the cached DTO is returned so later asserts can compare it by reference.
    /// </summary>
    private async Task<SiteInfoDTO> CreateSite(string host)
    {
        var id = Guid.NewGuid();
        Store.CreateNewSite(Sites, id, new SiteInfoDTO { Hostname = host, SecurityInfo = { SiteCertificate = "c" } });
        await Sites.SetSitesAuthorizedAsync([id], true);
        return await Sites.FindSiteByIdAsync(id);
    }

    [Fact]
    public async Task CreateSite_Heartbeat_FlushDirty()
    {
        var site = await CreateSite("Host1");
        Assert.True(Store.ConfigDirtyItems.ContainsKey(site.Id));
        Store.UpdateSiteStatus("HOST1", HostStatus.UpToDate);
        Assert.Same(site, Assert.Single(Store.FlushConfigDirtySites(Sites)));
        Assert.Empty(Store.ConfigDirtyItems);

        // Assigned only after the heartbeat call, so the flushed row must carry exactly this value
        // for the reload comparison to hold.
        var reported = DateTime.UtcNow.AddMinutes(-1);
        Store.UpdateHostHeartbeat("host1");
        Assert.True(Store.HeartbeatDirtyItems.ContainsKey(site.Id));
        site.LastReportedTime = reported;
        Assert.Single(Store.FlushHeartbeatDirtySites(Sites));
        Assert.Empty(Store.HeartbeatDirtyItems);

        Reopen();
        var loaded = Assert.Single(await Sites.LoadAllSites());
        Assert.Equal((HostStatus.UpToDate, reported), (loaded.Status, loaded.LastReportedTime));
    }

    [Fact]
    public async Task AgentReport_MarksDirtyOnlyOnChange_AndHeartbeatYieldsToConfig()
    {
        var site = await CreateSite("h");
        Store.FlushConfigDirtySites(Sites);
        var report = NewSite(site.Id, "h", site.Status);
        // An identical report changes nothing, so the site is not marked dirty. Adding a component
        // then makes the sync report a change.
        Assert.False(Store.SyncSiteInfoProperties(site, report));
        report.ProductComponents.Add(Component(Core.ProductComponentType.DevicePack, "1.0"));
        Assert.True(Store.SyncSiteInfoProperties(site, report));
        Store.UpdateHostHeartbeat("h");
        Assert.Empty(Store.HeartbeatDirtyItems); // a pending config flush carries the site already
        Assert.Empty(Store.FlushHeartbeatDirtySites(Sites));
    }

    [Fact]
    public async Task TransitionToUnauthorized_ReplacesSiteUnderNewId()
    {
        var old = await CreateSite("h");
        var newId = Guid.NewGuid();
        // The old id leaves the store. The new id is stored unauthorized with the new certificate,
        // and only the new id waits for a config flush.
        Store.TransitionToUnauthorizedSite(Sites, old.Id, newId, "h", new SiteInfoDTO { Hostname = "h", SecurityInfo = { SiteCertificate = "new" } });
        Assert.False(Store.TryGetSiteById(old.Id, out _));
        Assert.Equal(("new", false), await Sites.FindSiteSecurityInfoByIdAsync(newId));
        Assert.Equal([newId], Store.ConfigDirtyItems.Keys);
    }
}
