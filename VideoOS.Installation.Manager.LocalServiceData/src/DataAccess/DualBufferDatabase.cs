/*
 * Mirrors a SQLite file on disk in two shared-cache in-memory databases: writes go to the writer
 * copy, reads go to the reader copy, and background loops copy writer to reader every five seconds
 * and writer to disk every minute. Initialize must run first. It loads the disk file into the
 * writer copy, copies that to the reader copy and starts both loops. One ReaderWriterLockSlim
 * serializes writers, both copy steps and, by default, readers. DisposeAsync stops the loops,
 * which each make one last copy, before closing the connections.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;

namespace VideoOS.Installation.Manager.LocalServiceData.DataAccess
{
    public sealed class DualBufferDatabase : IAsyncDisposable
    {
        private const string TYPE_NAME = "DualBufferDatabase";
        /// <summary>
        /// Readers and writers use different databases, yet a locked read still holds off writers
        /// and both copy steps, and each of those excludes the others.
        /// </summary>
        private readonly ReaderWriterLockSlim _rwLock = new();
        private readonly ConcurrentDictionary<Type, object> _optionsCache = new();

        /// <summary>
        /// When false, readers open their own reader connection with no lock, so a read can overlap
        /// a writer-to-reader backup.
        /// </summary>
        public bool UseReaderLock { get; set; } = true;

        private DbContextOptions<TContext> GetOrCreateOptions<TContext>(SqliteConnection conn) where TContext : DbContext
        {
            var type = typeof(TContext);
            if (_optionsCache.TryGetValue(type, out var cached))
            {
                return (DbContextOptions<TContext>)cached;
            }
            var options = new DbContextOptionsBuilder<TContext>()
                .UseSqlite(conn)
                .Options;
            _optionsCache[type] = options;
            return options;
        }

        /// <summary>
        /// Set by writers after a successful action and cleared by each writer-to-reader copy;
        /// volatile because SyncLoop reads it on another thread.
        /// </summary>
        private volatile bool _pendingSync;
        private string _diskDbPath;
        private bool _initialLoadDone;
        private SqliteConnection _writerConn;
        private SqliteConnection _readerConn;
        private TimeSpan _syncInterval = TimeSpan.FromSeconds(5);
        private CancellationTokenSource _syncCts;
        private CancellationTokenSource _flushCts;
        private Task _syncTask;
        private Task _flushTask;
        private TimeSpan _flushInterval = TimeSpan.FromMinutes(1);
        private bool _disposed;
        private bool _initialized;
        /// <summary>
        /// Cleared only by a disk copy, so a write followed by a reader sync still leaves this true
        /// until the next flush.
        /// </summary>
        private volatile bool _writerDbDirty;

        private long _readerCount;
        /// <summary>
        /// Reset to zero by each disk copy, so WriterCount counts writer calls since the last
        /// flush.
        /// </summary>
        private long _writerCount;
        private long _syncCount;
        private long _lastSyncDurationMs;

        public long ReaderCount => Interlocked.Read(ref _readerCount);
        public long WriterCount => Interlocked.Read(ref _writerCount);
        public long SyncCount => Interlocked.Read(ref _syncCount);
        public long LastSyncDurationMs => Interlocked.Read(ref _lastSyncDurationMs);

        /// <summary>
        /// The disk load must come before the first reader copy, and both connections must exist
        /// before the loops start. _initialized is set last, so the calls inside pass
        /// EnsureInitialized while _initialLoadDone is still false. A later call returns at once.
        /// </summary>
        public void Initialize(string diskDatabasePath)
        {
            if (_initialized) return;
            _diskDbPath = diskDatabasePath;
            _writerConn = CreateInMemoryDb("WriterDb");
            _readerConn = CreateInMemoryDb("ReaderDb");
            LoadDiskToWriter();
            // Copies even though _pendingSync is false, because _initialLoadDone is still false;
            // this run then sets it.
            SyncWriterToReader();
            ConfigureDatabaseOptions();
            _syncCts = new CancellationTokenSource();
            _syncTask = Task.Run(() => SyncLoop(_syncCts.Token));
            _flushCts = new CancellationTokenSource();
            _flushTask = Task.Run(() => FlushLoop(_flushCts.Token));
            _initialized = true;
        }

        private void ConfigureDatabaseOptions()
        {
            using (var cmd = _readerConn!.CreateCommand())
            {
                cmd.CommandText = "PRAGMA journal_mode = WAL;";
                cmd.ExecuteNonQuery();
            }
            using (var cmd = _writerConn!.CreateCommand())
            {
                cmd.CommandText = "PRAGMA journal_mode = WAL;";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces the whole reader database with the writer's contents under the write lock, so
        /// no writer changes the source mid-copy and no locked reader sees a partial copy. After
        /// the first run it does nothing unless a writer has run since the last copy. The recorded
        /// duration includes time spent waiting for the lock, because the stopwatch starts before
        /// EnterWriteLock.
        /// </summary>
        public void SyncWriterToReader()
        {
            EnsureInitialized();
            if (!_pendingSync && _initialLoadDone) return;
            var sw = Stopwatch.StartNew();
            _rwLock.EnterWriteLock();
            try
            {
                _writerConn!.BackupDatabase(_readerConn!);
                _pendingSync = false;
                _initialLoadDone = true;
                Interlocked.Increment(ref _syncCount);
                Interlocked.Exchange(ref _lastSyncDurationMs, sw.ElapsedMilliseconds);
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns at once when nothing has been written since the last disk copy.
        /// </summary>
        public void SyncWriterToDisk()
        {
            EnsureInitialized();
            if (!_writerDbDirty)
                return;
            long lockWaitStart = Environment.TickCount64;
            _rwLock.EnterWriteLock();
            try
            {
                FlushWriterBufferToDisk(lockWaitStart);
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Callers must already hold the write lock. ExecuteWriter calls this while holding it, and
        /// calling SyncWriterToDisk instead would re-enter the non-recursive ReaderWriterLockSlim
        /// and throw. Each flush opens a new disk connection and overwrites the file's contents
        /// with the writer database.
        /// </summary>
        private void FlushWriterBufferToDisk(long lockWaitStart)
        {
            using var diskConn = new SqliteConnection($"Data Source={_diskDbPath};Cache=Shared");
            diskConn.Open();
            _writerConn!.BackupDatabase(diskConn);
            _writerDbDirty = false;
            long lockHeldStart = Environment.TickCount64;
            Interlocked.Exchange(ref _writerCount, 0);
        }

        /// <summary>
        /// Writers run one at a time against the writer connection. Both change flags are set only
        /// when action returns normally. With immediateFlush the writer database is copied to disk
        /// before the lock is released, so the change is on disk when the call returns.
        /// </summary>
        public TResult ExecuteWriter<TContext, TResult>(
            Func<TContext, TResult> action,
            bool immediateFlush = false,
            Func<DbContextOptions<TContext>, TContext>? contextFactory = null)
            where TContext : DbContext
        {
            EnsureInitialized();
            Interlocked.Increment(ref _writerCount);
            long lockWaitStart = Environment.TickCount64;
            _rwLock.EnterWriteLock();
            long lockAcquired = Environment.TickCount64;
            try
            {
                var options = new DbContextOptionsBuilder<TContext>().UseSqlite(_writerConn!).Options;
                TContext context = contextFactory != null
                    ? contextFactory(options)
                    : CtorCache<TContext>.Create(options);
                using (context)
                {
                    try
                    {
                        var result = action(context);
                        _pendingSync = true;
                        _writerDbDirty = true;
                        if (immediateFlush) FlushWriterBufferToDisk(lockWaitStart);
                        return result;
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Has no immediate flush. Changes reach readers at the next sync, and reach disk at the
        /// next FlushLoop pass, FlushToDisk or ForceSync.
        /// </summary>
        public void ExecuteWriter<TContext>(
            Action<TContext> action,
            Func<DbContextOptions<TContext>, TContext>? contextFactory = null)
            where TContext : DbContext
        {
            EnsureInitialized();
            Interlocked.Increment(ref _writerCount);
            int lockWaitStart = Environment.TickCount;
            _rwLock.EnterWriteLock();
            int lockAcquired = Environment.TickCount;
            try
            {
                var options = new DbContextOptionsBuilder<TContext>().UseSqlite(_writerConn!).Options;
                TContext context = contextFactory != null
                    ? contextFactory(options)
                    : CtorCache<TContext>.Create(options);
                using (context)
                {
                    try
                    {
                        action(context);
                        _pendingSync = true;
                        _writerDbDirty = true;
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Readers see a write only after the next writer-to-reader copy. A non-null
        /// useReadLockOverride replaces UseReaderLock for this call.
        /// </summary>
        public TResult ExecuteReader<TContext, TResult>(
            Func<TContext, TResult> action,
            bool? useReadLockOverride = default,
            Func<DbContextOptions<TContext>, TContext>? contextFactory = null)
            where TContext : DbContext
        {
            EnsureInitialized();
            int sleepTotal = 0;
            int sleepCount = 0;
            int maxSleeps = 5000;
            // Waits in 10 ms steps while 50 or more readers are inside. sleepTotal passes 5000 on
            // the 501st sleep, about five seconds, and the call then throws without taking a slot.
            while (Interlocked.Read(ref _readerCount) >= 50)
            {
                Thread.Sleep(10);
                sleepTotal += 10;
                sleepCount++;
                if (sleepTotal > maxSleeps)
                {
                    throw new InvalidOperationException(
                        "DualBufferDatabase: Reader count exceeded limit for too long.");
                }
            }
            Interlocked.Increment(ref _readerCount);
            bool useLock = useReadLockOverride ?? UseReaderLock;
            try
            {
                // Each read opens its own connection to the same shared-cache memory database,
                // because the database lives on while _readerConn stays open.
                using (var conn = new SqliteConnection(_readerConn!.ConnectionString))
                {
                    conn.Open();
                    var options = new DbContextOptionsBuilder<TContext>().UseSqlite(conn).Options;
                    TContext context = contextFactory != null
                        ? contextFactory(options)
                        : CtorCache<TContext>.Create(options);
                    using (context)
                    {
                        if (!useLock)
                            return action(context);
                        // The lock covers only the action, not opening the connection or building
                        // the context.
                        int lockWaitStart = Environment.TickCount;
                        _rwLock.EnterReadLock();
                        int lockAcquired = Environment.TickCount;
                        try
                        {
                            return action(context);
                        }
                        finally
                        {
                            _rwLock.ExitReadLock();
                        }
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref _readerCount);
            }
        }

        /// <summary>
        /// A migration exception becomes false rather than propagating. The change flags are set
        /// either way, because the action still returns normally. The sync afterwards makes the new
        /// schema visible to readers at once instead of after up to five seconds.
        /// </summary>
        public bool ApplyMigrations<TContext>(IDbContextFactory<TContext>? contextFactory = null) where TContext : DbContext
        {
            bool ok = ExecuteWriter<TContext, bool>(ctx =>
            {
                try { ctx.Database.Migrate(); return true; } catch { return false; }
            });
            SyncWriterToReader();
            return ok;
        }

        /// <summary>
        /// Compiled once per context type, the lambda calls the public constructor taking
        /// DbContextOptions&lt;TContext&gt; with no reflection on each call. If that constructor is
        /// missing, the static initializer throws and every Create for that type fails with
        /// TypeInitializationException.
        /// </summary>
        private static class CtorCache<TContext> where TContext : DbContext
        {
            public static readonly Func<DbContextOptions<TContext>, TContext> Create = Compile();
            static Func<DbContextOptions<TContext>, TContext> Compile()
            {
                var ctor = typeof(TContext).GetConstructor(
                    new[] { typeof(DbContextOptions<TContext>) });
                if (ctor == null)
                    throw new InvalidOperationException(
                        $"{typeof(TContext).Name} must have a ctor({nameof(DbContextOptions)}<{typeof(TContext).Name}>)");
                var p = Expression.Parameter(typeof(DbContextOptions<TContext>), "o");
                var newExpr = Expression.New(ctor, p);
                return Expression.Lambda<Func<DbContextOptions<TContext>, TContext>>(newExpr, p).Compile();
            }
        }

        /// <summary>
        /// The distinct names keep the writer and reader copies apart. Any connection opened with
        /// the same string, as ExecuteReader does, reaches the same database.
        /// </summary>
        private SqliteConnection CreateInMemoryDb(string name, bool allowWrite = false)
        {
            var conn = new SqliteConnection($"Data Source=file:{name}?mode=memory&cache=shared");
            conn.Open();
            return conn;
        }

        private void EnsureInitialized()
        {
            if (!_initialized && _initialLoadDone)
                throw new InvalidOperationException($"{TYPE_NAME} is not initialized. Call Initialize() first.");
        }

        /// <summary>
        /// Copies in the opposite direction of FlushWriterBufferToDisk and runs only from
        /// Initialize, before either loop starts.
        /// </summary>
        private void LoadDiskToWriter()
        {
            using var diskConn = new SqliteConnection($"Data Source={_diskDbPath};Cache=Shared");
            diskConn.Open();
            diskConn.BackupDatabase(_writerConn!);
        }

        /// <summary>
        /// Waiting on the token's handle ends the pause as soon as cancellation arrives. Errors
        /// inside the loop only go to Debug output. The final sync after the loop is outside the
        /// try, so its exception faults the task, which DisposeAsync's Wait swallows.
        /// </summary>
        private void SyncLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                if (token.WaitHandle.WaitOne(_syncInterval))
                    break;
                try
                {
                    SyncWriterToReader();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"{TYPE_NAME}: sync to reader failed: {ex.Message}");
                }
            }
            SyncWriterToReader();
        }

        /// <summary>
        /// Follows the same pattern as SyncLoop on the one-minute interval. The last FlushToDisk
        /// saves changes made since the previous pass.
        /// </summary>
        private void FlushLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                if (token.WaitHandle.WaitOne(_flushInterval))
                    break;
                try
                {
                    FlushToDisk();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"{TYPE_NAME}: flush to disk failed: {ex.Message}");
                }
            }
            FlushToDisk();
        }

        /// <summary>
        /// Each step takes the write lock separately, so a writer can run between the reader copy
        /// and the disk copy.
        /// </summary>
        public void ForceSync()
        {
            SyncWriterToReader();
            SyncWriterToDisk();
        }

        public void FlushToDisk()
        {
            SyncWriterToDisk();
        }

        /// <summary>
        /// Runs synchronously. The loops are stopped first so their final copies run on open
        /// connections. The write lock then waits for in-flight writers and locked readers before
        /// the connections close. Repeat calls return at once.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            if (_disposed) return ValueTask.CompletedTask;
            _disposed = true;
            if (_syncCts is not null)
            {
                _syncCts.Cancel();
                try { _syncTask?.Wait(); } catch { }
                _syncCts.Dispose();
            }
            if (_flushCts is not null)
            {
                _flushCts.Cancel();
                try { _flushTask?.Wait(); } catch { }
                _flushCts.Dispose();
            }
            _rwLock.EnterWriteLock();
            _writerConn?.Dispose();
            _readerConn?.Dispose();
            _rwLock.ExitWriteLock();
            _rwLock.Dispose();
            return ValueTask.CompletedTask;
        }

        public void InitializeDataSets(IDatabaseServiceSites sitesService, IDatabaseServicePackages packagesService)
        {
            sitesService.LoadAllSites(null);
            packagesService.FindAllPackagesAsync().GetAwaiter().GetResult();
        }
    }
}
