/*
 * Serves the agent/v1 HTTPS endpoints that installation agents call to fetch package properties
 * and files, poll and update their tasks, post site info as a heartbeat or registration, report
 * shutdown, download metadata and return system requirement results. Most endpoints begin with
 * CheckAuthorization, which reads the client certificate, parses the agent ID from its subject and
 * compares the certificate with the stored site. The outcome leads to the endpoint's work on
 * success, 401 while authorization is pending, or 403 otherwise. Post instead uses
 * ExtractAgentIdFromCertificate and works against the in-memory DataStore, creating or
 * transitioning unauthorized sites. Task updates pass through the shared task list, the sites
 * database, SignalR broadcasts to all hub clients, the products manager queue and operation
 * progress publishing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;

using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.LocalService.Authorization;
using AuthorizationResult = VideoOS.Installation.Manager.LocalService.Authorization.AuthorizationResult;
using VideoOS.Installation.Manager.LocalService.HostedServices;
using VideoOS.Installation.Manager.LocalService.ProductManager;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;
using Swashbuckle.AspNetCore.Annotations;

using Microsoft.Extensions.Options;

namespace VideoOS.Installation.Manager.LocalService.Controllers
{
    /// <summary>
    /// Handles communication with Local web service
    /// </summary>
    [SupportedOSPlatform("Windows")]
    [ApiExplorerSettings(GroupName = "controllers")]
    [ApiController]
    [Authorize(Policy = "ClientCertificate")]
    [Route("agent/v1")]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [SwaggerResponse(StatusCodes.Status401Unauthorized, "Agent is pending authorization.")]
    [SwaggerResponse(StatusCodes.Status403Forbidden, "Agent authorization failed.")]
    public class AgentController : Controller
    {
        /// <summary>
        /// In-memory site store used by Post and ReportShutDown for lookups, heartbeats and status
        /// changes, and read by CheckAuthorization after a new site is inserted.
        /// </summary>
        private readonly DataStore _dataStore;
        /// <summary>
        /// Called by ReportShutDown after its hostname checks pass, to disconnect the host and
        /// abort its tasks.
        /// </summary>
        private readonly IAgentDisconnectHandler _agentDisconnectHandler;
        /// <summary>
        /// Constructor
        /// </summary>
        public AgentController(ILoggerFactory loggerFactory,
            IOptionsMonitor<ServerOptions> serverOptions,
            IDatabaseServiceSites dbServiceSites,
            IDatabaseServicePackages dbServicePackages,
            ITaskList tasks,
            IHubContext<SitesHub, ISitesHub> sitesHubContext,
            DataStore dataStore,
            IProductsManager productsManager,
            IAgentDisconnectHandler agentDisconnectHandler,
            IInstallOperationProgressService operationProgressService)
        {
            _dataStore = dataStore;
            _agentDisconnectHandler = agentDisconnectHandler;
            ServerOptions = serverOptions;
            DbServiceSites = dbServiceSites;
            DbServicePackages = dbServicePackages;

            Logger = loggerFactory.CreateLogger<AgentController>();
            Tasks = tasks;
            SitesHubContext = sitesHubContext;
            ProductsManager = productsManager;
            OperationProgressService = operationProgressService;
        }

        /// <summary>
        /// CurrentValue is read at each use, so the packages path and the online check flag are
        /// taken fresh on every request.
        /// </summary>
        private IOptionsMonitor<ServerOptions> ServerOptions { get; }

        /// <summary>
        /// Sites database service.
        /// </summary>
        private IDatabaseServiceSites DbServiceSites { get; }
        private IDatabaseServicePackages DbServicePackages { get; }
        private ILogger<AgentController> Logger { get; }
        /// <summary>
        /// Shared task list; UpdateTaskStatus changes the task objects found here in place, so
        /// other holders of the same task see the new properties.
        /// </summary>
        private ITaskList Tasks { get; }
        /// <summary>
        /// Every broadcast from this controller goes to Clients.All, not to a group.
        /// </summary>
        private IHubContext<SitesHub, ISitesHub> SitesHubContext { get; }
        private IProductsManager ProductsManager { get; }
        /// <summary>
        /// Receives an operation ID after a task update so progress for that operation can be
        /// published.
        /// </summary>
        private IInstallOperationProgressService OperationProgressService { get; }

        /// <summary>
        /// Authorization checks for Agent communication:
        /// - need cert (+Http header)
        /// - need matching db (existing site, with matching ID from cert and cert)
        /// </summary>
        private async Task<(AuthorizationResult, Guid id)> CheckAuthorization(string? agentHostName = null)
        {
            // The certificate comes from the TLS connection; a request without one gets
            // FailedMissingCert with an empty ID, which every caller maps to 403.
            var cert = await HttpContext.Connection.GetClientCertificateAsync();
            if (cert == null)
            {
                Logger.LogError("Agent authorization: No client certificate provided in request from: {IP}:{port}",
                    HttpContext.Connection.RemoteIpAddress, HttpContext.Connection.RemotePort);
                return (AuthorizationResult.FailedMissingCert, Guid.Empty);
            }    

            // The subject's simple name must be the literal prefix xum-agent: followed by the
            // agent ID.
            var subject = cert.GetNameInfo(X509NameType.SimpleName, false);
            if (!subject.StartsWith("xum-agent:"))
            {
                Logger.LogError("Agent authorization: Invalid certificate subject : \"{subject}\"", subject);
                return (AuthorizationResult.FailedIncorrectCert, Guid.Empty);
            }

            // inc. xum-agent:
            if (!Guid.TryParseExact(subject.AsSpan("xum-agent:".Length), "N", out var agentId))
            {
                // Reached when the text after the prefix is not exactly 32 hex digits, as format N
                // requires; a hyphenated GUID after the prefix fails here too.
                Logger.LogError("Agent authorization: Invalid certificate subject : \"{subject}\"", subject);
                return (AuthorizationResult.FailedIncorrectCert, Guid.Empty);
            }

            (var siteCertFromDB, var isAuthorized) = await DbServiceSites.FindSiteSecurityInfoByIdAsync(agentId);
            // No stored certificate for this agent ID means the site is unknown to the database.
            if (siteCertFromDB == null)
            {
                // Registration happens only when a hostname is passed; without one the result is
                // FailedMissingCert, but it carries the parsed agentId.
                if(agentHostName == null)
                {
                    return (AuthorizationResult.FailedMissingCert, agentId);
                }

                // Check by hostname to see if this agent has been deleted and is trying to connect with new cert
                // If the site with existing hostname is found, register and return 401 - agent will be authorized from product tree
                // Otherwise, this is first connect attempt, register and return 401
                (siteCertFromDB, isAuthorized) = await DbServiceSites.FindSiteSecurityInfoByIdAsync(agentId);
                // Still no site for this ID after the second lookup leads into registration, which
                // always ends in PendingAuthorization.
                if (siteCertFromDB == null)
                {
                    // A site that has the same hostname under another ID is deleted before the
                    // insert, so the hostname ends up belonging to the new agent ID only.
                    var siteByHostName = await DbServiceSites.FindSiteByHostnameAsync(agentHostName);
                    if (siteByHostName != null)
                    {
                        var siteDeleted = await DbServiceSites.DeleteSiteAsync(siteByHostName.Id);
                        Logger.LogInformation("Deleting outdated site info from DB for {hostName}, result: {result}", agentHostName, siteDeleted);
                    }

                    // Register new Site
                    Logger.LogInformation("Registering new: Agent {hostName} ({agentId})", agentHostName, agentId);
                    // The stored value is the Base64 of the certificate's raw bytes; later
                    // requests must match this exact string.
                    var siteCert = Convert.ToBase64String(cert.RawData);
                    await DbServiceSites.InsertSiteAsync(agentId, siteCert, agentHostName);

                    // Clients are told about the new site only while no task is started; the
                    // return value of TryGetSiteById is not checked before siteInfo is sent.
                    if (!Tasks.FindStarted().Any())
                    {
                        _dataStore.TryGetSiteById(agentId, out var siteInfo);
                        await SitesHubContext.Clients.All.OnConfigurationUpdated([siteInfo]);
                    }
                    // A newly registered agent is never authorized at once, so this leads to 401
                    // at the caller.
                    return (AuthorizationResult.PendingAuthorization, agentId);
                }
            }

            // compare received certificate with DB
            var receivedSiteCert = Convert.ToBase64String(cert.RawData);
            // Ordinal comparison of the Base64 strings, so any byte difference fails, for example
            // a different certificate presented under the same agent ID.
            if (!string.Equals(receivedSiteCert, siteCertFromDB, StringComparison.Ordinal))
            {
                Logger.LogError("Agent authorization: Certificate mismatch for agent: {agentHostName}, ID: {agentId}", agentHostName, agentId);
                return (AuthorizationResult.FailedCertMismatch, agentId);
            }

            // A matching certificate succeeds only when the stored site is flagged authorized;
            // otherwise authorization is still pending.
            return (isAuthorized ? AuthorizationResult.Success : AuthorizationResult.PendingAuthorization, agentId);
        }

        /// <summary>
        /// Return package properties for specific package ID
        /// </summary>
        /// <param name="packageId">Package ID</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [SwaggerOperation(Description = "GET request to retrieve package properties for specific package.")]
        [HttpGet("packages/{packageId}")]
        public async Task<ActionResult<PackagePropertiesDTO>> GetPackage(Guid packageId)
        {
            // No hostname is passed here, so an unknown agent gets FailedMissingCert and then 403,
            // not a registration.
            var (result, agentId) = await CheckAuthorization();
            if (result == AuthorizationResult.Success)
            {
                var package = await DbServicePackages.FindPackageByIdAsync(packageId);
                if (package != null)
                {
                    // The package record is returned as found in the database; any unknown ID
                    // gives 404, but only after authorization succeeded.
                    return Ok(package);
                }

                return NotFound();
            }

            // The same result mapping is repeated in each endpoint: Success does the work,
            // PendingAuthorization gives 401, everything else gives 403.
            if (result == AuthorizationResult.PendingAuthorization)
            {
                Logger.LogDebug("Agent {id} pending authorization...", agentId);
                // 401 keeps a pending agent apart from a failed one, which gets 403.
                return StatusCode(StatusCodes.Status401Unauthorized);
            }
            // Covers a missing certificate, a bad subject, a certificate mismatch and an unknown
            // site.
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        /// <summary>
        /// Download package content for specific package ID
        /// </summary>
        /// <param name="packageId">Package ID</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [SwaggerOperation(Description = "GET request to retrieve package content of specific package.")]
        [HttpGet("packages/download/{packageId}")]
        public async Task<IActionResult> DownloadPackage(Guid packageId)
        {
            (var result, var agentId) = await CheckAuthorization();
            // Unauthorized agents never reach the database lookup or the file system.
            if (result == AuthorizationResult.Success)
            {
                var package = await DbServicePackages.FindPackageByIdAsync(packageId);
                if (package == null)
                {
                    return NotFound();
                }

                // The path joins the configured packages folder with the file name stored for the
                // package, read from current options on each call.
                var packagePath = Path.Combine(ServerOptions.CurrentValue.PackagesLocalPath, package.FileName);
                Logger.LogInformation("Downloading package {package} by {agentId}", package.FileName, agentId);

                // The stream opens when the result is built, so a missing file makes the
                // FileStream constructor throw instead of returning NotFound; FileStreamResult
                // disposes the stream after writing the response.
                return new FileStreamResult(
                    new FileStream(packagePath, FileMode.Open, FileAccess.Read),
                    "application/octet-stream")
                {
                    FileDownloadName = package.FileName
                };
            }

            if (result == AuthorizationResult.PendingAuthorization)
            {
                Logger.LogDebug("Agent {id} pending authorization...", agentId);
                return StatusCode(StatusCodes.Status401Unauthorized);
            }
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        /// <summary>
        /// PUT request from the agent to update status of the task with specific task ID.
        /// </summary>
        /// <param name="taskId">Task ID</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [SwaggerOperation(Description = "PUT request from the agent to update status of specific task.")]
        [HttpPut("tasks/{taskId}")]
        public async Task<IActionResult> UpdateTaskStatus(string taskId, [FromBody] TaskProperties taskProperties)
        {
            var (result, agentId) = await CheckAuthorization();
            if (result == AuthorizationResult.Success)
            {
                // The task is found only by its ID in the shared task list.
                var task = Tasks.FindById(taskId);
                if (task == null)
                {
                    Logger.LogWarning("Task {taskId} not found for agent {agentId}", taskId, agentId);
                    return NotFound();
                }

                // The body replaces the whole TaskProperties object, so the server-side operation
                // ID is copied onto it first; without this the task would lose its operation link,
                // and operationId is also used for progress publishing at the end.
                var operationId = task.TaskProperties?.OperationId;
                taskProperties.OperationId = operationId;
                task.TaskProperties = taskProperties;

                // Notify clients that a task has completed
                if (taskProperties.State is TaskState.Done or TaskState.Error)
                {
                    // For example, an Install task with exit code 2 and error text E logs "Task T
                    // (Install) is completed. Exit code: 2 (E)"; a null Error still appends " ()".
                    var msg = $"Task {taskProperties.Id} ({taskProperties.TaskType}) is completed.";
                    if (taskProperties.TaskType is TaskType.Install or TaskType.Uninstall)
                    {
                        msg += $" Exit code: {taskProperties.PackageExecutionExitCode}";
                        if (taskProperties.PackageExecutionExitCode != 0)
                        {
                            msg += " (" + taskProperties.Error?.ErrorText + ")";
                        }
                    }

                    // Error tasks log at error level and Done tasks at information level, with the
                    // same message.
                    if (taskProperties.State == TaskState.Error)
                    {
                        Logger.LogError(msg);
                    }
                    else
                    {
                        Logger.LogInformation(msg);
                    }

                    // Patch tasks refresh site status too, though their message carries no exit
                    // code.
                    if (taskProperties.TaskType is TaskType.Install or TaskType.Uninstall or TaskType.Patch)
                    {
                        // A site missing from the database skips the refresh, but the task is
                        // still completed below.
                        var siteModel = await DbServiceSites.FindSiteByIdAsync(agentId);
                        if (siteModel != null)
                        {
                            // Package statuses are recomputed before the site is saved, so the
                            // saved, broadcast and queued site all carry the new statuses.
                            await ServiceHelper.UpdateStatusesForLatestPackages(siteModel, DbServicePackages,
                                ServerOptions.CurrentValue.PackagesOnlineCheckEnabled, Tasks, Logger);

                            await DbServiceSites.UpdateSiteInfoStatusAsync(siteModel);
                            await SitesHubContext.Clients.All.OnGetUpdatedSites([siteModel]);
                            ProductsManager.QueueSitesUpdate([siteModel]);

                            Logger.LogInformation("Clients notified for site update. Components: {components}",
                                siteModel.ProductComponents.Count);
                        }
                    }

                    // Fires for both Done and Error, and only after any site refresh above has
                    // finished.
                    task.InvokeTaskCompleted();
                }
                else
                {
                    if (taskProperties.TaskType is TaskType.Install or TaskType.Uninstall)
                    {
                        // The hostname is joined into the template text itself, while the four
                        // placeholders take Id, TaskType, State and PackageFileName in that order.
                        Logger.LogInformation("Task {id} ({taskType}) is in state: {state}. Package: ({package}). Agent: " +
                                              taskProperties.HostName, taskProperties.Id, taskProperties.TaskType,
                            taskProperties.State, taskProperties.PackageFileName);

                        // Only the Running state changes site and component status; other
                        // non-final states are just logged.
                        if (taskProperties.State == TaskState.Running)
                        {
                            var packageComponentType = taskProperties.ComponentType;
                            var siteModel = await DbServiceSites.FindSiteByIdAsync(agentId);
                            if (siteModel == null)
                            {
                                Logger.LogError("Failed to update task. Error: Site info not found in database");
                                return BadRequest("Site info not found in database");
                            }

                            // The first component whose type matches the task's component type;
                            // null when the host has none.
                            var productModel = siteModel.ProductComponents.FirstOrDefault(p =>
                                p.ComponentType == packageComponentType);

                            // Install always overwrites this default, and Uninstall either sets
                            // Uninstalling or returns early.
                            var componentStatus = ComponentStatus.Updating;

                            if(taskProperties.TaskType == TaskType.Install)
                            {
                                // Install on a component already installed is an update, for both
                                // the host and the component; otherwise it is a fresh install.
                                siteModel.Status = productModel != null && productModel.IsInstalled ? HostStatus.Updating : HostStatus.Installing;
                                componentStatus = productModel != null && productModel.IsInstalled ? ComponentStatus.Updating : ComponentStatus.Installing;
                            }
                            else if(taskProperties.TaskType == TaskType.Uninstall &&
                                productModel != null)
                            {
                                // Uninstalling a patched component shows RemovingPatch for the
                                // host, while the component itself is still marked Uninstalling.
                                HostStatus hostStatus = HostStatus.Uninstalling;
                                if (productModel.Patched)
                                {
                                    hostStatus = HostStatus.RemovingPatch;
                                }

                                siteModel.Status = hostStatus;
                                componentStatus = ComponentStatus.Uninstalling;
                            }
                            else
                            {
                                // An uninstall with no matching component returns 400, but the
                                // task's properties were already replaced above and are not
                                // restored.
                                Logger.LogError("Failed to update task. Error: Uninstalling component not found for host.");
                                return BadRequest("Uninstalling component not found for host.");
                            }

                            // Clients and the products manager hear of the change only when the
                            // database update reports success.
                            var isUpdated = await DbServiceSites.UpdateSiteInfoAndComponentStatusAsync(siteModel,
                                packageComponentType, componentStatus);

                            if (isUpdated)
                            {
                                Logger.LogInformation("Update component status to ({status}) for host ({hostName}) and notify clients.",
                                    componentStatus, taskProperties.HostName);

                                await SitesHubContext.Clients.All.OnGetUpdatedSites([siteModel]);
                                ProductsManager.QueueSitesUpdate([siteModel]);
                            }
                        }
                    }
                }

                // Publish operation progress to SignalR groups (if task belongs to an operation)
                if (!string.IsNullOrEmpty(operationId))
                {
                    // Runs for both completed and in-progress updates, but not when an earlier
                    // branch returned 400.
                    await OperationProgressService.PublishAsync(operationId);
                }

                return Ok();
            }

            if (result == AuthorizationResult.PendingAuthorization)
            {
                Logger.LogDebug("Agent {id} pending authorization...", agentId);
                return StatusCode(StatusCodes.Status401Unauthorized);
            }
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        /// <summary>
        /// GET request from the agent to retrieve its tasks.
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(Description = "GET request from the agent to retrieve its tasks.")]
        [HttpGet("tasks")]
        public async Task<ActionResult<IEnumerable<TaskBase>>> GetTasksForAgent()
        {
            var (result, agentId) = await CheckAuthorization();
            if (result == AuthorizationResult.Success)
            {
                // Returns tasks still waiting to start, Reboot tasks in the Running state, tasks
                // that failed with NoConnection, and finished Patch tasks; a Running Install task,
                // for instance, is not returned.
                var taskResult = Tasks.FindBySiteId(agentId)
                    .Where(x => x.TaskProperties != null &&
                        (x.TaskProperties.State == TaskState.Starting ||
                        (x.TaskProperties.State == TaskState.Running && x.TaskProperties.TaskType == TaskType.Reboot) ||
                        (x.TaskProperties.State == TaskState.Error &&
                         x.TaskProperties.Error?.ErrorType == TaskErrorType.NoConnection) ||
                        (x.TaskProperties.State == TaskState.Done &&
                         x.TaskProperties.TaskType == TaskType.Patch))
                    )
                    .Select(x => x.TaskProperties)
                    .ToArray();

                // Tasks whose properties are null are filtered out, so the array holds no null
                // entries.
                return Ok(taskResult);
            }

            if (result == AuthorizationResult.PendingAuthorization)
            {
                Logger.LogDebug("Agent {id} pending authorization...", agentId);
                return StatusCode(StatusCodes.Status401Unauthorized);
            }
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        /// <summary>
        /// Register site information. Site ID is determined by certificate authentication.
        /// If the site is new, it will be created as unauthorized. For authorized sites,
        /// this operation updates site information.
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(Description = "Register site information. Site ID is determined by certificate authentication. If the site is new, it will be created as unauthorized. For authorized sites, this operation updates site information.")]
        [HttpPost("site-info")]
        public IActionResult Post(SiteInfoDTO agentSiteInfo)
        {
            // The synchronous certificate parse returns an empty GUID for any failure, so that
            // value alone decides the 403.
            var agentId = ExtractAgentIdFromCertificate(out var cert);
            if (agentId == Guid.Empty)
            {
                Logger.LogError("Agent authorization failed: Invalid certificate!");
                return StatusCode(StatusCodes.Status403Forbidden, "Agent authorization failed: Invalid certificate!");
            }

            // The hostname comes from the request body, not the certificate, and drives the
            // hostname lookups below.
            var agentHostName = agentSiteInfo.Hostname;

            // Both lookups use the in-memory store and can find the same site, two different
            // sites, or nothing.
            var existsInMemory = _dataStore.TryGetSiteById(agentId, out var existingSite);
            var existsInMemoryByHostName = _dataStore.TryGetSiteByHostname(agentHostName, out var existingSiteByHostName);

            // cert is non-null here because a non-empty agent ID is only returned when a
            // certificate exists; a mismatch stops the request before any heartbeat is recorded.
            if (existsInMemory &&
                !string.Equals(Convert.ToBase64String(cert!.RawData), existingSite.SecurityInfo.SiteCertificate, StringComparison.Ordinal))
            {
                Logger.LogError("Agent authorization: Certificate mismatch for agent: {agentHostName}, ID: {agentId}", agentHostName, agentId);
                return StatusCode(StatusCodes.Status403Forbidden, "Agent authorization failed: Certificate mismatch!");
            }

            // The heartbeat is recorded for any known hostname, including unauthorized and renamed
            // sites and hostname collisions.
            if (existsInMemoryByHostName)
            {
                _dataStore.UpdateHostHeartbeat(agentHostName);
            }

            if (existsInMemory)
            {
                // Check if the hostname was changed
                if (!string.Equals(existingSite.Hostname, agentHostName, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogInformation("Agent {id} has changed hostname from {old} to {new}", agentId, existingSite.Hostname, agentHostName);

                    _dataStore.UpdateSiteStatus(agentId, HostStatus.Unauthorized);
                    ProductsManager.QueueHostDeletion([agentId]);
                    return StatusCode(StatusCodes.Status403Forbidden, "Agent authorization failed: Hostname has changed!");
                }

                if (!existingSite.SecurityInfo.IsAuthorized)
                {
                    // An unauthorized site that was NotResponding is set back to Unauthorized and
                    // marked dirty, but the request still gets 401.
                    if(existingSite.Status == HostStatus.NotResponding)
                    {
                        existingSite.Status = HostStatus.Unauthorized;
                        _dataStore.MarkConfigDirty(agentId);
                    }
                    return StatusCode(StatusCodes.Status401Unauthorized,
                        "Agent authorization failed: Site is unauthorized!");
                }

                // While any download task is active, package statuses are not recomputed and the
                // site info is not synced; the request just gets 200.
                if (Tasks.HasActiveDownloadTask())
                {
                    return Ok();
                }

                // Check if the site meets requirements for the latest packages (based on OS and minimal installed configuration for products)
                ServiceHelper.UpdateStatusesForLatestPackages(agentSiteInfo, DbServicePackages,
                    ServerOptions.CurrentValue.PackagesOnlineCheckEnabled, Tasks, Logger).GetAwaiter().GetResult();

                // There is no need to synchronize to DB here - agents notify us of any important changes (agent versions or metadata)
                // otherwise they only send SiteInfo as a heartbeat. New packages/components on host (installed manually) are also
                // mostly harmless, as they will just give more options on Online Services, they won't break anything if available.
                // However, we need to sync back to SiteInfo prev state (if something was changed)
                var hasBeenUpdated = _dataStore.SyncSiteInfoProperties(existingSite, agentSiteInfo);
                // Package statuses were recomputed just above by blocking on the async helper; if
                // syncing into the stored site reports no change, the request ends with 204 and
                // nothing is queued.
                if (!hasBeenUpdated)
                {
                    // If agent metadata and versions have not been changed, do not notify server and only send result in HTTP response.
                    return NoContent();
                }
                // keep consistency
                agentSiteInfo.Id = existingSite.Id;

                // The agent's object, with its Id set to the stored site's ID, is what gets queued
                // for the site update.
                ProductsManager.QueueSitesUpdate([agentSiteInfo]);

                return Ok();
            }

            // Register new agent as unauthorized agent to have same behavior as when new site is connected for already authorized site
            var siteCert = Convert.ToBase64String(cert.RawData);
            // From here on the agent ID is unknown in memory; its certificate is stored on the
            // incoming site info before that info is saved.
            agentSiteInfo.SecurityInfo.SiteCertificate = siteCert;

            // The same hostname under a different ID: the old site is moved over to the new
            // unauthorized one, the old ID is queued for deletion, and the request gets 401.
            if (existsInMemoryByHostName)
            {
                // Site with the same hostname exists
                Logger.LogWarning("New agent with {id} is using existing hostname {host}, need to be authorized. Old siteID: {oldId}.", agentId, agentHostName, existingSiteByHostName.Id);

                _dataStore.TransitionToUnauthorizedSite(DbServiceSites, existingSiteByHostName.Id, agentId,
                    agentHostName, agentSiteInfo, Logger);

                ProductsManager.QueueHostDeletion([existingSiteByHostName.Id]);
                return StatusCode(StatusCodes.Status401Unauthorized,
                    "Agent authorization failed: Modified site recreated as unauthorized!");
            }

            // Site is new and hostname does not exists (rename product which is deleted), register new unauthorized site.
            _dataStore.CreateNewSite(DbServiceSites, agentId, agentSiteInfo, Logger);

            // A brand-new agent with an unused hostname is created unauthorized but answered with
            // 403, unlike the 401 in the hostname case.
            Logger.LogInformation("New site created for agent with ID {id} and hostname {host}, return forbidden.", agentId, agentHostName);
            return StatusCode(StatusCodes.Status403Forbidden, "Agent authorization failed: New site added as unauthorized!");
        }

        /// <summary>
        /// Report shut down from agent
        /// </summary>
        /// <returns></returns>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(Description = "Report shut down from agent.")]
        [HttpPost("shut-down")]
        public async Task<IActionResult> ReportShutDown([FromBody] string hostname)
        {
            // No hostname is passed, so an unknown agent fails here; unlike other endpoints,
            // pending agents may report shutdown.
            var (result, agentId) = await CheckAuthorization();
            if (result != AuthorizationResult.Success && result != AuthorizationResult.PendingAuthorization)
            {
                Logger.LogError("Agent authorization failed: Invalid certificate!");
                return StatusCode(StatusCodes.Status403Forbidden, "Agent authorization failed: Invalid certificate!");
            }

            // The agent may only shut down the host stored under its own ID; hostnames compare
            // case-insensitively.
            if (!_dataStore.TryGetSiteById(agentId, out var site) ||
                !string.Equals(site.Hostname, hostname, StringComparison.OrdinalIgnoreCase))
            {
                Logger.LogError("Agent {id} reported shut down for hostname {host} which does not belong to it", agentId, hostname);
                return StatusCode(StatusCodes.Status403Forbidden, "Agent authorization failed: Hostname does not match!");
            }

            // The heartbeat is updated before the disconnect handler runs for the same hostname.
            _dataStore.UpdateHostHeartbeat(hostname);

            // Disconnect host and abort all tasks
            await _agentDisconnectHandler.HandleAgentDisconnectAsync(hostname);

            return Ok();
        }

        /// <summary>
        /// GET request to retrieve the latest metadata JSON.
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [SwaggerOperation(Description = "GET request to retrieve the latest metadata JSON.")]
        [HttpGet("metadata/latest")]
        public async Task<IActionResult> GetLatestMetadata()
        {
            var (result, agentId) = await CheckAuthorization();
            if (result == AuthorizationResult.Success)
            {
                // Return product metadata JSON content as a file (ZIP archive)
                var zipBytes = ProductsManager.GetLatestMetadataBytes();
                // A null byte array means the metadata could not be read, which gives 404 rather
                // than an error status.
                if (zipBytes == null)
                {
                    Logger.LogError("Failed to read metadata files for agent {agentId}", agentId);
                    return NotFound();
                }

                var time = ProductsManager.MetadataCreatedTime;
                // The name is Metadata_ followed by the metadata creation time as 14 digits of
                // year, month, day, hour, minute and second, then .zip.
                var fileName = $"Metadata_{time:yyyyMMddHHmmss}.zip";

                Logger.LogInformation("Metadata file {metadataFileName} with size {size} is sent to agent {agentId}",
                                fileName, zipBytes.Length, agentId);

                // The whole archive is held in memory and sent with the application/zip content
                // type.
                return File(zipBytes, "application/zip", fileName);
            }

            if (result == AuthorizationResult.PendingAuthorization)
            {
                Logger.LogDebug("Agent {id} pending authorization...", agentId);
                return StatusCode(StatusCodes.Status401Unauthorized);
            }
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        /// <summary>
        /// Synchronous form of the certificate parsing in CheckAuthorization, blocking on the async
        /// certificate call; every failure returns Guid.Empty, and cert is set whenever a
        /// certificate was present, even if parsing fails.
        /// </summary>
        private Guid ExtractAgentIdFromCertificate(out X509Certificate2? cert)
        {
            cert = HttpContext.Connection.GetClientCertificateAsync().GetAwaiter().GetResult();
            if (cert == null)
            {
                Logger.LogError("Agent authorization: No client certificate provided in request from: {IP}:{port}",
                    HttpContext.Connection.RemoteIpAddress, HttpContext.Connection.RemotePort);
                return Guid.Empty;
            }

            var subject = cert.GetNameInfo(X509NameType.SimpleName, false);
            // A subject that is just the prefix, or shorter, is rejected before parsing; the
            // prefix check here is ordinal.
            if (subject.Length <= "xum-agent:".Length ||
                !subject.StartsWith("xum-agent:", StringComparison.Ordinal))
            {
                Logger.LogError("Agent authorization: Invalid certificate subject : \"{subject}\"", subject);
                return Guid.Empty;
            }

            // inc. xum-agent:
            var guidString = subject.AsSpan("xum-agent:".Length);
            // Format N needs exactly 32 hex digits with no hyphens or braces.
            if (!Guid.TryParseExact(guidString, "N", out var agentId))
            {
                Logger.LogError("Agent authorization: Invalid certificate subject : \"{subject}\"", subject);
                return Guid.Empty;
            }
            return agentId;
        }

        /// <summary>
        /// POST request from the agent to report system requirements validation results.
        /// </summary>
        /// <param name="correlationId">Correlation ID to match the request</param>
        /// <param name="result">System requirements validation result</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [SwaggerOperation(Description = "POST request from the agent to report system requirements validation results.")]
        [HttpPost("systemrequirements/{correlationId}")]
        public async Task<IActionResult> ReportSystemRequirementsResult(
            string correlationId,
            [FromBody] VideoOS.Installation.Manager.Core.ProductDetails.HostSystemRequirementsResult result)
        {
            var (authResult, agentId) = await CheckAuthorization();
            if (authResult == AuthorizationResult.Success)
            {
                // The static coordinator matches the correlation ID to a waiting request and hands
                // it the result; false means no pending request matched.
                var completed = SystemRequirementsCoordinator.CompleteRequest(correlationId, result);

                if (!completed)
                {
                    Logger.LogWarning("No pending system requirements request found for correlation ID {correlationId}", correlationId);
                    return NotFound();
                }

                Logger.LogInformation("System requirements result received from agent {agentId} for correlation {correlationId}",
                    agentId, correlationId);
                return Ok();
            }

            if (authResult == AuthorizationResult.PendingAuthorization)
            {
                Logger.LogDebug("Agent {id} pending authorization...", agentId);
                return StatusCode(StatusCodes.Status401Unauthorized);
            }
            return StatusCode(StatusCodes.Status403Forbidden);
        }
    }
}
