/*
 * Exercises DatabaseServicePackages: inserting, finding, updating and deleting online and local
 * package rows. It also covers how a local package changes the status of authorized sites whose
 * components it can upgrade. Sites come from AuthorizedSite, which inserts, authorizes and then
 * reports components through UpdateSiteAsync. Assertions run on the cached DTOs and again after
 * Reopen and LoadAllSites, so both the cache and the rows in the file are covered. File names are
 * looked up with differing case.
 */
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;
using static VideoOS.Installation.Manager.LocalServiceData.Tests.SitesTests;

namespace VideoOS.Installation.Manager.LocalServiceData.Tests;

public class PackagesTests : TestDb
{
    /// <summary>
    /// The version string must parse as System.Version. The hash is fixed, and the component type
    /// defaults to DevicePack.
    /// </summary>
    private static PackagePropertiesDTO Package(string file, PackageLocation location, string version, ProductComponentType type = ProductComponentType.DevicePack) =>
        new() { FileName = file, Location = location, Version = Version.Parse(version), ComponentType = type, Hash = "h" };

    /// <summary>
    /// Authorizes before the component report, since an unauthorized site loads masked with no
    /// components.
    /// </summary>
    private async Task<Guid> AuthorizedSite(HostStatus status, params ProductComponentDTO[] components)
    {
        var id = Guid.NewGuid();
        await Sites.InsertSiteAsync(id, "c", "host-" + id);
        await Sites.SetSitesAuthorizedAsync([id], true);
        await Sites.UpdateSiteAsync(NewSite(id, "host-" + id, status, components));
        return id;
    }

    [Fact]
    public async Task InsertOnlineAndLocal_Find_Update_Delete()
    {
        Assert.Equal(1, await Packages.InsertPackageAsync(Package("Setup.exe", PackageLocation.Online, "1.0")));
        // The same file name is kept once online and once locally as two rows with different ids.
        Assert.True((await Packages.InsertLocalPackageAsync(Package("Setup.exe", PackageLocation.Local, "1.0"))).success);
        var local = await Packages.FindLocalPackageByFileNameAsync("SETUP.EXE");
        var online = await Packages.FindOnlinePackageByFileNameAsync("setup.exe");
        Assert.NotEqual(local.Id, online.Id);
        Assert.Same(local, await Packages.FindPackageByIdAsync(local.Id));

        // A second local insert of the name in other case gives (false, false): no row is added
        // and no site is updated.
        Assert.Equal((false, false), await Packages.InsertLocalPackageAsync(Package("setup.EXE", PackageLocation.Local, "1.0")));
        local.ReleaseNotes = "notes";
        Assert.True(await Packages.UpdatePackageAsync(local));
        Reopen();
        var all = await Packages.FindAllPackagesAsync();
        Assert.Equal(2, all.Count);
        Assert.Equal("notes", (await Packages.FindLocalPackageByFileNameAsync("setup.exe")).ReleaseNotes);

        // Returns (true, false): the local row is gone, and no site needed a change because none
        // exists in this test.
        Assert.Equal((true, false), await Packages.DeleteLocalPackageAsync("setup.exe"));
        Assert.True(await Packages.DeleteOnlinePackageAsync("setup.exe"));
        Assert.Null(await Packages.FindPackageByIdAsync(online.Id));
        Reopen();
        Assert.Empty(await Packages.FindAllPackagesAsync());
    }

    [Fact]
    public async Task LocalPackage_MarksOlderComponentsUpgradable_AndDeleteRevertsThem()
    {
        var older = await AuthorizedSite(HostStatus.UpToDate, Component(ProductComponentType.DevicePack, "1.0"));
        var same = await AuthorizedSite(HostStatus.UpToDate, Component(ProductComponentType.DevicePack, "2.0"));
        var queued = await AuthorizedSite(HostStatus.UpToDate, Component(ProductComponentType.DevicePack, "1.0", ComponentStatus.Queued));

        // Both 1.0 components are older than 2.0, so those two sites are queued for a config
        // flush. The site already at 2.0 is left alone.
        var (inserted, sitesUpdated) = await Packages.InsertLocalPackageAsync(Package("dp.exe", PackageLocation.Local, "2.0"));
        Assert.True(inserted && sitesUpdated);
        Assert.Equal(new[] { older, queued }.Order(), Store.ConfigDirtyItems.Keys.Order());
        await Packages.InsertLocalPackageAsync(Package("DP.EXE", PackageLocation.Local, "2.0")); // the same file again adds no row
        Assert.Single(await Packages.FindAllPackagesAsync());

        async Task<(HostStatus, ComponentStatus, int)> State(Guid id)
        {
            var s = await Sites.FindSiteByIdAsync(id);
            return (s.Status, s.ProductComponents[0].Status, s.ProductComponents[0].AvailableNewerPackages.Count);
        }
        Assert.Equal((HostStatus.UpdatesAvailable, ComponentStatus.UpdatesAvailable, 1), await State(older));
        Assert.Equal((HostStatus.UpToDate, ComponentStatus.UpToDate, 0), await State(same));
        // A queued component keeps its Queued status, yet its host still shows updates available
        // and the newer package is linked.
        Assert.Equal((HostStatus.UpdatesAvailable, ComponentStatus.Queued, 1), await State(queued));

        Reopen(); // the database holds the same marks
        await Sites.LoadAllSites();
        Assert.Equal((HostStatus.UpdatesAvailable, ComponentStatus.UpdatesAvailable, 1), await State(older));

        // Saving the cached DTO again with only its name changed must not drop the link to the
        // newer package.
        var site = await Sites.FindSiteByIdAsync(older); // a later report of the cached site keeps the link
        site.DisplayName = "renamed";
        Assert.True(await Sites.UpdateSiteAsync(site));
        Reopen();
        await Sites.LoadAllSites();
        Assert.Equal((HostStatus.UpdatesAvailable, ComponentStatus.UpdatesAvailable, 1), await State(older));

        // Deleting the only newer package reverts the marked site and component to up to date and
        // empties the list.
        var (deleted, updated) = await Packages.DeleteLocalPackageAsync("DP.exe");
        Assert.True(deleted && updated);
        Assert.Equal((HostStatus.UpToDate, ComponentStatus.UpToDate, 0), await State(older));
        Reopen();
        await Sites.LoadAllSites();
        Assert.Equal((HostStatus.UpToDate, ComponentStatus.UpToDate, 0), await State(older));
        Assert.True(await Sites.DeleteSiteAsync(older)); // the site's components go with it
        // Three sites had one component each, so deleting one leaves two rows. The count is taken
        // through the writer, which holds the delete without a sync.
        Assert.Equal(2, Db.ExecuteWriter((ServiceDataContext c) => c.ProductComponents.Count()));
    }

    [Fact]
    public async Task Hotfix_MatchesOnMajorAndFirstMinorDigit()
    {
        var type = ProductComponentType.ManagementServer;
        Assert.True(type.IsHotfixComponentType());
        var match = await AuthorizedSite(HostStatus.UpToDate, Component(type, "23.1"));
        var other = await AuthorizedSite(HostStatus.UpToDate, Component(type, "23.2"));
        await Packages.InsertLocalPackageAsync(Package("hotfix.exe", PackageLocation.Local, "23.14", type));
        Assert.Equal(HostStatus.UpdatesAvailable, (await Sites.FindSiteByIdAsync(match)).Status);
        Assert.Equal(HostStatus.UpToDate, (await Sites.FindSiteByIdAsync(other)).Status);
    }
}
