/*
 * Runs a background loop that periodically asks the online packages manager to check for updates,
 * passing the products manager's package infos. Before looping it waits for product metadata to
 * load, and waits up to 60 seconds for the local package scan to signal readiness. It then polls
 * every 5 seconds until stopped. An options-change callback replaces the local options copy and
 * sets a flag under a shared lock when the interval or the enabled switch changes, so the next
 * poll checks at once.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.LocalService.Packages;
using VideoOS.Installation.Manager.LocalService.ProductManager;

namespace VideoOS.Installation.Manager.LocalService;

internal class OnlinePackagesService : BackgroundService
{
    /// <summary>
    /// Static, so every instance shares one lock; it guards the settingsChanged flag, which the
    /// options callback sets and the polling loop reads and clears.
    /// </summary>
    private static readonly object _lockSettings = new();

    private readonly IOnlinePackagesManager _onlinePackagesManager;
    private readonly IProductsManager _productsManager;
    private readonly IOptionsMonitor<ServerOptions> _serverOptions;

    private readonly ILogger _logger;

    public OnlinePackagesService(
        ILoggerFactory logger,
        IOnlinePackagesManager onlinePackagesManager,
        IProductsManager productsManager,
        IOptionsMonitor<ServerOptions> serverOptions)
    {
        this._onlinePackagesManager = onlinePackagesManager;
        this._productsManager = productsManager;
        this._serverOptions = serverOptions;
        _logger = logger.CreateLogger<OnlinePackagesService>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Online packages service is starting.");

        stoppingToken.Register(() => _logger.LogInformation("Online packages service is stopping."));

        var timeToCheckForOnlineUpdates = DateTime.UtcNow;
        ServerOptions serverOptionsCopy = _serverOptions.CurrentValue;
        var settingsChanged = false;
        var disposeOptionsMonitor = _serverOptions.OnChange(options =>
        {
            // The old values are read before the copy is replaced so the comparison sees the
            // previous settings. For example, an interval change from 60 to 30 sets the flag,
            // while a change to any other option does not.
            var oldInterval = serverOptionsCopy.PackagesOnlineCheckInterval;
            var oldEnabled = serverOptionsCopy.PackagesOnlineCheckEnabled;

            serverOptionsCopy = options;
            lock (_lockSettings)
            {
                if (serverOptionsCopy.PackagesOnlineCheckInterval != oldInterval)
                {
                    settingsChanged = true;
                }
                if (serverOptionsCopy.PackagesOnlineCheckEnabled != oldEnabled)
                {
                    settingsChanged = true;
                }
            }
        });

        if (!serverOptionsCopy.PackagesOnlineCheckEnabled)
        {
            _logger.LogInformation("Checking for online updates is disabled.");
        }

        // Wait for products manager to finish loading
        await _productsManager.MetadataLoaded.WaitAsync(stoppingToken);

        // Wait for the local scan to have produced its first results.
        var localScanReady = await SynchronizationHelper.WaitForServiceReadyAsync<LocalPackagesService>(
            stoppingToken,
            TimeSpan.FromSeconds(60));
        // A timeout is only logged and the loop still starts, so online checks may run before
        // local packages are known.
        if (!localScanReady)
        {
            _logger.LogWarning("Local package scan did not signal readiness within the expected time. Proceeding with online update checks in a degraded mode.");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            var triggerUpdateCheck = false;
            lock (_lockSettings)
            {
                // Reading and clearing the flag in one locked step keeps a change signalled
                // between them from being lost. Example: with interval 60 and the last check at
                // 10:00, a poll at 10:30 triggers only if settings changed, and any poll from
                // 11:00 on triggers. While checking is disabled nothing triggers, but the flag is
                // still cleared.
                triggerUpdateCheck = (DateTime.UtcNow >= timeToCheckForOnlineUpdates || settingsChanged) && serverOptionsCopy.PackagesOnlineCheckEnabled;
                settingsChanged = false;
            }
            if (triggerUpdateCheck)
            {
                // When a check is already running, no new one starts, but the next check time is
                // still pushed a full interval ahead.
                if (!_onlinePackagesManager.PendingUpdatesCheck)
                {
                    _logger.LogInformation("Checking for online updates has started");

                    await _onlinePackagesManager.CheckForUpdates(stoppingToken, true, _productsManager.GetBlobPackageInfos());

                    _logger.LogInformation("Checking for online updates has finished");
                }

                // Calculate the next check time
                timeToCheckForOnlineUpdates = DateTime.UtcNow.AddMinutes(serverOptionsCopy.PackagesOnlineCheckInterval);
            }

            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }

        disposeOptionsMonitor?.Dispose();

        _logger.LogInformation("Online packages service has stopped.");
    }
}
