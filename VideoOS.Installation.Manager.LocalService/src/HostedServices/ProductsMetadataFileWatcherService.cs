/*
 * Watches the packages folder for the products metadata JSON and its integrity file, checks the
 * JSON against that integrity content, and passes new content to the products manager and
 * connected agents. The constructor prepares the folder, builds a watcher that stays disabled,
 * loads an embedded copy checked through temporary files, and creates an idle timer. ExecuteAsync
 * waits for bootup, seeds or replaces the on-disk files from the embedded copy, runs one
 * processing pass, and only then enables watcher events. Watcher events set two flags under a
 * shared lock, and once both are set each event restarts a 500 ms debounce whose callback is
 * ProcessProductsData. Processing runs one at a time; a call that overlaps a run, or a full pair
 * of events seen during it, makes the finally block schedule another run.
 */
using System.Reflection;
using System.Security.Cryptography;

using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.ProductDetails;
using VideoOS.Installation.Manager.Core.Security;
using VideoOS.Installation.Manager.LocalService.Bootup;
using VideoOS.Installation.Manager.LocalService.ProductManager;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService.HostedServices;

public class ProductsMetadataFileWatcherService : BackgroundService
{
    private readonly ILogger<ProductsMetadataFileWatcherService> _logger;
    private readonly IHubContext<AgentsHub, IAgentsHub> _agentsHubContext;
    private readonly string _packagesFolderPath;
    private readonly FileSystemWatcher _fileWatcher;
    private readonly IProductsManager _productsManager;
    private readonly IDatabaseServiceSites _dbServiceSites;
    private readonly IBootupState _bootupState;
    /// <summary>
    /// Embedded copy that passed its integrity check, or null when either resource is missing or
    /// the check failed; InitializeMetadataFiles writes it to disk as the seed or replacement file.
    /// </summary>
    private readonly MetadataIntegrityPair? _embededMetadata;
    /// <summary>
    /// MetadataJson keeps the exact resource text, so writing it back to disk keeps it consistent
    /// with the Integrity text stored beside it.
    /// </summary>
    private record MetadataIntegrityPair(ProductsMetadata Metadata, string MetadataJson, string Integrity);

    // The integrity content of the last file revision whose metadata was successfully processed.
    // Used to ignore debounce cycles that fire but carry no actual change (duplicate file events, or unrelated
    // metadata files sharing the same folder). Keyed on content equality rather than the version value, so a
    // differing file still processes even when its version number happens to be numerically lower.
    private string? _lastProcessedIntegrity;

    /// <summary>
    /// Each relevant event restarts this window, so a burst of writes leads to one processing run
    /// about 500 ms after the last event.
    /// </summary>
    private const int DEBOUNCE_INTERVAL = 500; // 500 ms
    /// <summary>
    /// Used as a one-shot timer: the period is always Timeout.Infinite, so it fires once per Change
    /// call.
    /// </summary>
    private readonly System.Threading.Timer _debounceTimer;
    /// <summary>
    /// Lets only one ProcessProductsData run at a time; it is read and written only while holding
    /// _processingStateLock.
    /// </summary>
    private bool _isProcessing;
    /// <summary>
    /// This flag and the next are set by watcher events and cleared when a processing run starts;
    /// only when both are true does an event schedule processing.
    /// </summary>
    private bool _fileMetadataJsonChanged;
    private bool _fileMetadataIntegrityChanged;
    /// <summary>
    /// Set when a call arrives while a run is in progress, so the finally block of that run
    /// schedules another pass.
    /// </summary>
    private bool _processingRetryRequested;
    /// <summary>
    /// Shared by the watcher event handlers, the error handler and the timer callback, which can
    /// run on different threads.
    /// </summary>
    private readonly object _processingStateLock = new object();
    private readonly string _metadataFileName = "ProductsMetadata.json";
    /// <summary>
    /// Built with the same helper as the integrity path used in processing, so event names are
    /// compared against the exact name that is later read.
    /// </summary>
    private readonly string _integrityFileName = IntegrityHelper.GetIntegrityFilePath("ProductsMetadata.json");
    /// <summary>
    /// Used only in log messages; whether content changed is decided by _lastProcessedIntegrity.
    /// </summary>
    private System.Version _lastMetadataVersion = new System.Version(0, 0);

    public ProductsMetadataFileWatcherService(
        ILogger<ProductsMetadataFileWatcherService> logger,
        IHubContext<AgentsHub, IAgentsHub> agentsHubContext,
        IOptionsMonitor<ServerOptions> serverOptions,
        IProductsManager productsManager,
        IDatabaseServiceSites dbServiceSites,
        IBootupState bootupState)
    {
        _logger = logger;
        _agentsHubContext = agentsHubContext;
        // CurrentValue is read once, so a later options change does not move the watched folder.
        _packagesFolderPath = serverOptions.CurrentValue.PackagesLocalPath;
        _productsManager = productsManager;
        _dbServiceSites = dbServiceSites;
        _bootupState = bootupState;

        // Ensure the packages folder exists in the external directory
        if (!Directory.Exists(_packagesFolderPath))
        {
            Directory.CreateDirectory(_packagesFolderPath);
            _logger.LogInformation("Created packages folder at: {path}", _packagesFolderPath);
        }

        // Create FileSystemWatcher for the packages folder
        _fileWatcher = new FileSystemWatcher(_packagesFolderPath)
        {
            Filter = "ProductsMetadata.json*",
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            InternalBufferSize = 64 * 1024
        };

        // Created, Changed and Renamed all go through the same handler, which tracks the JSON and
        // integrity files by name.
        _fileWatcher.Changed += OnFileCreatedOrChanged;
        _fileWatcher.Created += OnFileCreatedOrChanged;
        _fileWatcher.Renamed += OnFileRenamed;
        _fileWatcher.Error += OnWatcherError;

        // Runs synchronously in the constructor, so _embededMetadata is set before ExecuteAsync
        // reads it.
        _embededMetadata = LoadEmbeddedMetadata();
        // Created disarmed (due time Infinite); it fires only after an event handler, the error
        // handler or a retry calls Change.
        _debounceTimer = new Timer(ProcessProductsData, null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Checks for embedded metadata and integrity files and returns their contents if found.
    /// </summary>
    private MetadataIntegrityPair? LoadEmbeddedMetadata()
    {
        MetadataIntegrityPair? result = null;

        var assembly = Assembly.GetExecutingAssembly();
        var resourceNames = assembly.GetManifestResourceNames();

        string metadataFileName = "ProductsMetadata.json";
        string integrityFileName = IntegrityHelper.GetIntegrityFilePath(metadataFileName);

        // Resource names carry a namespace prefix, so names are matched by suffix, ignoring case,
        // and the first match is taken.
        var jsonResourceName = resourceNames.FirstOrDefault(n => n.EndsWith(metadataFileName, StringComparison.OrdinalIgnoreCase));
        var integrityResourceName = resourceNames.FirstOrDefault(n => n.EndsWith(integrityFileName, StringComparison.OrdinalIgnoreCase));

        // Both resources are required; with either missing the method returns null.
        if (jsonResourceName != null && integrityResourceName != null)
        {
            using (var jsonStream = assembly.GetManifestResourceStream(jsonResourceName))
            using (var integrityStream = assembly.GetManifestResourceStream(integrityResourceName))
            {
                // Persist streams to temporary files so IntegrityHelper can reuse the file-based validator.
                var tempPath = Path.GetTempPath();
                // Fixed names in the shared temp folder; FileMode.Create below overwrites any file
                // already there.
                var tempMetadataJsonFile = Path.Combine(tempPath, metadataFileName);
                var tempIntegrityFile = Path.Combine(tempPath, integrityFileName);

                try
                {
                    using (var metadataFileStream = new FileStream(tempMetadataJsonFile, FileMode.Create, FileAccess.ReadWrite))
                    using (var integrityFileStream = new FileStream(tempIntegrityFile, FileMode.Create, FileAccess.ReadWrite))
                    {
                        jsonStream.CopyTo(metadataFileStream);
                        integrityStream.CopyTo(integrityFileStream);
                    }

                    // Only content that passes this check is kept; on failure the method returns
                    // null.
                    bool isValid = IntegrityHelper.ValidateIntegrityFromFiles(tempMetadataJsonFile, tempIntegrityFile, _logger);

                    if (isValid)
                    {
                        // Read back from the temporary file because the resource stream was
                        // already consumed by CopyTo.
                        var jsonContent = File.ReadAllText(tempMetadataJsonFile);
                        var metadata = ProductsMetadata.Deserialize(jsonContent);
                        var integrityContent = File.ReadAllText(tempIntegrityFile);
                        result = new MetadataIntegrityPair(metadata, jsonContent, integrityContent);
                    }
                }
                finally
                {
                    // The finally block deletes both temporary files even when validation or
                    // deserialization throws.
                    if (File.Exists(tempMetadataJsonFile))
                    {
                        File.Delete(tempMetadataJsonFile);
                    }

                    if (File.Exists(tempIntegrityFile))
                    {
                        File.Delete(tempIntegrityFile);
                    }
                }
            }
        }

        return result;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yields at once so the synchronous start of this method does not hold up host startup.
        await Task.Yield();

        // Wait for bootup to complete before processing anything
        var canRun = await _bootupState.WaitAsync(stoppingToken);
        // A false result ends the service without enabling the watcher, so no file events are ever
        // processed.
        if (!canRun) return;

        // The order below matters: files are initialized before the first processing pass, and
        // events are enabled only afterwards, so the service's own writes do not trigger a
        // debounce cycle.
        _logger.LogInformation("ProductsMetadataFileWatcherService started, monitoring folder: {path}", _packagesFolderPath);

        // If the metadata file doesn't exist, copy from _embededMetadata to the external dir
        InitializeMetadataFiles();

        // Process existing packages on startup
        ProcessProductsData();
        // Enable the file watcher
        _fileWatcher.EnableRaisingEvents = true;
    }

    private void InitializeMetadataFiles()
    {
        var jsonPath = Path.Combine(_packagesFolderPath, "ProductsMetadata.json");
        // The integrity path is derived from the JSON path, so both files sit side by side in the
        // packages folder.
        var integrityPath = IntegrityHelper.GetIntegrityFilePath(jsonPath);

        // Initialize only when at least one of the files is missing — a truly fresh install.
        // An existing (possibly downloaded) file that is merely outdated or unsupported should
        // keep serving while a newer one is downloaded in the background.
        if (!File.Exists(jsonPath) || !File.Exists(integrityPath))
        {
            // With no embedded copy, nothing is written, and the next processing pass finds the
            // file missing and returns.
            if (_embededMetadata?.Metadata != null)
            {
                _logger.LogInformation(
                    "Initializing {jsonFile} from embedded metadata (version {version}).",
                    jsonPath,
                    _embededMetadata.Metadata.ContentVersion);
                // JSON and integrity are written together from the same embedded pair so they
                // match for the integrity check in ProcessProductsData.
                File.WriteAllText(jsonPath, _embededMetadata.MetadataJson);
                File.WriteAllText(integrityPath, _embededMetadata.Integrity);
            }
            else
            {
                _logger.LogError("No embedded {jsonFile} metadata found. Skipping initialization.", jsonPath);
            }

            return;
        }

        // The existing JSON is parsed here without an integrity check; ProcessProductsData checks
        // integrity afterwards.
        var existingMetadataJson = File.ReadAllText(jsonPath);
        var existingMetadata = ProductsMetadata.Deserialize(existingMetadataJson);

        // Unparseable content is left on disk untouched; processing then fails on it and nothing
        // is broadcast.
        if (existingMetadata == null)
        {
            _logger.LogError("Existing {jsonFile} contains invalid metadata. Skipping initialization.", jsonPath);
            return;
        }

        _logger.LogInformation(
            "Existing {jsonFile} version {contentVersion}, schema {schemaVersion}, supported schema {supportedSchemaVersion}.",
            jsonPath,
            existingMetadata.ContentVersion,
            existingMetadata.SchemaVersion,
            ProductsMetadata.SupportedSchemaVersion);

        // An unsupported schema is replaced only when an embedded copy exists; otherwise the file
        // stays and ProcessProductsData skips it.
        if (!existingMetadata.IsSchemaSupported())
        {
            _logger.LogWarning(
                "Schema version {schemaVersion} is not supported (supported: {supportedVersion}). Replacing with embedded metadata.",
                existingMetadata.SchemaVersion,
                ProductsMetadata.SupportedSchemaVersion);
            if (_embededMetadata?.Metadata != null)
            {
                File.WriteAllText(jsonPath, _embededMetadata.MetadataJson);
                File.WriteAllText(integrityPath, _embededMetadata.Integrity);
            }

            return;
        }

        if (_embededMetadata == null)
        {
            _logger.LogWarning("No embedded ProductsData.json metadata found. Keeping existing file.");
            return;
        }

        // Example: embedded 2.1 over existing 2.0 replaces the file; embedded 1.9 under existing
        // 2.0 keeps it; equal versions fall through to the debug log with no write.
        if (_embededMetadata.Metadata?.ContentVersion > existingMetadata.ContentVersion)
        {
            _logger.LogInformation(
                "Embedded version {embeddedVersion} (schema {embeddedSchemaVersion}) is newer than existing version {existingVersion} (schema {existingSchemaVersion}). Replacing existing file.",
                _embededMetadata.Metadata.ContentVersion,
                _embededMetadata.Metadata.SchemaVersion,
                existingMetadata.ContentVersion,
                existingMetadata.SchemaVersion);
            File.WriteAllText(jsonPath, _embededMetadata.MetadataJson);
            File.WriteAllText(integrityPath, _embededMetadata.Integrity);
            return;
        }

        if (_embededMetadata.Metadata?.ContentVersion < existingMetadata.ContentVersion)
        {
            _logger.LogInformation(
                "Existing version {existingVersion} (schema {existingSchemaVersion}) is newer than embedded version {embeddedVersion} (schema {embeddedSchemaVersion}). Keeping existing file.",
                existingMetadata.ContentVersion,
                existingMetadata.SchemaVersion,
                _embededMetadata.Metadata?.ContentVersion,
                _embededMetadata.Metadata?.SchemaVersion);
            return;
        }

        _logger.LogDebug(
            "Existing version {existingVersion} (schema {existingSchemaVersion}) is the same as embedded version {embeddedVersion} (schema {embeddedSchemaVersion}). No action taken.",
            existingMetadata.ContentVersion,
            existingMetadata.SchemaVersion,
            _embededMetadata.Metadata?.ContentVersion,
            _embededMetadata.Metadata?.SchemaVersion);
    }

    /// <summary>
    /// The state parameter exists to match the timer callback signature; the method is also called
    /// directly from ExecuteAsync.
    /// </summary>
    private void ProcessProductsData(object? state = null)
    {
        // Claim the single processing slot; a call that finds a run in progress only requests a
        // retry and returns.
        lock (_processingStateLock)
        {
            if (_isProcessing)
            {
                _processingRetryRequested = true;
                return;
            }

            _isProcessing = true;
            _processingRetryRequested = false;
            // Flags are cleared at the start of a run, so events that arrive during the run are
            // recorded fresh and can trigger a rerun in the finally block.
            _fileMetadataJsonChanged = false;
            _fileMetadataIntegrityChanged = false;
        }

        try
        {
            var jsonPath = Path.Combine(_packagesFolderPath, "ProductsMetadata.json");

            // Early returns inside the try still pass through the finally block, which releases
            // the processing slot.
            if (!File.Exists(jsonPath))
            {
                _logger.LogWarning("ProductsData.json does not exist at: {path}", jsonPath);
                return;
            }

            var integrityFilePath = IntegrityHelper.GetIntegrityFilePath(jsonPath);
            if (!File.Exists(integrityFilePath))
            {
                _logger.LogError("Integrity file for ProductsData.json does not exist at: {path}", integrityFilePath);
                return;
            }

            // The integrity text is read first and then used both to check the JSON and as the key
            // compared against _lastProcessedIntegrity.
            var integrityContent = File.ReadAllText(integrityFilePath);

            bool isValid = IntegrityHelper.CheckFileIntegrity(jsonPath, integrityContent, _logger);

            if (!isValid)
            {
                _logger.LogError("Integrity validation failed for {filePath}/{integrityFilePath}. No notification sent.", jsonPath, integrityFilePath);
                return;
            }

            // The JSON file is read separately from the integrity check above.
            var jsonContent = File.ReadAllText(jsonPath);
            var productsMetadata = ProductsMetadata.Deserialize(jsonContent);

            if (productsMetadata != null)
            {
                if (!productsMetadata.IsSchemaSupported())
                {
                    _logger.LogError(
                        "Unsupported schema version {schemaVersion} in {jsonFilePath}. Supported version is {supportedVersion}. Skipping update.",
                        productsMetadata.SchemaVersion,
                        jsonPath,
                        ProductsMetadata.SupportedSchemaVersion);
                    return;
                }

                var newVersion = productsMetadata.ContentVersion;

                // Determine whether this is genuinely new content. The integrity hash covers the metadata
                // file's bytes, so an identical hash means the semantic content (manifests, descriptions,
                // releaseTime) is unchanged — skip processing rather than against a differing-version file.
                if (string.Equals(integrityContent, _lastProcessedIntegrity, StringComparison.Ordinal))
                {
                    _logger.LogInformation(
                        "Skipping {jsonFilePath}: content (version {version}) is unchanged since the last processed revision.",
                        jsonPath,
                        newVersion);
                    return;
                }

                var isInitialProcessing = _lastProcessedIntegrity == null;
                if (isInitialProcessing)
                {
                    _logger.LogInformation(
                        "Initial processing of {jsonFilePath} with content version {version}.",
                        jsonPath,
                        newVersion);
                }
                else if (newVersion > _lastMetadataVersion)
                {
                    // Example: last processed 1.4 and new 1.5 log as an update; new 1.3 with a
                    // different integrity text logs as a change and is still fully processed.
                    _logger.LogInformation(
                        "Processing {jsonFilePath}: content version updated from {lastVersion} to {version}.",
                        jsonPath,
                        _lastMetadataVersion,
                        newVersion);
                }
                else
                {
                    _logger.LogInformation(
                        "Processing {jsonFilePath}: content changed (version {version}; previously processed version was {lastVersion}).",
                        jsonPath,
                        newVersion,
                        _lastMetadataVersion);
                }

                // The metadata cache is rebuilt before products are updated from the new metadata.
                _productsManager.RecreateMetadataCache();

                // Track the version for logging.
                _lastMetadataVersion = newVersion;
                // Recorded before UpdateProducts, so if that call throws, this revision still
                // counts as processed and an identical later run is skipped.
                _lastProcessedIntegrity = integrityContent;

                // Products are updated first, then every connected agent is told that metadata
                // changed.
                _productsManager.UpdateProducts(productsMetadata);

                // Notify connected clients that metadata has been updated
                _agentsHubContext.Clients.All.OnMetadataUpdateRequested();

                // On the initial load the package scan (and thus product detection) has not run yet,
                // so the availability state would be computed against credentials only and read
                // MissingNetwork for every product. Defer the client site notification until the
                // package scan completes; LocalPackagesService re-broadcasts once products are detected.
                if (isInitialProcessing)
                {
                    _logger.LogInformation("Deferring initial client product notification until the package scan completes.");
                }
                else
                {
                    // Get all sites from Database to re-compute available products using the new metadata
                    var allSitesFromDb = _dbServiceSites.FindAllSitesAsync().GetAwaiter().GetResult();

                    // Use the background queue to avoid blocking this event handler
                    if (allSitesFromDb.Count > 0)
                    {
                        // The site lookup above blocks this thread until the database call
                        // finishes; when it returns no sites, nothing is queued.
                        _productsManager.QueueSitesUpdate(allSitesFromDb);
                        _logger.LogInformation("Queued {count} sites for client notification after metadata update.", allSitesFromDb.Count);
                    }
                }
            }
            else
            {
                _logger.LogWarning("ProductsData.json is invalid. No notification sent.");
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged; the exception is not rethrown, and the finally block
            // still frees the processing slot.
            _logger.LogError("Failed to process ProductsData.json: {message}", ex.Message);
        }
        finally
        {
            // Rerun when a call overlapped this run, or when both file events arrived again during
            // it; an event for only one file sets no rerun and waits for the other.
            bool shouldRetryProcessing;
            lock (_processingStateLock)
            {
                _isProcessing = false;
                shouldRetryProcessing = _processingRetryRequested ||
                                        (_fileMetadataJsonChanged && _fileMetadataIntegrityChanged);
                _processingRetryRequested = false;
            }

            if (shouldRetryProcessing)
            {
                _logger.LogInformation("Changes were detected while processing ProductsData.json. Scheduling another debounce cycle.");
                // Reprocessing goes through the same 500 ms debounce as file events instead of
                // running again at once.
                _debounceTimer.Change(DEBOUNCE_INTERVAL, Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// The watcher filter also matches other names that start with the metadata file name; names
    /// are matched exactly here so only the two tracked files count.
    /// </summary>
    private void OnFileCreatedOrChanged(object sender, FileSystemEventArgs e)
    {
        // Check which file has changed
        var fileName = e.Name;
 
        bool isMetadataFile = string.Equals(fileName, _metadataFileName, StringComparison.OrdinalIgnoreCase);
        bool isIntegrityFile = string.Equals(fileName, _integrityFileName, StringComparison.OrdinalIgnoreCase);

        if (!isMetadataFile && !isIntegrityFile)
        {
            _logger.LogDebug("Detected change in unrelated file: {path}. Ignoring.", e.FullPath);
            return;
        }

        bool isFirstMetadataChange = false;
        bool isFirstIntegrityChange = false;
        
        bool bothFilesChanged;
        bool takeActionNow;
        bool metadataIntegrityChanged;
        bool metadataJsonChanged;

        lock (_processingStateLock)
        {
            // True when both flags were already set before this event; used only so the proceeding
            // message is logged once per pair.
            bool wasAlreadySeen = _fileMetadataJsonChanged && _fileMetadataIntegrityChanged;

            if (isMetadataFile)
            {
                // A first-change flag is true only for the event that moves its file flag from
                // false to true, so each detection message is logged once per cycle.
                isFirstMetadataChange = !_fileMetadataJsonChanged;
                _fileMetadataJsonChanged = true;
            }
            if (isIntegrityFile)
            {
                isFirstIntegrityChange = !_fileMetadataIntegrityChanged;
                _fileMetadataIntegrityChanged = true;
            }
            metadataJsonChanged = _fileMetadataJsonChanged;
            metadataIntegrityChanged = _fileMetadataIntegrityChanged;
            
            bothFilesChanged = metadataJsonChanged && metadataIntegrityChanged;
            // Example: the JSON event alone sets one flag and waits; the next integrity event sets
            // both, logs once and starts the debounce; any further events only restart the timer.
            takeActionNow = !wasAlreadySeen && bothFilesChanged;
        }

        if (isFirstMetadataChange)
        {
            _logger.LogInformation("Detected change in ProductsData.json file: {path}", e.FullPath);
        }

        if (isFirstIntegrityChange)
        {
            _logger.LogInformation("Detected change in integrity file for ProductsData.json: {path}", e.FullPath);
        }

        if (bothFilesChanged)
        {
            if (takeActionNow)
            {
                _logger.LogInformation("Both ProductsData.json and its integrity file have changed. Proceeding with processing.");
            }

            // Restart a single debounce window for every metadata file event. Do not reset the
            // fileMetadataJsonChanged and fileMetadataIntegrityChanged flags here - otherwise a second
            // timer callback can run again with no change events and can no-op without broadcasting.
            _debounceTimer.Change(DEBOUNCE_INTERVAL, Timeout.Infinite);
        }
        else if (isFirstMetadataChange || isFirstIntegrityChange)
        {
            // Logged only on the first event for a file, so repeated events for the same file
            // before its partner arrives stay quiet.
            _logger.LogDebug("Waiting for both ProductsData.json and its integrity file to change before processing. Current state - JSON changed: {jsonChanged}, Integrity changed: {integrityChanged}", 
                metadataJsonChanged, metadataIntegrityChanged);
        }
    }

    private void OnFileRenamed(object sender, RenamedEventArgs e)
    {
        // RenamedEventArgs derives from FileSystemEventArgs and its Name is the new name, so a
        // file renamed into place counts as a change to that file.
        OnFileCreatedOrChanged(sender, e);
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        // The error event usually means the watcher buffer overflowed, so individual file events
        // may be missing.
        var exception = e.GetException();
        _logger.LogError(
            exception,
            "[Watcher] FileSystemWatcher reported an error for {path}. Change events may have been lost; re-arming the watcher and forcing a metadata re-scan.",
            _packagesFolderPath);

        // The OS buffer overflowed (or a similar error occurred), so events have been lost. Re-arm the watcher and
        // force a metadata re-scan so the server does not get stuck serving stale product metadata.
        try
        {
            // Turning events off and on restarts watching; a failure here is logged and the forced
            // re-scan below still happens.
            _fileWatcher.EnableRaisingEvents = false;
            _fileWatcher.EnableRaisingEvents = true;
        }
        catch (Exception rearmEx)
        {
            _logger.LogError(rearmEx, "[Watcher] Failed to re-arm the FileSystemWatcher after an error.");
        }

        // Mark both files as changed so the next (debounced) processing cycle always runs.
        lock (_processingStateLock)
        {
            _fileMetadataJsonChanged = true;
            _fileMetadataIntegrityChanged = true;
        }

        // Always schedules a run, even if the re-arm above failed.
        _debounceTimer.Change(DEBOUNCE_INTERVAL, Timeout.Infinite);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        // Events are disabled before disposal so no new debounce is scheduled while the timer is
        // torn down.
        _fileWatcher.EnableRaisingEvents = false;
        _fileWatcher.Dispose();
        _debounceTimer.Dispose();
        _logger.LogInformation("ProductsMetadataFileWatcherService stopped.");
        // Base StopAsync handles cancelling ExecuteAsync after the watcher and timer are released.
        return base.StopAsync(cancellationToken);
    }
}
