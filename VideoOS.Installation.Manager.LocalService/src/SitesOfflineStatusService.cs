/*
 * Runs as a hosted background loop that marks sites as not responding once they stop reporting,
 * and fails in-progress tasks on hosts that have no agent connection. The loop wakes every second
 * and runs a pass every 30 seconds, or at once when the offline timeout setting changes. A pass is
 * skipped while a download task is active. Disconnect handling is also exposed as the
 * IAgentDisconnectHandler method. It updates tasks, operation progress, the in-memory data store,
 * SignalR clients and the products manager.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.LocalService.HostedServices;
using VideoOS.Installation.Manager.LocalService.ProductManager;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService;

internal class SitesOfflineStatusService : BackgroundService, IAgentDisconnectHandler
{
    private readonly ILogger _logger;
    /// <summary>
    /// A newline followed by a tab; it prefixes each host name when a log line lists several sites.
    /// </summary>
    private readonly string _indentationChars;

    private readonly IOptionsMonitor<ServerOptions> _serverOptions;
    private readonly IDatabaseServiceSites _dbServiceSites;
    private readonly ITaskList _tasks;
    private readonly DataStore _dataStore;
    private readonly IHubContext<SitesHub, ISitesHub> _sitesHubContext;
    private readonly IProductsManager _productsManager;
    private readonly IInstallOperationProgressService _operationProgressService;

    public SitesOfflineStatusService(
        ILogger<SitesOfflineStatusService> logger,
        IOptionsMonitor<ServerOptions> serverOptions,
        IDatabaseServiceSites dbServiceSites,
        ITaskList tasks,
        DataStore dataStore,
        IHubContext<SitesHub, ISitesHub> sitesHubContext,
        IProductsManager productsManager,
        IInstallOperationProgressService operationProgressService)
    {
        _serverOptions = serverOptions;
        _dbServiceSites = dbServiceSites;
        _tasks = tasks;
        _dataStore = dataStore;
        _sitesHubContext = sitesHubContext;
        _productsManager = productsManager;
        _operationProgressService = operationProgressService;

        _logger = logger;
        _indentationChars = Environment.NewLine + "\t";
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Sites up-to_date service is starting.");
        stoppingToken.Register(() => _logger.LogInformation("Sites up-to_date service is stopping."));

        // The first pass runs 30 seconds after start.
        var timeToUpdateSitesInfo = DateTime.UtcNow.AddSeconds(30);

        var currentServerOptions = _serverOptions.CurrentValue;
        var settingsChanged = false;
        // These captured locals are shared with the loop. The callback replaces
        // currentServerOptions on any change but sets settingsChanged only when
        // OfflineTimeoutInterval differs. For example, a change from 60 to 120 forces an immediate
        // pass, while other edits wait for the regular tick.
        IDisposable disposeOptionsMonitor = _serverOptions.OnChange(options =>
        {
            var oldOfflineTimeoutInterval = currentServerOptions.OfflineTimeoutInterval;
            currentServerOptions = options;
            if (currentServerOptions.OfflineTimeoutInterval != oldOfflineTimeoutInterval)
            {
                settingsChanged = true;
            }
        });

        while (!stoppingToken.IsCancellationRequested)
        {
            var utcNow = DateTime.UtcNow;

            if (utcNow >= timeToUpdateSitesInfo || settingsChanged)
            {
                settingsChanged = false;
                // The next due time advances from the previous one, not from now. Starting at T,
                // with a due time of T+30, a settings change at T+10 runs a pass early and moves
                // the due time to T+60.
                timeToUpdateSitesInfo = timeToUpdateSitesInfo.AddSeconds(30);
                // While a download is active, the whole pass is skipped, including the connection
                // check below, and nothing runs until the next due time.
                if (!_tasks.HasActiveDownloadTask())
                {
                    await UpdateOfflineSitesStatus(currentServerOptions.OfflineTimeoutInterval, utcNow);
                }
            }

            // This one-second sleep bounds how quickly a due time or a settings change is acted
            // on.
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
        }

        disposeOptionsMonitor?.Dispose();

        _logger.LogInformation("Sites up-to-date service has stopped.");
    }

    private async Task UpdateOfflineSitesStatus(int timeoutInterval, DateTime utcNow)
    {
        var allSites = await _dbServiceSites.FindAllSitesAsync();

        // The comparison is strictly greater than. With a 60-second interval, a site last reported
        // 60 s ago is left alone and one reported 61 s ago is selected.
        var allSitesThatAreNotReported = allSites.Where(s => (utcNow - s.LastReportedTime).TotalSeconds > timeoutInterval).ToList();
        var allSitesThatAreOffline = allSitesThatAreNotReported.Where(s => s.Status == HostStatus.NotResponding).ToList();
        // Sites past the timeout that are not yet NotResponding. Only these get a status change;
        // sites that are already offline are just logged again.
        var newlyOfflineSites = allSitesThatAreNotReported.Except(allSitesThatAreOffline).ToList();

        if (allSitesThatAreOffline.Count > 0)
        {
            // A single host is logged inline; several hosts go each on its own indented line.
            var forLog = allSitesThatAreOffline.Count == 1
                ? allSitesThatAreOffline[0].Hostname
                : _indentationChars + string.Join(_indentationChars, allSitesThatAreOffline.Select(s => s.Hostname));
            _logger.LogInformation("Sites [{notRespondingCount}/{allSitesCount}] are still not responding: {sitesData}", allSitesThatAreOffline.Count, allSites.Count, forLog);
        }
        if (newlyOfflineSites.Count > 0)
        {
            var forLog = newlyOfflineSites.Count == 1
                ? newlyOfflineSites[0].Hostname + " last reported (UTC) - " + newlyOfflineSites[0].LastReportedTime.ToString("yyyy-MM-dd HH:mm:ss")
                : _indentationChars + string.Join(_indentationChars, newlyOfflineSites.Select(s => $"{s.Hostname} last reported (UTC) - {s.LastReportedTime:yyyy-MM-dd HH:mm:ss}"));
            _logger.LogInformation("Sites [{newlyNotRespondingSitesCount}/{allSitesCount}] are not responding: {sitesData}", newlyOfflineSites.Count, allSites.Count, forLog);

            foreach (var site in newlyOfflineSites)
            {
                _dataStore.UpdateSiteStatus(site.Id, HostStatus.NotResponding);
            }
        }

        // Reboot tasks and tasks without properties are left out, and host names are de-duplicated
        // ignoring case, so each host is checked once.
        var hostNamesWithActiveTasks = _tasks.FindStarted()
            .Where(t => t.TaskProperties != null && t.TaskProperties.TaskType != TaskType.Reboot)
            .Select(t => t.TaskProperties.HostName)
            .Distinct(StringComparer.InvariantCultureIgnoreCase);

        foreach (string hostName in hostNamesWithActiveTasks)
        {
            // A null or empty result from CheckConnection is treated as having no SignalR
            // connection.
            if (string.IsNullOrEmpty(AgentsCommunicator.CheckConnection(hostName)))
            {
                _logger.LogWarning("Host {hostname} has active tasks but no SignalR connection. Failing tasks.", hostName);
                await HandleAgentDisconnectAsync(hostName);
            }
        }
    }

    public async Task HandleAgentDisconnectAsync(string hostName)
    {
        // The started tasks are materialized once, so the filters below and the reboot check all
        // work on the same snapshot.
        var startedTasks = _tasks.FindStartedOnHost(hostName).ToList();
        List<TaskBase> nonRebootTasks = startedTasks.Where(t => t.TaskProperties != null && t.TaskProperties.TaskType != TaskType.Reboot).ToList();
        var hasRebootTask = startedTasks.Any(t => t.TaskProperties?.TaskType == TaskType.Reboot);

        // Fail non-reboot tasks
        foreach (var task in nonRebootTasks)
        {
            if (task.TaskProperties != null)
            {
                // The error is set before completion is raised, so it is already in place when
                // completion fires.
                task.SetError("Agent shut down while task was in progress.", TaskErrorType.Unknown);
                _logger.LogWarning("Task {taskId} ({taskType}) completed with error due to agent disconnect. Host: {hostname}",
                    task.TaskProperties.Id, task.TaskProperties.TaskType, hostName);
                task.InvokeTaskCompleted();
            }
        }

        // Publish failure for the install operations of the failed tasks
        var affectedOperationIds = nonRebootTasks.Select(t => t.TaskProperties?.OperationId).Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToList();
        // Operation ids come from the failed tasks, with empty ones dropped and duplicates merged
        // by ordinal comparison. For example, three tasks in operation A and one in B give two
        // publishes.
        foreach (var operationId in affectedOperationIds)
        {
            await _operationProgressService.PublishImmediatelyAsync(operationId);
        }

        // The return value is ignored; siteInfo stays null when no site has this host name.
        _dataStore.TryGetSiteByHostname(hostName, out var siteInfo);

        // With failed tasks and a known site, the site and its components are marked here. If no
        // site is known, or no task failed, the host is set offline by name, but only when no
        // reboot is pending.
        if (nonRebootTasks.Count > 0 && siteInfo != null)
        {
            siteInfo.Status = HostStatus.NotResponding;

            foreach (var task in nonRebootTasks)
            {
                if (task.TaskProperties != null)
                {
                    // The first component of the task's type is set to Error; if no component
                    // matches, the components stay unchanged.
                    var productComponent = siteInfo.ProductComponents.FirstOrDefault(p => p.ComponentType == task.TaskProperties.ComponentType);
                    _logger.LogDebug("Updating component of type {componentType} to Error for task {taskId} due to agent disconnect. Host: {hostname}",
                        task.TaskProperties.ComponentType, task.TaskProperties.Id, hostName);
                    if (productComponent != null)
                    {
                        productComponent.Status = ComponentStatus.Error;
                    }
                }
            }

            // The site is marked dirty first, then pushed to every SignalR client as a one-element
            // array.
            _dataStore.MarkConfigDirty(siteInfo.Id);
            await _sitesHubContext.Clients.All.OnGetUpdatedSites([siteInfo]);
        }
        else if (!hasRebootTask)
        {
            // No reboot is pending, so the agent is set offline
            _dataStore.UpdateSiteStatus(hostName, HostStatus.NotResponding);
        }

        if (siteInfo != null)
        {
            // A found site is queued in every branch, even when only a reboot is pending.
            _productsManager.QueueSitesUpdate([siteInfo]);
        }
    }
}
