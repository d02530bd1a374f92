/*
 * Keeps a database of local installer packages in step with a watched folder, and pushes site
 * changes to SignalR clients. InitializeWatcher starts a FileSystemWatcher and a background
 * consumer loop. Created files that pass IsPackageRelevantFile go into a concurrent queue; the
 * loop waits until each can be opened, then inserts or updates its record, or deletes the record
 * if the file is gone. Delete and rename events are handled directly in their own async handlers
 * rather than through the queue. ScanAllFiles reconciles the whole folder and needs
 * InitializeWatcher to have set the folder first.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Security;
using VideoOS.Installation.Manager.LocalService.ProductManager;
using VideoOS.Installation.Manager.LocalService.PackageManagers;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService;

public class PackageFolderManager : IPackageFolderManager
{
    private readonly ILogger<PackageFolderManager> _logger;
    private readonly IDatabaseServicePackages _database;
    private readonly IDatabaseServiceSites _sitesDb;
    private readonly IHubContext<SitesHub, ISitesHub> _sitesHub;
    private readonly IProductsManager _productsManager;
    private readonly IHubContext<PackagesHub, IPackagesHub> _packagesHub;
    private readonly IPackageReplacementTracker _replacementTracker;
    private FileSystemWatcher? _fileSystemWatcher;
    /// <summary>
    /// Set only when InitializeWatcher is given an existing folder; until then ScanAllFiles finds
    /// no directory and returns at once.
    /// </summary>
    private string _folderName = "";
    /// <summary>
    /// Paths waiting for the consumer loop. The head stays queued while it is processed and is
    /// removed afterwards, so AddFileToWatchPool's Contains check also skips a path that is being
    /// worked on.
    /// </summary>
    private readonly ConcurrentQueue<string> _watchPool = new();
    /// <summary>
    /// Signalled when a path is queued or the loop must stop; the loop blocks on it only while the
    /// queue is empty.
    /// </summary>
    private readonly ManualResetEvent _watchDog = new(false);
    private readonly string _productsMetadataFilePath = "ProductsMetadata.json";
    private readonly string _productsMetadataIntegrityFilePath = IntegrityHelper.GetIntegrityFilePath("ProductsMetadata.json");
    /// <summary>
    /// Set by DisposeWatcher and cleared by InitializeWatcher; the loop checks it both before and
    /// after waiting, so it exits as soon as it is woken.
    /// </summary>
    private bool _stopWorkingPool;
    private Task? _workingPoolTask;

    public PackageFolderManager(ILogger<PackageFolderManager> logger, IDatabaseServicePackages database, IDatabaseServiceSites sitesDb, IHubContext<SitesHub, ISitesHub> sitesHub, IProductsManager productsManager, IHubContext<PackagesHub, IPackagesHub> packagesHub, IPackageReplacementTracker replacementTracker)
    {
        _logger = logger;
        _database = database;
        _sitesDb = sitesDb;
        _sitesHub = sitesHub;
        _productsManager = productsManager;
        _packagesHub = packagesHub;
        _replacementTracker = replacementTracker;
    }

    /// <summary>
    /// The single consumer of _watchPool, one per InitializeWatcher call. Paths are handled one at
    /// a time: wait until the file can be opened, process it, pause, then dequeue.
    /// </summary>
    private async Task WorkingPool()
    {
        while (!_stopWorkingPool)
        {
            if (_watchPool.IsEmpty)
            {
                _watchDog.WaitOne();
            }

            // When DisposeWatcher wakes the loop, queued paths are discarded rather than
            // processed.
            if (_stopWorkingPool)
            {
                _watchPool.Clear();
                break;
            }

            // Peeking rather than dequeuing keeps the path visible to the duplicate check. The
            // event is reset here, but the IsEmpty test comes before WaitOne, so remaining items
            // are still drained without waiting.
            var peeked = _watchPool.TryPeek(out var filePath);
            _watchDog.Reset();

            if (!peeked || filePath == null)
            {
                continue;
            }

            // fileExists becomes false only when the file has vanished; a failed open leaves it
            // true, so polling continues.
            var fileExists = true;
            var waitForFile = true;
            var stopWatch = new Stopwatch();
            var timeout = TimeSpan.FromSeconds(60);
            stopWatch.Start();

            // Polls every 300 ms for up to 60 s. For example, a copy that holds the file for 2 s
            // takes about seven polls before the open succeeds. On timeout the file is processed
            // anyway with fileExists true, and ProcessReleasedFile's own existence checks decide
            // the outcome.
            while (!WaitForFileToBeReleased(filePath, out waitForFile))
            {
                fileExists = waitForFile;
                if (!fileExists)
                {
                    break;
                }

                if (stopWatch.Elapsed >= timeout)
                {
                    _logger.LogDebug("Failed to move file '{filePath}'. Error: Timeout reached.", filePath);
                    stopWatch.Stop();
                    break;
                }

                Thread.Sleep(300);
            }

            await ProcessReleasedFile(filePath, fileExists);
            // During this pause the path is still at the head, so further created events for it
            // are ignored; one arriving after the dequeue queues it again.
            Thread.Sleep(1000);
            _watchPool.TryDequeue(out _);
        }
    }

    /// <summary>
    /// Turns a released or vanished path into a database change. A missing path deletes the record
    /// keyed by that path. A present path is recorded only when both the package and its integrity
    /// file exist, and the path may name either one.
    /// </summary>
    private async Task ProcessReleasedFile(string filePath, bool fileExists)
    {
        var sitesUpdated = false;
        if (!fileExists)
        {
            var (deleted, siteInfoUpdated) = await _database.DeleteLocalPackageAsync(filePath);
            sitesUpdated = siteInfoUpdated;
            _logger.LogDebug("Deleted local package in DB: '{filePath}'; result: {deleted}, site info updated: {siteInfoUpdated}", filePath, deleted, sitesUpdated);
        }
        else
        {
            if (CheckPackageAndIntegrityFileExistence(filePath, out var packageFile))
            {
                // The result is true only when a new record was inserted and the insert changed
                // site info; updates of existing records report false.
                sitesUpdated = InsertUpdatePackage(packageFile).GetAwaiter().GetResult();
            }
        }

        _logger.LogDebug("File path '{filePath}' processed. Site info updated: {siteInfoUpdated}", filePath, sitesUpdated);

        // Sites are reloaded from the database, broadcast to every SitesHub client and handed to
        // the products manager.
        if (sitesUpdated)
        {
            var allSites = await _sitesDb.FindAllSitesAsync();
            await _sitesHub.Clients.All.OnGetUpdatedSites(allSites);
            _productsManager.QueueSitesUpdate(allSites);
        }
    }

    /// <summary>
    /// Returns true when the file can be opened for reading. Returns false with exists=false when
    /// the file is missing. Returns false with exists=true when opening throws, for example while
    /// another process still holds the file open for writing.
    /// </summary>
    private bool WaitForFileToBeReleased(string filePath, out bool exists)
    {
        exists = true;
        
        try
        {
            if (!File.Exists(filePath))
            {
                _logger.LogDebug("File '{filePath}' doesn't exist.", filePath);
                exists = false;
                return false;
            }

            // FileShare.Read makes the open fail while any other handle has write access, which is
            // how a file still being written shows up as busy.
            using var inputStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            inputStream.Close();

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Failed to open file '{filePath}'. Error: {error}", filePath, ex.Message);
            return false;
        }
    }
    
    /// <summary>
    /// Can be called again: each call stops the earlier watcher and loop before starting new ones.
    /// The loop is started even when the folder is missing, and in that case _folderName keeps its
    /// earlier value.
    /// </summary>
    public void InitializeWatcher(string folderName)
    {
        DisposeWatcher();
        // The older loop is awaited until it has seen the stop flag, so only one loop runs.
        _workingPoolTask?.Wait();
        // Resetting the event and clearing the stop flag right after DisposeWatcher set them lets
        // the new loop wait.
        _watchDog.Reset();
        _stopWorkingPool = false;
        
        // The loop runs on the thread pool. Its exceptions are logged here instead of being left
        // on an unobserved task, and the task is kept so the next call can wait for it.
        _workingPoolTask = Task.Run(async () =>
        {
            try
            {
                await WorkingPool();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in WorkingPool");
            }
        });

        if (!Directory.Exists(folderName))
        {
            _logger.LogError("Packages folder doesn't exist {folder}. Automatic refresh packages on local storage is disabled", folderName);
            return;
        }

        _folderName = folderName;
        // Changed events are not subscribed, so writes to an existing file are not picked up. The
        // "*.*" filter passes every name, and relevance is decided in the handlers. With
        // IncludeSubdirectories, e.Name is relative to the root and may include subfolders.
        _fileSystemWatcher = new FileSystemWatcher(_folderName)
        {
            NotifyFilter = NotifyFilters.FileName
                           | NotifyFilters.DirectoryName
                           | NotifyFilters.Attributes
                           | NotifyFilters.Size
                           | NotifyFilters.LastWrite
                           | NotifyFilters.CreationTime
                           | NotifyFilters.Security,
            Filter = "*.*",
            IncludeSubdirectories = true,
            EnableRaisingEvents = true,
        };

        _fileSystemWatcher.Created += Watcher_OnCreated;
        _fileSystemWatcher.Deleted += Watcher_OnDeleted;
        _fileSystemWatcher.Renamed += Watcher_OnRenamed;
        _fileSystemWatcher.Error += Watcher_OnError;
    }

    /// <summary>
    /// Besides releasing the watcher, this sets the stop flag and signals the event, so a loop
    /// blocked in WaitOne wakes and exits. The finalizer relies on this as well.
    /// </summary>
    private void DisposeWatcher()
    {
        if (_fileSystemWatcher != null)
        {
            _fileSystemWatcher.Created -= Watcher_OnCreated;
            _fileSystemWatcher.Deleted -= Watcher_OnDeleted;
            _fileSystemWatcher.Renamed -= Watcher_OnRenamed;
            _fileSystemWatcher.Error -= Watcher_OnError;
            _fileSystemWatcher.Dispose();
            _fileSystemWatcher = null;
        }

        _stopWorkingPool = true;
        _watchDog.Set();
    }

    private void Watcher_OnError(object sender, ErrorEventArgs e)
    {
        _logger.LogError("Error occured in packages folder watcher. Error: " + e.GetException().Message);
    }

    private void Watcher_OnCreated(object sender, FileSystemEventArgs e)
    {
        if (e.Name == null)
            return;

        // Only installer executables and their .exe.integrity.xml files are queued; either file
        // can trigger processing of the pair.
        if (!IsPackageRelevantFile(e.Name, _productsMetadataFilePath, _productsMetadataIntegrityFilePath))
            return;

        AddFileToWatchPool(e.FullPath);
    }

    /// <summary>
    /// The products metadata file and its integrity file are rejected first. Examples: "setup.exe"
    /// and "setup.exe.integrity.xml" are relevant; "setup.msi.integrity.xml" and "readme.txt" are
    /// not. All comparisons ignore case.
    /// </summary>
    internal static bool IsPackageRelevantFile(
        string fileName,
        string productsMetadataFileName,
        string productsMetadataIntegrityFileName)
    {
        if (fileName.EndsWith(productsMetadataFileName, StringComparison.OrdinalIgnoreCase) ||
            fileName.EndsWith(productsMetadataIntegrityFileName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (fileName.EndsWith(".integrity.xml", StringComparison.OrdinalIgnoreCase))
        {
            return fileName.EndsWith(".exe.integrity.xml", StringComparison.OrdinalIgnoreCase);
        }

        return fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Contains scans a snapshot of the queue, so a path that is already waiting or in progress is
    /// not added twice; Set wakes the loop.
    /// </summary>
    private void AddFileToWatchPool(string name)
    {
        _logger.LogInformation("Checking the pool for file '" + name + "'");
        if (!_watchPool.Contains(name))
        {
            _logger.LogInformation("Add file '" + name + "' to watch pool.");
            _watchPool.Enqueue(name);
            _watchDog.Set();
        }
    }

    /// <summary>
    /// Runs outside the queue. Only .exe deletions count, so deleting just the integrity file
    /// leaves the record in place. Because this is an async void handler, every exception must be
    /// caught here, since no caller can observe it.
    /// </summary>
    private async void Watcher_OnDeleted(object sender, FileSystemEventArgs e)
    {
        if (e.Name == null)
            return;

        try
        {
            if (!e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return;

            var fileName = Path.GetFileName(e.Name);

            // While a replacement of this file name is tracked, its delete event is skipped and
            // the record survives.
            if (_replacementTracker.IsReplacing(fileName))
            {
                _logger.LogDebug("Ignoring delete event for '{name}'; a package replacement is in progress.", e.Name);
                return;
            }

            // The component type is read before the delete because the record is gone afterwards;
            // default(ProductComponentType) is used when no record is found.
            var localPackage = await _database.FindLocalPackageByFileNameAsync(Path.GetFileName(e.Name));
            var componentType = localPackage?.ComponentType ?? default(ProductComponentType);

            var (deleted, siteInfoUpdated) = await _database.DeleteLocalPackageAsync(e.Name);
            _logger.LogDebug("Deleted local package in DB: '{fileName}'; result: {deleted}, site info updated: {siteInfoUpdated}", e.Name, deleted, siteInfoUpdated);

            // Clients are told about the deleted package only when site info changed; a plain
            // deletion only refreshes the products manager.
            if (siteInfoUpdated)
            {
                var allSites = await _sitesDb.FindAllSitesAsync();
                await _sitesHub.Clients.All.OnGetUpdatedSites(allSites);
                _productsManager.QueueSitesUpdate(allSites);
                await _packagesHub.Clients.All.OnDeletePackage(new TaskProperties
                {
                    PackageFileName = e.Name,
                    ComponentType = componentType
                });
            }
            else if (deleted)
            {
                // The in-memory products-file cache must still be refreshed.
                var allSites = await _sitesDb.FindAllSitesAsync();
                _productsManager.QueueSitesUpdate(allSites);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to delete package on watcher delete event '{name}'. Error: {message}", e.Name, ex.Message);
        }
    }
    /// <summary>
    /// A rename into or out of .exe counts. Only the new path is read and recorded; a rename away
    /// from .exe can fail at GetProperties and leaves the old record in place. Unlike the other
    /// handlers, this one does not refresh sites or notify clients.
    /// </summary>
    private async void Watcher_OnRenamed(object sender, RenamedEventArgs e)
    {
        if (!e.OldFullPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
            !e.FullPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // The record is looked up under the old file name so that the renamed package keeps
            // its database Id.
            var existingPackage = await _database.FindLocalPackageByFileNameAsync(Path.GetFileName(e.OldFullPath) ?? "");
            var newPackage = Package.GetProperties(e.FullPath, _logger).GetAwaiter().GetResult();
            if (newPackage == null)
            {
                _logger.LogError("Failed to get package properties on watcher rename event '{file}'.", e.Name);
                return;
            }
            _productsManager.UpdatePackageProperties(newPackage);
            if (existingPackage != null)
            {
                // Copying the Id makes UpdatePackageAsync target the stored record, which then
                // takes the new name and properties.
                newPackage.Id = existingPackage.Id;
                try
                {
                    var updated = await _database.UpdatePackageAsync(newPackage);
                    _logger.LogDebug("Package updated in DB: '{fileName}'; updated: {updated}", newPackage.FileName, updated);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to update package on watcher rename event '{fileName}'. Error: {error}", e.Name, ex.Message);
                }
            }
            else
            {
                try
                {
                    // The siteInfoUpdated result is only logged here.
                    var (_, siteInfoUpdated) = await _database.InsertLocalPackageAsync(newPackage);
                    _logger.LogDebug("Local package inserted into DB: '{fileName}', site info updated: {siteInfoUpdated}", newPackage.FileName, siteInfoUpdated);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to insert package on watcher rename event '{fileName}'. Error: {error}", e.Name, ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to handle watcher rename event '{fileName}'. Error: {error}", e.Name, ex.Message);
        }
    }

    /// <summary>
    /// Inserts or updates every .exe under the folder, subfolders included, at most five at a time.
    /// It then deletes records with no matching file name. Site changes found during the scan are
    /// not broadcast.
    /// </summary>
    public async Task ScanAllFiles(CancellationToken stoppingToken)
    {
        if (!Directory.Exists(_folderName))
        {
            return;
        }

        _logger.LogInformation("Start scanning all packages in '{folder}'...", _folderName);

        // Only bare file names are kept. GetFiles runs once, and the Select is re-run by each
        // Contains below. Each name is rejoined directly under the root folder for processing.
        var fileNames = Directory
            .GetFiles(_folderName, "*.exe", SearchOption.AllDirectories)
            .Select(s => Path.GetFileName(s));

        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = 5,
            CancellationToken = stoppingToken
        };

        await Parallel.ForEachAsync(fileNames, options, async (file, cancellationToken) =>
        {
            var filePath = Path.Combine(_folderName, file);
            // Cancellation is also checked per file, so items already scheduled skip their work
            // once stopping is requested.
            if (!cancellationToken.IsCancellationRequested && CheckPackageAndIntegrityFileExistence(filePath, out var packageFile))
            {
                await InsertUpdatePackage(packageFile);
            }
        });

        // Records whose FileName is not among the names found are removed. Each record has its own
        // try/catch, so one failure does not stop the rest. Example: with records for a.exe and
        // b.exe but only b.exe on disk, a.exe is removed. The match is case-sensitive.
        var localPackages = await _database.FindLocalPackagesAsync();
        if (localPackages != null)
        {
            foreach (var package in localPackages)
            {
                if (!fileNames.Contains(package.FileName))
                {
                    try
                    {
                        var (deleted, siteInfoUpdated) = await _database.DeleteLocalPackageAsync(package.FileName);
                        _logger.LogDebug("Deleted local package in DB: '{fileName}'; result: {deleted}, site info updated: {siteInfoUpdated}", package.FileName, deleted, siteInfoUpdated);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Failed to remove local package '{fileName}' from database. Error: {error}", package.FileName, ex.Message);
                    }
                }
            }
        }

        _logger.LogInformation("Scanning of folder '{folder}' has finished.", _folderName);
    }

    /// <summary>
    /// Returns true only when a new record is inserted and the insert reports changed site info.
    /// Updates and every failure return false, and errors are logged rather than thrown.
    /// </summary>
    private async Task<bool> InsertUpdatePackage(string packageFilePath)
    {
        try
        {
            _logger.LogInformation("Insert/Update package '{filePath}'.", packageFilePath);

            await Task.Delay(TimeSpan.FromMilliseconds(100));

            var fileName = Path.GetFileName(packageFilePath);
            Version? fileVersion = null;
            try
            {
                // The product version string is parsed as a Version. "2.0.1" parses, while a
                // string such as "2.0 beta", or no version at all, leaves fileVersion null.
                var version = FileVersionInfo.GetVersionInfo(packageFilePath).ProductVersion;
                Version.TryParse(version, out fileVersion);
            }
            catch (Exception ex)
            {
                _logger.LogError("Could not read file version for '{filePath}': {message}", packageFilePath, ex.Message);
            }

            // A known file name and version supply component type and package version hints to
            // GetProperties; without a match, both are passed as null.
            var knownPackage = _productsManager.TryGetKnownPackageVersionAndType(fileName, fileVersion);
            var newPackage = await Package.GetProperties(packageFilePath, _logger, knownPackage?.ComponentType, knownPackage?.PackageVersion);
            if (newPackage == null)
            {
                _logger.LogError("Failed to get package properties {filePath}.", packageFilePath);
                return false;
            }

            _productsManager.UpdatePackageProperties(newPackage);

            // Release notes and URL are borrowed from an online package with the same file name,
            // but only when the local file carries no release notes.
            if (string.IsNullOrEmpty(newPackage.ReleaseNotes))
            {
                var onlinePackage = await _database.FindOnlinePackageByFileNameAsync(fileName);
                if (onlinePackage != null)
                {
                    newPackage.ReleaseNotes = onlinePackage.ReleaseNotes;
                    newPackage.Url = onlinePackage.Url;
                }
            }

            var localPackage = await _database.FindLocalPackageByFileNameAsync(fileName);
            if (localPackage == null)
            {
                var (_, siteInfoUpdated) = await _database.InsertLocalPackageAsync(newPackage);
                _logger.LogDebug("Local package inserted into DB: '{fileName}', site info updated: {siteInfoUpdated}", newPackage.FileName, siteInfoUpdated);
                return siteInfoUpdated;
            }
            else
            {
                // Carrying over the existing Id makes the update target the stored record.
                newPackage.Id = localPackage.Id;
                var result = await _database.UpdatePackageAsync(newPackage);
                _logger.LogDebug("Package updated into DB: '{fileName}'; result: {result}", newPackage.FileName, result);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed insert/update package '{filePath}'. Error: {message}", packageFilePath, ex.Message);
        }
        return false;
    }

    /// <summary>
    /// This checks whether both the package and the integrity file are there to avoid sending
    /// package that was copied and whose copying is not finished yet. It also removes the <c>.integrity.xml</c>
    /// suffix from the integrity file name.
    /// </summary>
    /// <param name="fileName">The name of the package or integrity file.</param>
    /// <param name="packageFile">If the filename was an integrity file, then the base name of the package.</param>
    private bool CheckPackageAndIntegrityFileExistence(string fileName, out string packageFile)
    {
        // Example: "pkg\a.exe.integrity.xml" and "pkg\a.exe" both give the package "pkg\a.exe" and
        // the integrity file "pkg\a.exe.integrity.xml". Replace matches case-sensitively and
        // removes every occurrence.
        packageFile = fileName.Replace(".integrity.xml", string.Empty);
        var integrityFile = packageFile + ".integrity.xml";
        if (!File.Exists(packageFile))
        {
            _logger.LogInformation("Package '{packageFile}' is missing.", packageFile);
            return false;
        }

        if (!File.Exists(integrityFile))
        {
            _logger.LogInformation("Integrity file '{integrityFile}' is missing.", integrityFile);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs when the instance is collected; it only stops the watcher and signals the loop to end.
    /// </summary>
    ~PackageFolderManager()
    {
        DisposeWatcher();
    }
}
