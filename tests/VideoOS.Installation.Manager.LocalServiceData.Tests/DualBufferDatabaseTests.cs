/*
 * Exercises DualBufferDatabase, which keeps a writer and a reader copy of the SQLite data. Writes
 * go through ExecuteWriter and reads through ExecuteReader, and the reader sees writes only after
 * SyncWriterToReader. The tests check that a reopened file keeps its rows and schema, and that
 * SyncCount grows only for a sync that follows a successful write. They also check that DtoCache
 * keeps separate entries per key type and DTO type.
 */
using Microsoft.Data.Sqlite;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;
using VideoOS.Installation.Manager.LocalServiceData.Models;

namespace VideoOS.Installation.Manager.LocalServiceData.Tests;

public class DualBufferDatabaseTests : TestDb
{
    private int CountSites() => Db.ExecuteReader((ServiceDataContext c) => c.SiteInfo.Count());

    /// <summary>
    /// Each row gets a fresh hostname so repeated calls never add a duplicate host. The method
    /// returns the number of rows SaveChanges wrote.
    /// </summary>
    private int AddSite() => Db.ExecuteWriter((ServiceDataContext c) =>
    {
        c.SiteInfo.Add(new SiteInfo { Id = Guid.NewGuid(), Hostname = "h" + Guid.NewGuid(), SiteCertificate = "c" });
        return c.SaveChanges();
    });

    [Fact]
    public void Write_SyncToReader_FlushToDisk_Reload()
    {
        AddSite();
        Assert.Equal(0, CountSites()); // the reader trails the writer until a sync
        Db.SyncWriterToReader();
        Assert.Equal(1, CountSites());

        Reopen();
        Assert.True(Db.ApplyMigrations<ServiceDataContext>()); // as at every service start
        Assert.Equal(1, CountSites());
        using var disk = new SqliteConnection($"Data Source={DbPath}");
        disk.Open();
        using var cmd = disk.CreateCommand();
        // Joins the user table names in name order into one comma-separated string, leaving out
        // SQLite's internal tables and the EF Core migration history table.
        cmd.CommandText = "SELECT group_concat(name) FROM (SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%' AND name NOT LIKE '__EF%' ORDER BY name)";
        Assert.Equal("PackageProperties,PackagePropertiesProductComponent,PatchInstallProperties,ProductComponents,SiteInfo", cmd.ExecuteScalar());
    }

    [Fact]
    public void Sync_FollowsSuccessfulWritesOnly()
    {
        Db.SyncWriterToReader();
        var syncs = Db.SyncCount;
        Db.SyncWriterToReader();
        Assert.Equal(syncs, Db.SyncCount); // nothing pending
        // A writer that throws must leave nothing pending, so the following sync must not raise
        // SyncCount.
        Assert.Throws<InvalidOperationException>(() => Db.ExecuteWriter<ServiceDataContext, int>(_ => throw new InvalidOperationException()));
        Db.SyncWriterToReader();
        Assert.Equal(syncs, Db.SyncCount);
        AddSite(); // the lock was released by the failed write
        Db.UseReaderLock = false;
        Db.SyncWriterToReader();
        // One sync for the one successful write, and the reader now counts that row.
        Assert.Equal((syncs + 1, 1), (Db.SyncCount, CountSites()));
    }

    [Fact]
    public void DtoCache_KeepsIndexesPerKeyType()
    {
        var site = new SiteInfoDTO();
        Assert.Same(site, DtoCache.Set(1, _ => site));
        Assert.Same(site, DtoCache.Set(1, _ => new SiteInfoDTO())); // the factory runs only for a new key
        DtoCache.Set("h", new SiteInfoDTO());
        Assert.True(DtoCache.Remove<string, SiteInfoDTO>("h"));
        // Same key but another DTO type is a separate index, so nothing is found to remove.
        Assert.False(DtoCache.Remove<string, PackagePropertiesDTO>("h"));
        DtoCache.Clear<SiteInfoDTO>();
        Assert.False(DtoCache.TryGet(1, out SiteInfoDTO _));
    }
}
