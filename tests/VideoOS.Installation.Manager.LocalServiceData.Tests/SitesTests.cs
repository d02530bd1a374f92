/*
 * Exercises DatabaseServiceSites: inserting a site by id, certificate and hostname, lookups by id
 * and by hostname, authorization, status and component updates, deletion, and the guards on bad
 * input. NewSite and Component build report DTOs and are shared with the other test classes
 * through static imports. Most tests change data, then call Reopen and LoadAllSites to show the
 * change reached the file and not only the DTO cache.
 */
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalServiceData.Tests;

public class SitesTests : TestDb
{
    [Fact]
    public async Task Insert_Find_UpdateStatus_Authorize_Delete()
    {
        var id = Guid.NewGuid();
        Assert.True(await Sites.InsertSiteAsync(id, "CERT", "Host1"));
        // The hostname lookup ignores case and yields the same cached DTO instance as the id
        // lookup.
        Assert.Same(await Sites.FindSiteByIdAsync(id), await Sites.FindSiteByHostnameAsync("HOST1"));
        // A new site starts unauthorized. The tuple holds the certificate and the authorized flag.
        Assert.Equal(("CERT", false), await Sites.FindSiteSecurityInfoByIdAsync(id));

        // Only existing ids are counted, so the unknown id in the list leaves the result at 1.
        Assert.Equal(1, await Sites.SetSitesAuthorizedAsync([id, Guid.NewGuid()], true));
        var site = await Sites.FindSiteByIdAsync(id);
        site.Status = HostStatus.UpToDate;
        Assert.True(await Sites.UpdateSiteInfoStatusAsync(site));
        Assert.Equal(("CERT", true), await Sites.FindSiteSecurityInfoByIdAsync(id));

        Reopen();
        var loaded = Assert.Single(await Sites.LoadAllSites());
        Assert.Equal((id, HostStatus.UpToDate, true), (loaded.Id, loaded.Status, loaded.SecurityInfo.IsAuthorized));

        // After the delete the hostname lookup already misses. SiteExistsAsync is asked only after
        // a sync, once the reader copy has seen the delete.
        Assert.True(await Sites.DeleteSiteAsync(id));
        Assert.Null(await Sites.FindSiteByHostnameAsync("host1"));
        Db.SyncWriterToReader();
        Assert.False(await Sites.SiteExistsAsync("host1"));
    }

    [Fact]
    public async Task Guards_MissingIdOrCertificate_DuplicateHost_UnknownSite()
    {
        // An empty id or an empty certificate throws. A hostname that differs only in case is
        // refused with false rather than an exception.
        await Assert.ThrowsAsync<ArgumentException>(() => Sites.InsertSiteAsync(Guid.Empty, "c", "h"));
        await Assert.ThrowsAsync<ArgumentException>(() => Sites.InsertSiteAsync(Guid.NewGuid(), "", "h"));
        Assert.True(await Sites.InsertSiteAsync(Guid.NewGuid(), "c", "h"));
        Assert.False(await Sites.InsertSiteAsync(Guid.NewGuid(), "c", "H"));
        // An unknown id gives a null certificate and false instead of throwing.
        Assert.Equal(((string?)null, false), await Sites.FindSiteSecurityInfoByIdAsync(Guid.NewGuid()));
        await Assert.ThrowsAsync<ArgumentException>(() => Sites.SetSitesAuthorizedAsync([], true));
        await Assert.ThrowsAsync<ArgumentException>(() => Sites.UpdateSiteAsync(new SiteInfoDTO()));
        Assert.False(await Sites.UpdateSiteAsync(new SiteInfoDTO { Id = Guid.NewGuid() }));
        Assert.False(await Sites.UpdateSitesAndComponentStatusesAsync([]));
    }

    [Fact]
    public async Task UnauthorizedSite_IsMaskedOnLoad()
    {
        var id = Guid.NewGuid();
        await Sites.InsertSiteAsync(id, "c", "h");
        // This site is never authorized, so after the reload its reported status and components
        // are hidden.
        await Sites.UpdateSiteAsync(NewSite(id, "h", HostStatus.UpToDate, Component(ProductComponentType.ManagementServer, "1.0")));
        Reopen();
        var site = Assert.Single(await Sites.LoadAllSites());
        Assert.Equal(HostStatus.Unauthorized, site.Status);
        Assert.Empty(site.ProductComponents);
    }

    [Fact]
    public async Task UpdateSite_MergesComponents_AndComponentStatus()
    {
        var id = Guid.NewGuid();
        await Sites.InsertSiteAsync(id, "c", "h");
        await Sites.SetSitesAuthorizedAsync([id], true);
        Assert.True(await Sites.UpdateSiteAsync(NewSite(id, "h", HostStatus.UpToDate,
            Component(ProductComponentType.ManagementServer, "1.0"), Component(ProductComponentType.RecordingServer, "2.0"))));
        // second report: the recording server is gone, the management server is upgraded
        await Sites.UpdateSiteAsync(NewSite(id, "h", HostStatus.UpToDate, Component(ProductComponentType.ManagementServer, "1.5")));
        var site = await Sites.FindSiteByIdAsync(id);
        // Sets one component's status. The reload then shows the recording server dropped, and the
        // management server at 1.5 carrying that status.
        Assert.True(await Sites.UpdateSitesAndComponentStatusesAsync([(site, ProductComponentType.ManagementServer, ComponentStatus.Updating)]));

        Reopen();
        var loaded = Assert.Single(await Sites.LoadAllSites());
        var c = Assert.Single(loaded.ProductComponents);
        Assert.Equal((ProductComponentType.ManagementServer, new Version(1, 5), ComponentStatus.Updating), (c.ComponentType, c.Version, c.Status));
    }

    [Fact]
    public async Task UpdateSite_ReplacesOnlyItsOwnPatch_AndPatchedVersionBlocksSameHotfix()
    {
        var (a, b) = (Guid.NewGuid(), Guid.NewGuid());
        foreach (var id in new[] { a, b })
        {
            await Sites.InsertSiteAsync(id, "c", id.ToString());
            await Sites.SetSitesAuthorizedAsync([id], true);
            await Sites.UpdateSiteAsync(NewSite(id, id.ToString(), HostStatus.UpToDate, Patched("23.1.5")));
        }
        // b is patched further; the replaced patch row is dropped on the next update, and a's
        // patch (and with it a's component, by cascade) must not be taken for it
        await Sites.UpdateSiteAsync(NewSite(b, b.ToString(), HostStatus.UpToDate, Patched("23.1.6")));
        await Sites.UpdateSiteAsync(NewSite(b, b.ToString(), HostStatus.UpToDate, Patched("23.1.6")));
        Reopen();
        // Maps each site id to the patch version of its single component, asserting there is
        // exactly one component.
        var sites = (await Sites.LoadAllSites()).ToDictionary(s => s.Id, s => Assert.Single(s.ProductComponents).PatchInstallProperties.Version);
        Assert.Equal((new Version(23, 1, 5), new Version(23, 1, 6)), (sites[a], sites[b]));

        // A 23.1.6 hotfix is newer than a's patch 23.1.5 but equal to b's patch, so only a is
        // marked UpdatesAvailable.
        await Packages.InsertLocalPackageAsync(new PackagePropertiesDTO { FileName = "hf.exe", Location = PackageLocation.Local, Version = new Version(23, 1, 6), ComponentType = ProductComponentType.ManagementServer });
        Assert.Equal((HostStatus.UpdatesAvailable, HostStatus.UpToDate), ((await Sites.FindSiteByIdAsync(a)).Status, (await Sites.FindSiteByIdAsync(b)).Status));
    }

    /// <summary>
    /// A 23.1 management server component flagged as patched, with patch properties at the given
    /// version and the same component type.
    /// </summary>
    private static ProductComponentDTO Patched(string patchVersion)
    {
        var c = Component(ProductComponentType.ManagementServer, "23.1");
        c.Patched = true;
        c.PatchInstallProperties = new() { ComponentType = c.ComponentType, Version = Version.Parse(patchVersion), DisplayName = "p", ParentDisplayName = "m" };
        return c;
    }

    /// <summary>
    /// HasInstalledComponents is true when any component is passed, and the display name reuses the
    /// hostname.
    /// </summary>
    internal static SiteInfoDTO NewSite(Guid id, string host, HostStatus status, params ProductComponentDTO[] components) =>
        new() { Id = id, Hostname = host, DisplayName = host, Status = status, HasInstalledComponents = components.Length > 0, ProductComponents = [.. components] };

    /// <summary>
    /// InstallDate is stamped with the current UTC time. The status defaults to UpToDate.
    /// </summary>
    internal static ProductComponentDTO Component(ProductComponentType type, string version, ComponentStatus status = ComponentStatus.UpToDate) =>
        new() { ComponentType = type, Version = Version.Parse(version), Status = status, InstallDate = DateTime.UtcNow };
}
