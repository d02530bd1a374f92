/*
 * Exposes an authenticated HTTP API that creates install, uninstall, download and reboot tasks in
 * a shared task list and reports on them. The install, uninstall and reboot endpoints resolve
 * their hosts from the site database and ask the task list to build a task. They then attach a
 * completion callback and ask the task list to start pending tasks up to its batch size. The
 * download endpoint calls the new task's ExecuteTask directly instead. Each endpoint then marks
 * the affected host components as Queued, or hosts as Rebooting, saves that, and pushes the
 * changed sites to every sites-hub client and to the products manager. Downloads also record prior
 * component statuses, so a failed download or a failed save can put them back.
 */
namespace VideoOS.Installation.Manager.LocalService.Controllers;

using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.LocalService.Packages;
using VideoOS.Installation.Manager.LocalService.ProductManager;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;

using Swashbuckle.AspNetCore.Annotations;

using System.Diagnostics;

/// <summary>
/// Every action requires a Bearer-authenticated caller and is routed under the controller name
/// (Tasks), so actions resolve as Tasks/newinstalltasks, Tasks/reboothost and so on.
/// </summary>
[ApiExplorerSettings(GroupName = "controllers")]
[ApiController]
[Route("[controller]")]
[Authorize(AuthenticationSchemes = "Bearer")]
[ProducesResponseType(StatusCodes.Status400BadRequest)]
public class TasksController : ControllerBase
{
    private readonly ILogger<TasksController> _logger;
    /// <summary>
    /// Shared task registry. Every endpoint creates tasks through it, then looks the new task up in
    /// AllTasks by its id to attach OnTaskCompleted or to execute it.
    /// </summary>
    private readonly ITaskList _tasks;
    private readonly IDatabaseServiceSites _dbServiceSites;
    private readonly IDatabaseServicePackages _dbServicePackages;
    private readonly IOnlinePackagesManager _onlinePackagesManager;
    private readonly IPackageFolderManager _packageFolderManager;
    /// <summary>
    /// Read through CurrentValue each time a task is created, so every new task receives the server
    /// options current at that moment.
    /// </summary>
    private readonly IOptionsMonitor<ServerOptions> _serverOptions;
    /// <summary>
    /// The packages hub is passed only to download tasks, and the agents hub to install, uninstall
    /// and reboot tasks. The sites hub is used here directly to broadcast changed sites.
    /// </summary>
    private readonly IHubContext<PackagesHub, IPackagesHub> _packagesHubContext;
    private readonly IHubContext<SitesHub, ISitesHub> _sitesHubContext;
    private readonly IHubContext<AgentsHub, IAgentsHub> _agentsHubContext;
    private readonly IProductsManager _productsManager;
    /// <summary>
    /// Supplies the ApplicationStopping token that download tasks run under, so a download is not
    /// tied to the HTTP request but does see the host shutting down.
    /// </summary>
    private readonly IHostApplicationLifetime _applicationLifetime;

    /// <summary>
    /// All dependencies come from dependency injection. Several are only forwarded to the task list
    /// when a task is created and are not used here.
    /// </summary>
    public TasksController(ILogger<TasksController> logger, ITaskList tasks, IDatabaseServiceSites dbServiceSites, IDatabaseServicePackages dbServicePackages, IOnlinePackagesManager onlinePackagesManager, IPackageFolderManager packageFolderManager, IOptionsMonitor<ServerOptions> serverOptions, IHubContext<PackagesHub, IPackagesHub> packagesHubContext, IHubContext<SitesHub, ISitesHub> sitesHubContext, IHubContext<AgentsHub, IAgentsHub> agentsHubContext, IProductsManager productsManager, IHostApplicationLifetime applicationLifetime)
    {
        _logger = logger;
        _tasks = tasks;
        _dbServiceSites = dbServiceSites;
        _dbServicePackages = dbServicePackages;
        _onlinePackagesManager = onlinePackagesManager;
        _packageFolderManager = packageFolderManager;
        _serverOptions = serverOptions;
        _packagesHubContext = packagesHubContext;
        _sitesHubContext = sitesHubContext;
        _agentsHubContext = agentsHubContext;
        _productsManager = productsManager;
        _applicationLifetime = applicationLifetime;
    }

    /// <summary>
    /// GET request to return a list of all tasks on the server
    /// </summary>
    [HttpGet]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation(Description = "GET request to return a list of all tasks on the server")]
    public ActionResult<List<TaskProperties>> Get()
    {
        // Returns the properties of every entry currently in AllTasks, with no filtering by state.
        return Ok(_tasks.AllTasks.Select(x => x.Value.TaskProperties).ToList());
    }

    /// <summary>
    /// POST request which creates new install tasks in bulk
    /// </summary>
    /// <param name="requests">List of install requests details.</param>.
    /// <param name="cancellationToken">Cancellation token.</param>.
    /// <returns>Bulk install response with details about created tasks.</returns>.
    [HttpPost("newinstalltasks")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    [SwaggerOperation(Description = "POST request which creates new install tasks in bulk")]
    public async Task<ActionResult<BulkInstallResponse>> NewInstallTasks([FromBody] List<BulkInstallRequest> requests, CancellationToken cancellationToken)
    {
        // One operation id per call ties together all tasks created by this bulk request. It is
        // copied onto each created task's properties below.
        string operationId = Guid.NewGuid().ToString();
        var response = new BulkInstallResponse { OperationId = operationId };

        // Blank host names are dropped and duplicates collapsed ignoring case. This lets the site
        // lookup below match "CAM01" and "cam01" to one site.
        var hostnames = requests.Select(r => r.HostName)
                                 .Where(h => !string.IsNullOrWhiteSpace(h))
                                 .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // All sites are loaded once and indexed by host name ignoring case, so the loop needs no
        // further site queries. Host names are expected to be unique ignoring case; otherwise
        // ToDictionary throws here and the whole call fails outside the per-request error
        // handling.
        var sites = await _dbServiceSites.FindAllSitesAsync();
        var siteInfoMap = sites
                              .Where(site => hostnames.Contains(site.Hostname, StringComparer.OrdinalIgnoreCase))
                              .ToDictionary(site => site.Hostname, StringComparer.OrdinalIgnoreCase);

        // Local packages are indexed by file name ignoring case for the metadata route. The full
        // list is kept for the fallback search by component and version.
        var packagesInDb = await _dbServicePackages.FindLocalPackagesAsync();
        var packageMap = packagesInDb.ToDictionary(p => p.FileName, StringComparer.OrdinalIgnoreCase);

        // Collects one (site, component type, Queued) entry per created task. After the loop they
        // are written together, so one database call covers the whole batch.
        var updates = new List<(SiteInfoDTO Site, ProductComponentType Type, ComponentStatus Status)>();
        var updatedSites = new HashSet<SiteInfoDTO>();

        // Each request is handled on its own. A validation failure or exception adds a message to
        // response.Errors and moves on, so one bad entry does not stop the others.
        foreach (var req in requests)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(req.HostName) || string.IsNullOrWhiteSpace(req.ComponentName) || string.IsNullOrWhiteSpace(req.Version))
                {
                    _logger.LogError("Missing required parameters for host '{host}' and component '{component}' with version '{version}'.", req.HostName, req.ComponentName, req.Version);
                    response.Errors.Add($"Missing required parameters for host '{req.HostName}' and component '{req.ComponentName}' with version '{req.Version}'.");
                    continue;
                }

                // The host must already be a known site; requests for unknown hosts get no task.
                if (!siteInfoMap.TryGetValue(req.HostName, out var site))
                {
                    _logger.LogError("Hostname not found: {hostname}", req.HostName);
                    response.Errors.Add($"Hostname '{req.HostName}' was not found in database.");
                    continue;
                }

                // Hosts that are not responding or are rebooting still get a task; only a warning
                // is logged.
                if (site.Status is HostStatus.NotResponding or HostStatus.Rebooting)
                {
                    _logger.LogWarning("Host '{host}' is currently {status}. Install task will be executed when the host is back online.", req.HostName, site.Status);
                }

                // Package resolution has two routes. If the version parses, the products manager's
                // metadata for that component and version names a file, which is looked up in the
                // local package map. If that yields nothing, the fallback below searches local
                // packages by component name, ignoring case, and by version. A parsed version is
                // compared as a version; an unparsed string such as "2024R1" is compared with the
                // package version's string form.
                bool versionParsed = Version.TryParse(req.Version, out var requestedVersion);
                PackagePropertiesDTO? package = null;
                if (versionParsed && requestedVersion != null)
                {
                    var metadata = _productsManager.GetProductData(req.ComponentName, requestedVersion);
                    if (metadata is not null)
                    {
                        packageMap.TryGetValue(metadata.FileName, out package);
                    }
                }

                package ??= packagesInDb.FirstOrDefault(p => p.ComponentName.Equals(req.ComponentName, StringComparison.OrdinalIgnoreCase) && p.Version != null &&
                                                            (versionParsed ? p.Version.Equals(requestedVersion) : p.Version.ToString().Equals(req.Version)));

                // A package without a version is rejected, because that version is stored on any
                // new component and on the task.
                if (package is null || package.Version is null)
                {
                    _logger.LogError("No valid local package found for '{component}' version '{version}' to install on host '{host}'.", req.ComponentName, req.Version, req.HostName);
                    response.Errors.Add($"No valid local package found for '{req.ComponentName}' version '{req.Version}' to install on host '{req.HostName}'.");
                    continue;
                }

                // Get or add matching component
                var component = site.ProductComponents.FirstOrDefault(c => c.DisplayName == req.ComponentName);
                // The component is matched by exact, case-sensitive display name. If the host has
                // none, a new entry with status Queued and the package's component type and
                // version is added to the site's in-memory component list. It reaches the database
                // through the batch update after the loop.
                if (component == null)
                {
                    _logger.LogDebug("Component '{component}' not found on host '{host}'. " + "Creating new component entry with type {componentType}, version: {version}.",
                                    req.ComponentName, req.HostName, package.ComponentType, package.Version);
                    component = new ProductComponentDTO
                    {
                        DisplayName = req.ComponentName,
                        ComponentType = package.ComponentType,
                        SiteInfoId = site.Id,
                        Version = package.Version,
                        Status = ComponentStatus.Queued
                    };
                    site.ProductComponents.Add(component);
                }

                // Package install parameters come first, and the caller's arguments follow after a
                // space. For example, "/quiet" and "/log=x" give "/quiet /log=x"; a null Arguments
                // leaves just a trailing space.
                string allParameters = package.InstallParameters + " " + req.Arguments;

                // Create new task

                var createdTaskProperties = _tasks.CreateNewInstallTask(site.Id, req.HostName, package.FileName, component.ComponentType, _logger, _dbServiceSites,
                           _onlinePackagesManager, _packageFolderManager, _serverOptions.CurrentValue, _agentsHubContext, package.Id, allParameters);
                // Operation id, package version and usage-data flag are set on the properties
                // object returned after creation; they are not passed to the factory.
                createdTaskProperties.OperationId = operationId;
                createdTaskProperties.PackageVersion = package.Version;
                createdTaskProperties.ShareUsageData = req.ShareUsageData;

                // The completion callback starts more pending tasks when this one finishes, so the
                // queue keeps draining up to the batch size. It uses CancellationToken.None
                // because the request token belongs to an HTTP request that may be over by then.
                // The call that follows tries to start this task, or others waiting, right away.
                var createdTask = _tasks.AllTasks[createdTaskProperties.Id];
                createdTask.OnTaskCompleted = _ => { StartPendingTasksUpToBatchSize(CancellationToken.None); };
                StartPendingTasksUpToBatchSize(cancellationToken);

                // Only created tasks reach these lists. updatedSites is a set, so it holds a site
                // object once even when several requests target the same host.
                updates.Add((site, component.ComponentType, ComponentStatus.Queued));
                updatedSites.Add(site);
                response.CreatedTaskIds.Add(createdTaskProperties.Id);
            }
            catch (Exception ex)
            {
                // The exception is logged with host and component and recorded for this request
                // only; the loop continues with the next request.
                _logger.LogError(ex, "Exception for host '{host}', component '{component}'.", req.HostName, req.ComponentName);
                response.Errors.Add($"Exception for host '{req.HostName}', component '{req.ComponentName}': {ex.Message}");
            }
        }

        // Batch update sites and notify clients
        if (updates.Count > 0)
        {
            // Saves the Queued statuses for all created tasks in one call. Only on success are the
            // changed sites broadcast to every sites-hub client and queued to the products
            // manager. On failure the created tasks stay in the list, and the failure is reported
            // in Errors.
            var updateSuccess = await _dbServiceSites.UpdateSitesAndComponentStatusesAsync(updates);
            if (updateSuccess)
            {
                _logger.LogInformation("Notify clients for {count} updated sites.", updatedSites.Count);

                await _sitesHubContext.Clients.All.OnGetUpdatedSites(updatedSites.ToList());
                _productsManager.QueueSitesUpdate(updatedSites.ToList());
            }
            else
            {
                _logger.LogError("Failed to update site info and component status in database for one or more tasks.");
                response.Errors.Add("Failed to update site info and component status in database for one or more tasks.");
            }
        }

        // A 500 is returned only when no task at all was created, even if every failure was a
        // validation error. Any partial success returns 200, with the failures listed in Errors.
        if (response.CreatedTaskIds.Count == 0)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, response);
        }

        return Ok(response);
    }

    /// <summary>
    /// POST request which creates new uninstall tasks in bulk
    /// </summary>
    /// <param name="uninstallRequests">List of uninstall requests details.</param>.
    /// <param name="cancellationToken">Cancellation token.</param>.
    /// <returns>Bulk install response with details about created tasks.</returns>.
    [HttpPost("newuninstalltasks")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    [SwaggerOperation(Description = "POST request which creates new uninstall tasks in bulk")]
    public async Task<ActionResult<BulkInstallResponse>> NewUninstallTasks([FromBody] List<Dictionary<string, string>> uninstallRequests, CancellationToken cancellationToken)
    {
        // Follows the same shape as NewInstallTasks: one operation id for the batch, per-entry
        // error collection, and one batch status update afterwards.
        string operationId = Guid.NewGuid().ToString();
        var response = new BulkInstallResponse { OperationId = operationId };
        var updates = new List<(SiteInfoDTO Site, ProductComponentType Type, ComponentStatus Status)>();
        var updatedSites = new HashSet<SiteInfoDTO>();
        foreach (var hostAndComponent in uninstallRequests)
        {
            try
            {
                // Each entry must carry non-blank "hostname" and "component" values. An entry
                // missing either gets a generic error without naming the host.
                if (!hostAndComponent.TryGetValue("hostname", out var hostname) || !hostAndComponent.TryGetValue("component", out var componentName) || string.IsNullOrWhiteSpace(hostname) || string.IsNullOrWhiteSpace(componentName))
                {
                    response.Errors.Add("Missing required parameters in request body.");
                    continue;
                }

                // Unlike the install path, each host is looked up with its own database call.
                var siteInfoDTO = await _dbServiceSites.FindSiteByHostnameAsync(hostname);
                if (siteInfoDTO is null)
                {
                    _logger.LogError("Failed to create new uninstall task. Hostname not found: {hostname}", hostname);
                    response.Errors.Add($"Hostname '{hostname}' was not found in database.");
                    continue;
                }

                if (siteInfoDTO.Status is HostStatus.NotResponding or HostStatus.Rebooting)
                {
                    _logger.LogWarning("Host '{host}' is currently {status}. Uninstall task will be executed when the host is back online.", hostname, siteInfoDTO.Status);
                }

                // The component must already exist on the host, matched by exact display name.
                // Uninstall never creates a component entry.
                var productComponent = siteInfoDTO.ProductComponents.FirstOrDefault(c => c.DisplayName == componentName);

                if (productComponent is null)
                {
                    _logger.LogError("Failed to create new uninstall task. Error: Incorrect component name {name}", componentName);
                    response.Errors.Add($"Incorrect component name '{componentName}' for host '{hostname}'.");
                    continue;
                }

                // Choosing what to uninstall: with patch install properties, their FilePath is
                // used, or their DisplayName when FilePath is empty. The entry fails only if both
                // are empty, and the uninstall command stays empty. Without patch properties, the
                // products manager metadata for the component's name and version supplies both
                // file name and uninstall command. If that metadata is missing, the task is still
                // created with an empty file name and command.
                string? packageFileName = string.Empty;
                var inst = productComponent.PatchInstallProperties;
                string? uninstallCommand = string.Empty;
                if (inst is not null)
                {
                    packageFileName = productComponent.PatchInstallProperties?.FilePath;
                    if (string.IsNullOrEmpty(inst.FilePath))
                    {
                        packageFileName = inst?.DisplayName;
                    }
                    if (string.IsNullOrEmpty(packageFileName))
                    {
                        _logger.LogError("Failed to create new uninstall task. Error: No package to uninstall for component {name}", componentName);
                        response.Errors.Add($"No package to uninstall for component '{componentName}' on host '{hostname}'.");
                        continue;
                    }
                }
                else
                {
                    var metadata = _productsManager.GetProductData(productComponent.DisplayName, productComponent.Version);
                    if (metadata is not null)
                    {
                        uninstallCommand = metadata.UninstallCommand;
                        packageFileName = metadata.FileName;
                    }
                }

                // The uninstall task receives no package id and no install arguments, only the
                // file name and command chosen above.
                var taskPropertieDto = _tasks.CreateNewUninstallTask(siteInfoDTO.Id, hostname, packageFileName, productComponent.ComponentType, _logger,
                    _dbServiceSites, _serverOptions.CurrentValue, _agentsHubContext, uninstallCommand);
                taskPropertieDto.OperationId = operationId;
                _logger.LogInformation("Uninstall task created {id}. Host: {hostName}, PackageFileName: {packageFileName}", taskPropertieDto.Id, taskPropertieDto.HostName, taskPropertieDto.PackageFileName);

                // Same draining pattern as the install path: each completion tries to start more
                // pending tasks.
                var task = _tasks.AllTasks[taskPropertieDto.Id];
                task.OnTaskCompleted = _ => { StartPendingTasksUpToBatchSize(CancellationToken.None); };
                StartPendingTasksUpToBatchSize(cancellationToken);

                // The component is set to Queued in memory too, so the sites broadcast below
                // already shows it, alongside the batch database update.
                productComponent.Status = ComponentStatus.Queued;
                updates.Add((siteInfoDTO, productComponent.ComponentType, ComponentStatus.Queued));
                updatedSites.Add(siteInfoDTO);
                response.CreatedTaskIds.Add(taskPropertieDto.Id);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The response text reads the keys with
                // GetValueOrDefault, so a missing key prints as empty.
                _logger.LogError("Failed to create new uninstall task. Error: {message}", ex.Message);
                response.Errors.Add($"Exception for host '{hostAndComponent.GetValueOrDefault("hostname")}', component '{hostAndComponent.GetValueOrDefault("component")}': {ex.Message}");
            }
        }

        if (updates.Count > 0)
        {
            // Same save-then-notify step as NewInstallTasks; on failure only an error message is
            // added to the response.
            var updateSuccess = await _dbServiceSites.UpdateSitesAndComponentStatusesAsync(updates);
            if (updateSuccess)
            {
                _logger.LogInformation("Notify clients for {count} updated sites.", updatedSites.Count);

                await _sitesHubContext.Clients.All.OnGetUpdatedSites(updatedSites.ToList());
                _productsManager.QueueSitesUpdate(updatedSites.ToList());
            }
            else
            {
                response.Errors.Add("Failed to update site info and component status in database for one or more tasks.");
            }
        }

        // As for installs, 500 only when nothing was created, otherwise 200 with any errors
        // listed.
        if (response.CreatedTaskIds.Count == 0)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, response);
        }

        return Ok(response);
    }

    /// <summary>
    /// POST request which creates new download task updating relevant host and component statuses
    /// </summary>
    /// <param name="request">Download request details.</param>
    /// <returns>Id of the new task.</returns>
    [HttpPost("newdownloadtaskstatusupdate")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    [SwaggerOperation(Description = "POST request which creates new download task updating relevant host and component statuses")]
    public async Task<ActionResult<string>> NewTaskDownloadWithStatusUpdate([FromBody] Dictionary<string, List<string>> request, CancellationToken cancellationToken)
    {
        // Holds the id of a created task until it has been handed to ExecuteTask. This tells the
        // outer catch whether a half-set-up task must be removed from the task list.
        string? pendingTaskId = null;
        try
        {
            // Validate and extract request parameters
            if (!request.TryGetValue("packagename", out var packageNames) ||
                !request.TryGetValue("hostnames", out var hostNames))
            {
                // The body must contain both a "packagename" list and a "hostnames" list; missing
                // either gives 400 before any lookup.
                _logger.LogError("Missing required parameters in request body.");
                return BadRequest("Missing required parameters.");
            }

            if (packageNames == null || packageNames.Count == 0)
            {
                _logger.LogError("Failed to create new task. Error: Package name is missing.");
                return BadRequest("Package name is missing");
            }

            // Only the first package name is used; any further names in the list are ignored.
            string packageName = packageNames.FirstOrDefault();

            if (string.IsNullOrEmpty(packageName))
            {
                _logger.LogError("Failed to create new task. Error: Package name is null or empty.");
                return BadRequest("Package name is null or empty");
            }

            // Check if the package exists
            var package = await _dbServicePackages.FindOnlinePackageByFileNameAsync(packageName);
            // The package must be a known online package with a version. That version is stored on
            // the task and on any placeholder components.
            if (package is null || package.Version is null)
            {
                _logger.LogError("Failed to create new task. Error: No valid package was found.");
                return BadRequest("No valid package was found.");
            }

            // Host names are checked after the package lookup, so a request with an unknown
            // package and no hosts reports the package error.
            if (hostNames == null || hostNames.Count == 0)
            {
                _logger.LogError("Failed to create new download task. Error: No hostnames provided.");
                return BadRequest("No hostnames provided");
            }

            // At most one active task per package file: any task of any kind with the same file
            // name that is neither Done nor Error blocks a new download with 400.
            if (_tasks.AllTasks.Any(t => t.Value.TaskProperties is not null && t.Value.TaskProperties.PackageFileName == packageName &&
                                t.Value.TaskProperties.State != TaskState.Done && t.Value.TaskProperties.State != TaskState.Error))
            {
                _logger.LogError("Task with this package name already exists. Package Name: {packageName}", packageName);
                return BadRequest("Download has already been started.");
            }

            // From here a task exists in the list, so pendingTaskId is set straight away for
            // cleanup if anything below throws.
            var taskProperties = _tasks.CreateNewDownloadTask(packageName, package.ComponentType, _logger, _dbServiceSites, _dbServicePackages,
                                                _onlinePackagesManager, _packageFolderManager, _serverOptions.CurrentValue, _packagesHubContext);
            pendingTaskId = taskProperties.Id;
            taskProperties.PackageId = package.Id;
            taskProperties.PackageVersion = package.Version;

            _logger.LogInformation("Download task created {id}. Package file name: {fileName}, url: {url}", taskProperties.Id, package.FileName, package.Url);

            // Times status collection, the database save and the start, only for the debug log
            // lines.
            var requestStopwatch = Stopwatch.StartNew();
            var componentName = package.ComponentName;
            var componentType = package.ComponentType;
            // Sites are loaded once and indexed by host name ignoring case; listed host names with
            // no site are skipped silently in the loop.
            var sites = await _dbServiceSites.FindAllSitesAsync();
            var siteInfoMap = sites
                                .Where(site => hostNames.Contains(site.Hostname, StringComparer.OrdinalIgnoreCase))
                                .ToDictionary(site => site.Hostname, StringComparer.OrdinalIgnoreCase);

            var updates = new List<(SiteInfoDTO Site, ProductComponentType Type, ComponentStatus Status)>();
            var updatedSites = new HashSet<SiteInfoDTO>();
            // previousStatuses keeps each existing component's status from before it was set to
            // Queued. placeholderSiteIds marks sites that got a new component only for this
            // download. Both are needed to undo the marking if the save or the download fails.
            var previousStatuses = new Dictionary<Guid, ComponentStatus>();
            var placeholderSiteIds = new HashSet<Guid>();

            foreach (var hostname in hostNames)
            {
                try
                {
                    if(!siteInfoMap.TryGetValue(hostname, out var site))
                    {
                        continue;
                    }

                    // The component is matched by component type here, not by display name as in
                    // the install and uninstall paths.
                    var component = site.ProductComponents
                        .FirstOrDefault(c => c.ComponentType == componentType);

                    if (component == null)
                    {
                        // Host does not have a tracked component for this product yet.
                        // Create a placeholder so the UI can show the pending download immediately.
                        component = new ProductComponentDTO
                        {
                            ComponentType = componentType,
                            DisplayName = componentName,
                            SiteInfoId = site.Id,
                            Version = package.Version,
                            Status = ComponentStatus.Queued
                        };
                        site.ProductComponents.Add(component);
                        placeholderSiteIds.Add(site.Id);
                    }
                    else
                    {
                        // Recorded before overwriting. For example, an Installed component becomes
                        // Queued now and goes back to Installed if the download fails.
                        previousStatuses[site.Id] = component.Status;
                        component.Status = ComponentStatus.Queued;
                    }

                    updates.Add((site, componentType, ComponentStatus.Queued));
                    updatedSites.Add(site);
                }
                catch (Exception ex)
                {
                    // A failure on one host is only logged; that host gets no status update and
                    // the other hosts continue.
                    _logger.LogError("Exception for host '{host}', component '{component}': {error}", hostname, componentName, ex.Message);
                }
            }

            _logger.LogDebug(
                "Download task {TaskId}: collected {UpdateCount} component updates in {ElapsedMs} ms.",
                taskProperties.Id,
                updates.Count,
                requestStopwatch.ElapsedMilliseconds);

            // When no listed host is known, nothing is saved or broadcast, and the download still
            // runs.
            if (updates.Count > 0)
            {
                var dbStopwatch = Stopwatch.StartNew();
                // If saving the Queued statuses fails, the changes are reverted through the same
                // helper used for failed downloads and the task is removed from the list.
                // pendingTaskId is cleared so the outer catch does not remove the task again, and
                // a 500 Problem is returned without running the download.
                var dbUpdated = await _dbServiceSites.UpdateSitesAndComponentStatusesAsync(updates);
                _logger.LogDebug(
                    "Download task {TaskId}: DB status update result {DbUpdated} after {ElapsedMs} ms.",
                    taskProperties.Id,
                    dbUpdated,
                    requestStopwatch.ElapsedMilliseconds);

                if (dbUpdated)
                {
                    _logger.LogInformation("Notify clients for {count} updated sites.", updatedSites.Count);
                    await _sitesHubContext.Clients.All.OnGetUpdatedSites(updatedSites.ToList());
                    _productsManager.QueueSitesUpdate(updatedSites.ToList());
                }
                else
                {
                    _logger.LogError("Download task {TaskId}: failed to persist Queued statuses. Download is not started.", taskProperties.Id);
                    await RevertQueuedComponentStatusesAsync(
                        taskProperties.Id,
                        componentType,
                        [
                            .. updatedSites.Select(s => s.Id)
                        ],
                        previousStatuses,
                        placeholderSiteIds);
                    _tasks.AllTasks.TryRemove(taskProperties.Id, out _);
                    pendingTaskId = null;
                    return Problem("Failed to update component statuses for the download task");
                }
            }

            // queuedSiteIds is captured now, so the callback reverts exactly the sites this
            // request queued.
            var createdTask = _tasks.AllTasks[taskProperties.Id];
            var queuedSiteIds = updatedSites.Select(s => s.Id).ToList();
            // Only an Error outcome triggers a revert; any other outcome leaves the statuses as
            // they are. The revert is not awaited, so its exceptions are caught inside the helper.
            // Unlike the other endpoints, this callback does not start further pending tasks.
            createdTask.OnTaskCompleted = completed =>
            {
                if (completed.TaskProperties?.State == TaskState.Error)
                {
                    // Revert Queued status of the hosts that were queued for this download.
                    _ = RevertQueuedComponentStatusesAsync(
                        completed.TaskProperties.Id,
                        componentType,
                        queuedSiteIds,
                        previousStatuses,
                        placeholderSiteIds);
                }
            };
            try
            {
                // ExecuteTask gets the application-stopping token, not the request token, so the
                // download is not cancelled when the HTTP request ends. The finally clears
                // pendingTaskId even if ExecuteTask throws, so once execution has been attempted
                // the outer catch leaves the task in the list.
                createdTask.ExecuteTask(_applicationLifetime.ApplicationStopping);
            }
            finally
            {
                pendingTaskId = null;
            }
            _logger.LogDebug("Download task {TaskId}: request completed after {ElapsedMs} ms.", taskProperties.Id, requestStopwatch.ElapsedMilliseconds);

            // Returns only the new task id; hosts that were skipped or failed are reported only in
            // the log.
            return Ok(taskProperties.Id);
        }
        catch (Exception ex)
        {
            // Only a task that was created but never passed to ExecuteTask is removed here; every
            // failure returns a 500 Problem.
            _logger.LogError("Failed to create new download task. Error: {error}", ex.Message);
            if (pendingTaskId is not null)
            {
                _tasks.AllTasks.TryRemove(pendingTaskId, out _);
            }
            return Problem("Failed to create new download task");
        }
    }

    /// <summary>
    /// Undoes a download's Queued marking for the given sites, using site data freshly read from
    /// the database. For each site whose component of this type is still Queued, a placeholder
    /// added for the download that is not installed is removed. Otherwise the status goes back to
    /// the recorded previous status, or to NA when none was recorded or it was itself Queued.
    /// Components no longer Queued are left as they are. All exceptions are caught and logged, as
    /// one caller does not await this method.
    /// </summary>
    internal async Task RevertQueuedComponentStatusesAsync(string taskId, ProductComponentType componentType, IReadOnlyCollection<Guid> siteIds,
                                                        IReadOnlyDictionary<Guid, ComponentStatus> previousStatuses,
                                                        IReadOnlySet<Guid> placeholderSiteIds)
    {
        try
        {
            // An empty site list means nothing to revert, so the database is not read at all.
            if (siteIds.Count == 0)
            {
                return;
            }

            var sites = await _dbServiceSites.FindAllSitesAsync();
            var reverts = new List<(SiteInfoDTO, ProductComponentType, ComponentStatus)>();
            var revertedSites = new List<SiteInfoDTO>();
            var placeholderRemovedSites = new List<SiteInfoDTO>();

            // Only sites named in siteIds are considered; ids with no site in the database are
            // simply not visited.
            foreach (var site in sites.Where(s => siteIds.Contains(s.Id)))
            {
                var component = site.ProductComponents.FirstOrDefault(c => c.ComponentType == componentType);
                if (component is null || component.Status != ComponentStatus.Queued)
                {
                    continue;
                }

                // A placeholder that now reports as installed is kept and handled like an existing
                // component, so only its status is reverted.
                if (placeholderSiteIds.Contains(site.Id) && !component.IsInstalled)
                {
                    // Remove placeholder that was created solely for the download task
                    site.ProductComponents.Remove(component);
                    placeholderRemovedSites.Add(site);
                    revertedSites.Add(site);
                    continue;
                }

                // Examples: a previous Installed gives Installed. A previous Queued, or no entry
                // because the site began with a placeholder, gives NA.
                var revertStatus = previousStatuses.TryGetValue(site.Id, out var previous) && previous != ComponentStatus.Queued
                                    ? previous
                                    : ComponentStatus.NA;
                component.Status = revertStatus;
                reverts.Add((site, componentType, revertStatus));
                revertedSites.Add(site);
            }

            // If no component was still Queued, nothing is saved, logged or broadcast.
            if (revertedSites.Count == 0)
            {
                return;
            }

            _logger.LogInformation(
                "Download task {TaskId} failed. Reverting Queued status of {ComponentType} on {Count} sites ({Removed} placeholder components removed).",
                taskId,
                componentType,
                revertedSites.Count,
                placeholderRemovedSites.Count);

            // Removed placeholders are saved one site at a time with a full site update; status
            // reverts go in one batch call below.
            foreach (var removedSite in placeholderRemovedSites)
            {
                await _dbServiceSites.UpdateSiteAsync(removedSite, _logger);
            }

            // Clients are notified when there were no status reverts, only removals, or when the
            // batch save succeeded. They are also notified when any placeholder was removed, even
            // if the batch save failed. Through short-circuit evaluation, the batch save is
            // skipped entirely when reverts is empty.
            if (reverts.Count == 0 ||
                await _dbServiceSites.UpdateSitesAndComponentStatusesAsync(reverts) ||
                placeholderRemovedSites.Count > 0)
            {
                await _sitesHubContext.Clients.All.OnGetUpdatedSites(revertedSites);
                _productsManager.QueueSitesUpdate(revertedSites);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged with the task id and swallowed; callers are not told that the
            // revert failed.
            _logger.LogError(ex, "Failed to revert Queued component statuses for download task {TaskId}.", taskId);
        }
    }

    /// <summary>
    /// POST request which creates new reboot task.
    /// </summary>
    /// <param name="hostname">The hostname of the host which should be rebooted</param>.
    /// <param name="cancellationToken">Cancellation token.</param>.
    /// <returns>The id of the created task.</returns>.
    [HttpPost("reboothost")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    [SwaggerOperation(Description = "POST request which creates new reboot task")]
    public async Task<ActionResult<string>> RebootHost([FromBody] string hostname, CancellationToken cancellationToken)
    {
        // The host name arrives in the body as a JSON string; an unknown host gets 404.
        var site = await _dbServiceSites.FindSiteByHostnameAsync(hostname);

        if (site is not null)
        {
            // A second reboot while one is in progress is rejected with 409. Hosts in any other
            // state, including not responding, are accepted.
            if (site.Status == HostStatus.Rebooting)
            {
                _logger.LogError("Reboot request to '{host}' is rejected. Host is already rebooting", hostname);
                return Conflict("Remote server is unavailable");
            }

            // Reboot tasks take no package. The completion callback keeps draining pending tasks,
            // as in the install path.
            var task = _tasks.CreateNewRebootTask(site.Id, hostname, _logger, _dbServiceSites, _agentsHubContext);

            _logger.LogInformation("Reboot task created {taskid}. Host: {nostname}", task.Id, hostname);

            var newTask = _tasks.AllTasks[task.Id];
            newTask.OnTaskCompleted = _ => { StartPendingTasksUpToBatchSize(CancellationToken.None); };
            StartPendingTasksUpToBatchSize(cancellationToken);

            // Blocks the request thread for 200 ms between starting pending tasks and marking the
            // site as Rebooting.
            Thread.Sleep(200);
            
            // Rebooting is the status the check above uses to reject repeated reboots. It is saved
            // with a status-only update and then broadcast.
            site.Status = HostStatus.Rebooting;
            await _dbServiceSites.UpdateSiteInfoStatusAsync(site);

            await _sitesHubContext.Clients.All.OnGetUpdatedSites([site]);
            _productsManager.QueueSitesUpdate([site]);

            return Ok(task.Id);
        }
        else
        {
            return NotFound("Site not found");
        }
    }

    /// <summary>
    /// POST request to restart multiple sites.
    /// </summary>
    /// <param name="siteGuids">Array of site IDs</param>.
    /// <param name="cancellationToken">Cancellation token.</param>.
    /// <returns>The id of the created tasks.</returns>.
    [HttpPost("restarthosts")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
    [SwaggerOperation(Description = "Post request to restart multiple sites")]
    public async Task<IActionResult> RestartHosts([FromBody] Guid[] siteGuids, CancellationToken cancellationToken)
    {
        // A missing or empty array gives 422; otherwise each id is handled in the order given.
        if (siteGuids == null || siteGuids.Length == 0)
        {
            return UnprocessableEntity("No site IDs provided");
        }

        var sites = new List<SiteInfoDTO>();
        var taskIds = new List<string>();

        foreach (var id in siteGuids)
        {
            // Processing stops at the first unknown site (404) or the first site already rebooting
            // (409). Reboot tasks created and statuses saved for earlier ids in this call remain,
            // and no broadcast is sent for them.
            var site = await _dbServiceSites.FindSiteByIdAsync(id);
            if (site is null)
            {
                return NotFound($"Site not found: '{id}'.");
            }

            var hostname = site.Hostname;

            if (site.Status == HostStatus.Rebooting)
            {
                _logger.LogError("Reboot request to '{host}' is rejected. Host is already rebooting", hostname);
                return Conflict("Host is already rebooting");
            }

            var task = _tasks.CreateNewRebootTask(site.Id, hostname, _logger, _dbServiceSites, _agentsHubContext);

            _logger.LogInformation("Reboot task created {taskid}. Host: {hostname}", task.Id, hostname);

            var newTask = _tasks.AllTasks[task.Id];
            newTask.OnTaskCompleted = _ => { StartPendingTasksUpToBatchSize(CancellationToken.None); };
            StartPendingTasksUpToBatchSize(cancellationToken);

            // Each site's Rebooting status is saved as soon as its task is created; the broadcast
            // for all of them waits until the loop ends.
            site.Status = HostStatus.Rebooting;
            await _dbServiceSites.UpdateSiteInfoStatusAsync(site);

            sites.Add(site);
            taskIds.Add(task.Id);
        }

        // One broadcast and one products-manager update cover all rebooted sites. The response
        // lists task ids in input order.
        await _sitesHubContext.Clients.All.OnGetUpdatedSites(sites);
        _productsManager.QueueSitesUpdate(sites);

        return Ok(taskIds);
    }

    /// <summary>
    /// Start pending tasks up to the max batch size if there are any.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>.
    private void StartPendingTasksUpToBatchSize(CancellationToken cancellationToken)
    {
        // Every creation endpoint and completion callback except the download ones comes through
        // here. The task list decides how many pending tasks to start, and the second argument is
        // passed as null.
        _tasks.StartPendingTasksUpToBatchSize(cancellationToken, null);
    }
}
