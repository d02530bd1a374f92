/*
 * Serves a Bearer-authenticated HTTP API for sites: listing them, authorizing them, deleting them,
 * asking agents for fresh site info and checking product system requirements on hosts. Site state
 * is read and written through the site and package database services. Two SignalR hub contexts
 * carry the results outward: SitesHub broadcasts site changes to UI clients, and AgentsHub sends
 * commands to agents. Agents are found through AgentsCommunicator, which maps a hostname to an
 * agent connection ID. A requirements check registers a pending task per host under a correlation
 * ID in SystemRequirementsCoordinator and then waits on those tasks with a time limit.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.LocalServiceClient;
using VideoOS.Installation.Manager.Core.ProductDetails;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;
using Swashbuckle.AspNetCore.Annotations;
using System.Net;
using VideoOS.Installation.Manager.LocalService.ProductManager;

namespace VideoOS.Installation.Manager.LocalService.Controllers
{
    /// <summary>
    /// Every action requires a caller authenticated with the Bearer scheme, and the routes sit
    /// under the controller name, for example "Sites/authorizesites".
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [ApiExplorerSettings(GroupName = "controllers")]
    [Produces("application/json")]
    [ProducesResponseType((int)HttpStatusCode.BadRequest)]
    public class SitesController : ControllerBase
    {
        private readonly ILogger<SitesController> _logger;
        /// <summary>
        /// Values are read through CurrentValue at each use, so a changed
        /// PackagesOnlineCheckEnabled setting applies to the next authorization without a restart.
        /// </summary>
        private readonly IOptionsMonitor<ServerOptions> _serverOptions;
        private readonly IDatabaseServiceSites _dbServiceSites;
        private readonly IDatabaseServicePackages _dbServicePackages;
        /// <summary>
        /// Hub for UI clients; it receives updated and deleted sites.
        /// </summary>
        private readonly IHubContext<SitesHub, ISitesHub> _hubContext;
        /// <summary>
        /// Hub for agents; it receives metadata, site-info and requirement-validation requests.
        /// </summary>
        private readonly IHubContext<AgentsHub, IAgentsHub> _agentsHubContext;
        /// <summary>
        /// Used here only to mark an authorized site NotResponding when no agent connection exists
        /// for its hostname.
        /// </summary>
        private readonly DataStore _dataStore;
        private readonly ITaskList _tasks;
        private readonly IProductsManager _productsManager;

        public SitesController(
            ILogger<SitesController> logger,
            IOptionsMonitor<ServerOptions> serverOptions,
            IDatabaseServiceSites dbServiceSites,
            IDatabaseServicePackages dbServicePackages,
            IHubContext<SitesHub, ISitesHub> hubContext,
            IHubContext<AgentsHub, IAgentsHub> agentsHubContext,
            DataStore dataStore,
            ITaskList tasks,
            IProductsManager productsManager)
        {
            _logger = logger;
            _serverOptions = serverOptions;
            _dbServiceSites = dbServiceSites;
            _dbServicePackages = dbServicePackages;
            _hubContext = hubContext;
            _agentsHubContext = agentsHubContext;
            _dataStore = dataStore;
            _tasks = tasks;
            _productsManager = productsManager;
        }

        /// <summary>
        /// Get all sites data
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.InternalServerError)]
        [SwaggerOperation(Description = "GET request to retrieve all the configuration of all sites")]
        public async Task<ActionResult<IEnumerable<SiteInfoDTO>>> Get()
        {
            try
            {
                var sites = await _dbServiceSites.FindAllSitesAsync();
                return Ok(sites);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and returned, in a 500 problem response;
                // the stack trace is not kept.
                _logger.LogError("{message}", ex.Message);
                return Problem(ex.Message);
            }
        }

        [HttpPost("authorizesites")]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.UnprocessableEntity)]
        [SwaggerOperation(Description = "POST request to authorize multiple sites by ID")]
        public async Task<IActionResult> AuthorizeSites([FromBody] Guid[] siteIds, CancellationToken cancellationToken)
        {
            // A null or empty body is not an error and yields an empty list of messages.
            if (siteIds == null || siteIds.Length == 0)
            {
                return Ok(new List<string>());
            }
            
            var results = new List<string>();
            
            // First, check if all sites exist
            var allSites = await _dbServiceSites.FindAllSitesAsync();
            // The dictionary is built only for fast existence lookups of the requested IDs.
            var siteDict = allSites.ToDictionary(s => s.Id, s => s);
            
            // Duplicates are kept on the not-found side but merged on the found side by Except.
            // Example: [A, A, X] with only A stored gives notFoundIds [X] and foundIds {A}.
            var notFoundIds = siteIds.Where(id => !siteDict.ContainsKey(id)).ToList();
            var foundIds = siteIds.Except(notFoundIds).ToHashSet();
            
            // Now authorize the found sites in batch
            var authorizedCount = await _dbServiceSites.SetSitesAuthorizedAsync(foundIds, true);
            _logger.LogInformation("Batch authorized {authorized} out of {count} sites", authorizedCount, foundIds.Count);
            
            // Get the updated sites
            var updatedSites = new List<SiteInfoDTO>(); 
            // Read after the batch update, so each DTO reflects its new authorized state before
            // UpdateSiteInfo runs on it.
            var foundSites = await _dbServiceSites.FindSitesByIdsAsync(foundIds);
            
            // Call UpdateSiteInfo for each site in parallel
            var foundTasks = foundIds.Select(async siteId =>
            {
                var updatedSite = foundSites.FirstOrDefault(s => s.Id == siteId);
                if (updatedSite != null)
                {
                    var updatedSitesFromCheck = new List<SiteInfoDTO>();
                    await ServiceHelper.UpdateSiteInfo(updatedSite, _dbServiceSites, _dbServicePackages, _serverOptions.CurrentValue.PackagesOnlineCheckEnabled, _tasks, updatedSitesFromCheck, _logger);
                    // The tasks may finish on different threads, and List is not thread-safe, so
                    // additions are serialized.
                    lock (updatedSites)
                    {
                        updatedSites.Add(updatedSite);
                    }
                    
                    return authorizedCount > 0 ? $"Site with ID: '{siteId}' is authorized." : $"Site with ID: '{siteId}' could not be authorized.";
                }
                // Reached when an ID passed the first existence check but is absent from the
                // second lookup.
                return $"Site with ID: '{siteId}' could not be found after initial check.";
            });

            var foundResults = await Task.WhenAll(foundTasks);
            
            // Notify clients about the updated sites
            if (updatedSites.Count > 0)
            {
                // UI clients are notified only when at least one site was processed.
                await _hubContext.Clients.All.OnGetUpdatedSites(updatedSites);
                _logger.LogInformation("Notified clients for {count} updated sites", updatedSites.Count);
            }

            var authorizedIds = new List<string>();
            
            foreach (var updatedSite in updatedSites)
            {
                // A site is reached through the agent connected under its hostname; without one,
                // the site cannot be told to refresh and is marked NotResponding.
                if (AgentsCommunicator.Connections.TryGetValue(updatedSite.Hostname, out var agentId))
                {
                    authorizedIds.Add(agentId);
                }
                else
                {
                    _logger.LogWarning("No connection found for authorized site hostname: {hostname}", updatedSite.Hostname);
                    _dataStore.UpdateSiteStatus(updatedSite.Hostname, HostStatus.NotResponding);
                }
            }
            
            if (authorizedIds.Count > 0)
            {
                // The metadata update is requested before the site info request, and both go only
                // to the agents of the sites just authorized.
                await _agentsHubContext.Clients.Clients(authorizedIds).OnMetadataUpdateRequested();
                await _agentsHubContext.Clients.Clients(authorizedIds).OnSiteInfoRequested();
                _logger.LogInformation("Requested metadata update and site info from {count} authorized agents", authorizedIds.Count);
            }

            // Messages for found sites come first, in foundIds order, followed by one message per
            // not-found ID, duplicates included.
            results.AddRange(foundResults);
            results.AddRange(notFoundIds.Select(siteId => $"There is no site with ID:'{siteId}'!"));

            return Ok(results);
        }

        /// <summary>
        /// Requests updated site info from all agents
        /// </summary>
        /// <returns></returns>
        [HttpGet("requestsiteinfoall")]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [SwaggerOperation(Description = "GET request send to server to instruct it to request a site info from all agent")]
        public async Task<IActionResult> UpdateSiteAll()
        {
            // Broadcast to every connected agent; the call returns at once and does not wait for
            // any agent to reply.
            await _agentsHubContext.Clients.All.OnSiteInfoRequested();            
            return Ok();
        }

        /// <summary>
        /// Deletes sites passed as parameters
        /// </summary>
        /// <param name="siteGuids"></param>
        /// <returns></returns>
        [HttpDelete("delete")]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.UnprocessableEntity)]
        [SwaggerOperation(Description = "DELETE request for multiple sites")]
        public async Task<IActionResult> Delete([FromBody] Guid[] siteGuids)
        {
            // An empty array is rejected with 422, while unknown IDs are reported per ID in the
            // result.
            if (siteGuids.Length == 0)
            {
                return UnprocessableEntity("No site IDs provided");
            }

            DeleteResult deleteResult = new();
            foreach (var siteGuid in siteGuids)
            {
                // IDs are handled one at a time, and an ID with no stored site is counted as
                // failed without trying a delete.
                var site = await _dbServiceSites.FindSiteByIdAsync(siteGuid);
                if (site is null)
                {
                    deleteResult.FailedToDelete.Add(siteGuid); 
                    continue;
                }

                try
                {
                    await _dbServiceSites.DeleteSiteAsync(siteGuid);
                    deleteResult.SuccessfullyDeleted.Add(siteGuid);
                    _logger.LogInformation($"Site '{site.Hostname}' was deleted.");              
                }
                catch (Exception ex)
                {
                    // A failed delete is recorded and logged, and the loop goes on with the
                    // remaining IDs.
                    deleteResult.FailedToDelete.Add(siteGuid);
                    _logger.LogInformation($"Failed to delete site '{site.Hostname}'. Error: {ex.Message}");
                }
            }

            // UI clients receive only the IDs that were actually deleted; the broadcast goes out
            // even when that array is empty.
            await _hubContext.Clients.All.OnDeleteHosts(deleteResult.SuccessfullyDeleted.ToArray());          
            return Ok(deleteResult);
        }

        /// <summary>
        /// Validates system requirements for a product on specified hosts
        /// </summary>
        [HttpPost("systemrequirements/validate")]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [SwaggerOperation(Description = "POST request to validate system requirements for a product on specified hosts")]
        public async Task<ActionResult<List<HostSystemRequirementsResult>>> ValidateSystemRequirements([FromBody] SystemRequirementsCheckRequest request)
        {
            // Checks run in order: name and version present, at least one host, then a parseable
            // version.
            if (string.IsNullOrEmpty(request.ComponentName) || string.IsNullOrEmpty(request.Version))
            {
                return BadRequest("Component name and version are required.");
            }

            if (request.HostNames.Count == 0)
            {
                return BadRequest("At least one host name is required.");
            }

            if (!Version.TryParse(request.Version, out var version))
            {
                return BadRequest($"Invalid version format: {request.Version}");
            }

            // Get system requirements from cached metadata
            var productData = _productsManager.GetProductData(request.ComponentName, version);
            
            // Missing product metadata or missing requirements is not treated as a failure; every
            // requested host is reported as satisfied, and no agent is contacted.
            if (productData?.SystemRequirements == null)
            {
                _logger.LogWarning("No system requirements found for {component} {version}", request.ComponentName, request.Version);
                return Ok(request.HostNames.Select(h => new HostSystemRequirementsResult 
                { 
                    HostName = h, 
                    AllSatisfied = true 
                }).ToList());
            }

            // Serialized once, so every host receives the same JSON payload.
            var requirementsJson = JsonSerializer.Serialize(productData.SystemRequirements, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                WriteIndented = false
            });

            var results = new List<HostSystemRequirementsResult>();

            // Send validation requests to all specified hosts
            var pendingTasks = new List<(string HostName, string CorrelationId, Task<HostSystemRequirementsResult> Task)>();
            
            // Requests go out one host at a time. Each connected host gets a correlation ID of the
            // form "hostname_" followed by 32 hex digits (Guid format N), and its pending task is
            // registered before the send so the entry exists before the agent can answer.
            foreach (var hostName in request.HostNames)
            {
                var agentId = AgentsCommunicator.CheckConnection(hostName);
                // A host with no agent connection gets a failure entry at once and never gets a
                // pending task.
                if (string.IsNullOrEmpty(agentId))
                {
                    _logger.LogWarning("No agent connection found for host {hostName}", hostName);
                    results.Add(new HostSystemRequirementsResult
                    {
                        HostName = hostName,
                        AllSatisfied = false,
                        ErrorMessage = "Agent is not connected."
                    });
                    continue;
                }

                // Create a unique correlation ID for this request
                var correlationId = $"{hostName}_{Guid.NewGuid():N}";

                // Register the pending request before sending
                var pendingTask = SystemRequirementsCoordinator.RegisterPendingRequest(correlationId);

                // Send request to the agent
                await _agentsHubContext.Clients.Client(agentId).OnValidateSystemRequirementsRequested(correlationId, requirementsJson);

                // Keep track of the pending task with the correlation ID
                pendingTasks.Add((hostName, correlationId, pendingTask));
            }

            // Wait for all responses (with timeout)
            var timeout = TimeSpan.FromSeconds(20);
            // All hosts are awaited at the same time, each with its own 20-second limit, so the
            // total wait is about 20 seconds at most rather than 20 seconds per host. Example:
            // three hosts where one stays silent return after about 20 seconds with two agent
            // results and one timeout entry.
            var awaitedResults = await Task.WhenAll(pendingTasks.Select(async pt =>
            {
                var (hostName, correlationId, pendingTask) = pt;
                try
                {
                    // WaitAsync throws TimeoutException when the limit passes but leaves the
                    // registered task itself in place, which is why the request is removed from
                    // the coordinator in the handler.
                    return await pendingTask.WaitAsync(timeout);
                }
                catch (TimeoutException)
                {
                    // Cancel the timed-out request to prevent memory leaks
                    SystemRequirementsCoordinator.CancelRequest(correlationId);
                    _logger.LogWarning("Timeout waiting for system requirements result from host {hostName}", hostName);
                    return new HostSystemRequirementsResult
                    {
                        HostName = hostName,
                        AllSatisfied = false,
                        ErrorMessage = "Validation timed out. Agent did not respond in time."
                    };
                }
                catch (TaskCanceledException)
                {
                    // Covers a pending task that ends in cancellation instead of a result.
                    return new HostSystemRequirementsResult
                    {
                        HostName = hostName,
                        AllSatisfied = false,
                        ErrorMessage = "Validation was cancelled."
                    };
                }
            }));

            // Hosts without an agent connection come first, followed by the awaited results in the
            // order their requests were sent.
            results.AddRange(awaitedResults);

            return Ok(results);
        }

        /// <summary>
        /// Get the component name for a source package ID
        /// </summary>
        internal static string? GetComponentNameForPackage(SiteInfoDTO siteInfo, Guid packageId)
        {
            // Components are scanned in order, and the first one whose newer packages contain the
            // ID supplies its display name; null means no component offers that package.
            foreach (var component in siteInfo.ProductComponents)
            {
                var package = component.AvailableNewerPackages.FirstOrDefault(p => p.Id == packageId);
                if (package != null)
                {
                    return component.DisplayName;
                }
            }
            return null;
        }
    }
}
