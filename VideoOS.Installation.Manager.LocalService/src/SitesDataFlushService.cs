using Microsoft.AspNetCore.SignalR;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService;

/// <summary>
/// Background service that periodically flushes the DataStore's ConfigDirtySites and
/// HeartbeatDirtySites dictionaries to the database:
/// - ConfigDirtySites  → flushed every second and broadcast to all connected workstations via OnConfigurationUpdated
/// - HeartbeatDirtySites → flushed once a minute without a broadcast
/// </summary>
public class SitesDataFlushService : BackgroundService
{
    private readonly DataStore _dataStore;
    private readonly IDatabaseServiceSites _dbServiceSites;
    private readonly IHubContext<SitesHub, ISitesHub> _sitesHubContext;
    private readonly DualBufferDatabase _bufferedDatabase;
    private readonly ILogger<SitesDataFlushService> _logger;

    public SitesDataFlushService(
        DataStore dataStore,
        IDatabaseServiceSites dbServiceSites,
        IHubContext<SitesHub, ISitesHub> sitesHubContext,
        DualBufferDatabase bufferedDatabase,
        ILogger<SitesDataFlushService> logger)
    {
        _dataStore = dataStore;
        _dbServiceSites = dbServiceSites;
        _sitesHubContext = sitesHubContext;
        _bufferedDatabase = bufferedDatabase;
        _logger = logger;
    }

    /// <summary>
    /// Config changes are flushed every second; heartbeat data is flushed once a minute to keep
    /// database writes down.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var heartbeatFlushInterval = TimeSpan.FromMinutes(1);
        var lastHeartbeatFlush = DateTime.UtcNow;

        while (!stoppingToken.IsCancellationRequested)
        {
            // --- Flush config-dirty sites (product data changed) ---
            var configDirtySites = _dataStore.FlushConfigDirtySites(_dbServiceSites, _logger);
            if (configDirtySites.Count > 0)
            {
                _logger.LogDebug("Flushed {Count} config dirty site(s) to the database.", configDirtySites.Count);
                // Clients are told only when something was flushed; an empty flush sends nothing.
                await _sitesHubContext.Clients.All.OnConfigurationUpdated(configDirtySites);
            }

            // --- Flush heartbeat-dirty sites (liveness only) ---
            if (DateTime.UtcNow - lastHeartbeatFlush >= heartbeatFlushInterval)
            {
                var heartbeatDirtySites = _dataStore.FlushHeartbeatDirtySites(_dbServiceSites, _logger);
                _logger.LogDebug("Flushed {Count} heartbeat dirty site(s) to the database.", heartbeatDirtySites.Count);

                lastHeartbeatFlush = DateTime.UtcNow;
            }

            // If Delay throws on shutdown, pending config and heartbeat changes are not flushed by
            // this loop.
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base stop cancels the loop and waits for it; the remaining dirty sites are then
        // flushed and buffered data is written to disk, so it is persisted after the loop ends.
        await base.StopAsync(cancellationToken);
        _dataStore.FlushConfigDirtySites(_dbServiceSites, _logger);
        _dataStore.FlushHeartbeatDirtySites(_dbServiceSites, _logger);
        _bufferedDatabase.FlushToDisk();
    }
}
