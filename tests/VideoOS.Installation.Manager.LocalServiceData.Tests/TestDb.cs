using Microsoft.Data.Sqlite;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoOS.Installation.Manager.LocalServiceData.Tests;

/// <summary>
/// A migrated database file in a temporary folder, opened the way the service opens it. The
/// in-memory buffers and the DTO cache are process-wide, so tests run one at a time.
/// </summary>
public abstract class TestDb : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("lsdata").FullName;
    protected string DbPath => Path.Combine(Dir, "ims.db");
    protected DualBufferDatabase Db;
    protected readonly DataStore Store = new();
    protected DatabaseServiceSites Sites;
    protected DatabaseServicePackages Packages;

    protected TestDb()
    {
        ClearCache();
        Open();
        Assert.True(Db.ApplyMigrations<ServiceDataContext>());
    }

    protected void Open()
    {
        Db = new DualBufferDatabase();
        Db.Initialize(DbPath);
        Sites = new DatabaseServiceSites(Db);
        Packages = new DatabaseServicePackages(null!, Db, Store);
    }

    /// <summary>Flushes to disk, drops buffers and cache, and opens the file again.</summary>
    protected void Reopen()
    {
        Db.ForceSync();
        Db.DisposeAsync().AsTask().Wait();
        ClearCache();
        Open();
    }

    protected static void ClearCache()
    {
        DtoCache.Clear<SiteInfoDTO>();
        DtoCache.Clear<PackagePropertiesDTO>();
    }

    public void Dispose()
    {
        Db.DisposeAsync().AsTask().Wait();
        ClearCache();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, true);
    }
}
