/*
 * Runs as a hosted background service that keeps a local package folder watched and scanned. At
 * startup it makes sure the configured folder exists, starts the folder watcher, waits up to 30
 * seconds for product metadata, scans all files, signals readiness and queues all sites from a
 * fresh database read for the products manager. After that it checks once a second whether an
 * options change moved the packages path; if so, it rebuilds the watcher on the new path, rescans
 * and pushes all sites to every SignalR client. The options callback and the loop share the
 * serverOptions local and the optionsChanged flag.
 */
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService;

class LocalPackagesService : BackgroundService
{
    private readonly ILogger _logger;
    private readonly IPackageFolderManager _localPackageManager;
    private readonly IOptionsMonitor<ServerOptions> _serverOptions;
    private readonly IHubContext<SitesHub, ISitesHub> _sitesHubContext;
    private readonly IDatabaseServiceSites _dbServiceSites;
    private readonly ProductManager.IProductsManager _productsManager;

    public LocalPackagesService(ILoggerFactory logger, IPackageFolderManager localPackageManager, IOptionsMonitor<ServerOptions> serverOptions,
        IHubContext<SitesHub, ISitesHub> sitesHubContext, IDatabaseServiceSites dbServiceSites, ProductManager.IProductsManager productsManager)
    {
        _logger = logger.CreateLogger<LocalPackagesService>();
        _localPackageManager = localPackageManager;
        _serverOptions = serverOptions;
        _sitesHubContext = sitesHubContext;
        _dbServiceSites = dbServiceSites;
        _productsManager = productsManager;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Local packages service is starting.");

        stoppingToken.Register(() => _logger.LogInformation("Local packages service is stopping."));
        ServerOptions serverOptions = _serverOptions.CurrentValue;
        if (!Directory.Exists(serverOptions.PackagesLocalPath))
        {
            Directory.CreateDirectory(serverOptions.PackagesLocalPath);
        }

        bool optionsChanged = false;
        // The callback saves the old path before replacing serverOptions, so only a path change
        // sets the flag; for example, "C:\A" to "C:\B" triggers a rescan, while other setting
        // changes just swap in the new options.
        var disposeOptionsMonitor = _serverOptions.OnChange(options =>
        {
            var packagesLocalPath = serverOptions.PackagesLocalPath;
            serverOptions = options;
            if (serverOptions.PackagesLocalPath != packagesLocalPath)
            {
                optionsChanged = true;
            }
        });

        _localPackageManager.InitializeWatcher(serverOptions.PackagesLocalPath);

        // Wait for product metadata to be loaded before processing packages.
        // Uses a 30-second timeout as a safety net: if the metadata is not loaded in time,
        // the scan proceeds anyway.
        try
        {
            // A timeout raises TimeoutException, which is caught below; cancellation raises
            // OperationCanceledException instead, which is not caught here and ends ExecuteAsync.
            await _productsManager.MetadataLoaded.WaitAsync(TimeSpan.FromSeconds(30), stoppingToken);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("Product metadata was not loaded within the expected time. Proceeding with package scan.");
        }

        await _localPackageManager.ScanAllFiles(stoppingToken);

        // Readiness is signalled only after the first full scan has finished.
        SynchronizationHelper.SignalServiceReady<LocalPackagesService>();

        // Send all sites to the ProductsManager with a fresh DB snapshot taken after the scan.
        var sitesSnapshot = await _dbServiceSites.FindAllSitesAsync();
        _productsManager.QueueSitesUpdate(sitesSnapshot);

        _logger.LogInformation("Queued {count} sites for the initial product notification after the package scan completed.", sitesSnapshot.Count);

        while (!stoppingToken.IsCancellationRequested)
        {
            if (optionsChanged)
            {
                // The flag is cleared before rescanning, so a path change that arrives during the
                // scan sets it again and causes another pass on the next tick.
                optionsChanged = false;
                _localPackageManager.InitializeWatcher(serverOptions.PackagesLocalPath);
                await _localPackageManager.ScanAllFiles(stoppingToken);

                _logger.LogInformation("Notify clients for updated sites after scanning all packages.");
                await _sitesHubContext.Clients.All.OnGetUpdatedSites(await _dbServiceSites.FindAllSitesAsync());
            }
            // If stoppingToken is cancelled during this delay, OperationCanceledException is
            // thrown out of ExecuteAsync.
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
        }

        disposeOptionsMonitor?.Dispose();
        _logger.LogInformation("Local packages service has stopped.");
    }
}
