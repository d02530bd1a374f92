/*
 * Exposes the server's customizable settings over an authorized HTTP API and persists edits to
 * serversettings.json. A PUT request works in three stages. First it reads the file, merges in the
 * changed values and writes the file back, all under a process-wide lock. It also copies each
 * change into the current request's options object. Then it reloads the JSON configuration
 * provider for that file and waits until freshly scoped options show the new online-check flag.
 * Last it broadcasts the options to hub clients and, if the online-check flag flipped, checks for
 * package updates and refreshes authorized sites.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Annotations;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalService.Packages;
using VideoOS.Installation.Manager.LocalService.ProductManager;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService.Controllers
{

    /// <summary>
    /// Provides API for getting and updating server settings
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [ApiExplorerSettings(GroupName = "controllers")]
    [Produces("application/json")]
    [ProducesResponseType(400)]
    public class OptionsController : ControllerBase
    {
        private readonly ILogger _logger;
        /// <summary>
        /// A snapshot is resolved per request scope, so its Value reflects configuration as it
        /// stood when this request's scope first read it, and later file reloads are not seen
        /// through this field.
        /// </summary>
        private readonly IOptionsSnapshot<ServerOptions> _serverOptions;
        private readonly IHubContext<OptionsHub, IOptionsHub> _optionsHub;
        private readonly IDatabaseServiceSites _sitesDb;
        private readonly IDatabaseServicePackages _packagesDb;
        private readonly IHubContext<SitesHub, ISitesHub> _sitesHub;
        private readonly ITaskList _tasks;
        private readonly IOnlinePackagesManager _onlinePackagesManager;
        private readonly IProductsManager _productsManager;
        /// <summary>
        /// Static, so every per-request controller instance shares it and concurrent PUTs serialize
        /// their read-modify-write of the settings file.
        /// </summary>
        private static readonly object _optionsLock = new();
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Constructor for controller
        /// </summary>
        public OptionsController(ILogger<OptionsController> logger,
                                 IOptionsSnapshot<ServerOptions> serverOptions,
                                 IHubContext<OptionsHub, IOptionsHub> optionsHub,
                                 IDatabaseServiceSites sitesDb,
                                 IDatabaseServicePackages packagesDb,
                                 IHubContext<SitesHub, ISitesHub> sitesHub,
                                 ITaskList tasks,
                                 IOnlinePackagesManager onlinePackagesManager,
                                 IProductsManager productsManager,
                                 IConfiguration configuration)
        {
            _logger = logger;
            _serverOptions = serverOptions;
            _optionsHub = optionsHub;
            _sitesHub = sitesHub;
            _sitesDb = sitesDb;
            _packagesDb = packagesDb;
            _tasks = tasks;
            _onlinePackagesManager = onlinePackagesManager;
            _productsManager = productsManager;
            _configuration = configuration;
        }

        /// <summary>
        /// GET request to retrieve all customizable settings from server
        /// </summary>
        /// <returns>ServerOptions</returns>
        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [SwaggerOperation(Description = "GET request to retrieve all customizable settings from server")]
        public ActionResult<ServerOptions> Get()
        {
            // Returns the scoped snapshot instance itself, so the JSON body mirrors whatever the
            // configuration binding produced for this request.
            if (_serverOptions.Value != null)
                return Ok(_serverOptions.Value);
            return NotFound();
        }


        /// <summary>
        /// PUT request to change values of customizable server settings
        /// </summary>
        [HttpPut]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        [SwaggerOperation(Description = "PUT request to change values of customizable server settings")]
        public async Task<ActionResult<Dictionary<string, string>>> Set(Dictionary<string, string> optionsDictionary)
        {
            try
            {
                bool isEnableOnlineChanged = false;
                bool newOnlineCheckValue = false;
                // Only synchronous work happens inside the lock, because C# forbids await in a
                // lock block, so reload, waiting and broadcasts follow after it.
                lock (_optionsLock)
                {
                    string settingFilePath = Path.Combine(PathHelper.ProgramDataServer, "serversettings.json");
                    if (!System.IO.File.Exists(settingFilePath))
                    {
                        _logger.LogError("Failed to update settings, Error: File serversettings.json not found");
                        return StatusCode(500, "File serversettings.json not found");
                    }
                    string jsonString = System.IO.File.ReadAllText(settingFilePath);

                    JsonNode? json = JsonNode.Parse(jsonString);
                    if (json == null)
                    {
                        _logger.LogError("Failed to update settings, Error: Can't load serversettings.json file");
                        return StatusCode(500, "Can't load serversettings.json file");
                    }
                    string sectionName = "ServerOptions";
                    JsonNode? section = json[sectionName];
                    // The section is deserialized only to learn the declared property types. Edits
                    // are applied to the raw JsonNode so that other keys in the file keep their
                    // original form.
                    ServerOptions? serverOptionsFileData = section != null ? JsonSerializer.Deserialize<ServerOptions>(section) : null;
                    if (serverOptionsFileData == null)
                    {
                        _logger.LogError("Failed to update settings, Error: can't load server options");
                        return StatusCode(500, $"serversettings.json doesn't contain '{sectionName}'");
                    }
                    // The request must carry this key with a bool.Parse-compatible value. A
                    // missing key or bad text throws, and the generic catch turns that into a 500.
                    newOnlineCheckValue = bool.Parse(optionsDictionary["PackagesOnlineCheckEnabled"]);
                    // The flag's change is judged against the in-memory options, not the file, and
                    // decides whether update checking and site refresh run after saving.
                    isEnableOnlineChanged = _serverOptions.Value.PackagesOnlineCheckEnabled != newOnlineCheckValue;
                    foreach (var item in optionsDictionary)
                    {
                        // Any key that is not a public property of ServerOptions aborts the whole
                        // request before anything is written, though earlier keys may already have
                        // been applied in memory.
                        Type? propertyType = serverOptionsFileData.GetType().GetProperty(item.Key)?.PropertyType;
                        if (propertyType == null)
                        {
                            _logger.LogError("Failed to update property {property}, Error: can't identify property type", item.Key);
                            return StatusCode(500, "Can't identify property type");
                        }
                        PropertyInfo? serverOptionsPropertyInfo = _serverOptions.Value.GetType().GetProperty(item.Key);
                        if (propertyType == typeof(string))
                        {
                            // A key absent from the file is treated as an empty string, so sending
                            // "" for a missing string key writes nothing.
                            JsonNode? existingValue = section![item.Key] ?? string.Empty;
                            if (!existingValue.ToString().Equals(item.Value))
                            {
                                // Writing through the indexer adds the key to the section if it
                                // was absent.
                                section[item.Key] = item.Value;

                                if (serverOptionsPropertyInfo != null)
                                    serverOptionsPropertyInfo.SetValue(_serverOptions.Value, Convert.ChangeType(item.Value, serverOptionsPropertyInfo.PropertyType));
                            }
                        }
                        else
                        {
                            // Non-string types go through ParseValue, e.g. type bool with "true"
                            // yields a boxed true, while a type without Parse(string) yields null
                            // and the key is silently skipped.
                            dynamic? parsedValue = ParseValue(propertyType, item.Value);
                            // Only a value that differs from the current in-memory one is written,
                            // so resending unchanged settings leaves the section as it was.
                            if (parsedValue != null && !Equals(serverOptionsPropertyInfo?.GetValue(_serverOptions.Value), parsedValue))
                            {
                                // The dynamic cast picks JsonNode's implicit conversion for the
                                // runtime type (bool, int and so on), turning the parsed value
                                // into a JSON value node.
                                section![item.Key] = (JsonNode)parsedValue;
                                if (serverOptionsPropertyInfo != null)
                                    serverOptionsPropertyInfo.SetValue(_serverOptions.Value, Convert.ChangeType(item.Value, serverOptionsPropertyInfo.PropertyType));
                            }
                        }
                        _logger.LogInformation("Set server option {option}={value}", item.Key, item.Value);
                    }
                    // Rewrites the whole document, including sections other than ServerOptions,
                    // from the modified node tree.
                    System.IO.File.WriteAllText(settingFilePath, json.ToString());
                }
                // Forces the JSON provider backing serversettings.json to re-read the file now, so
                // newly created options scopes bind the saved values without waiting for a
                // file-watch reload.
                if (_configuration is IConfigurationRoot root)
                {
                    foreach (var provider in root.Providers.OfType<Microsoft.Extensions.Configuration.Json.JsonConfigurationProvider>())
                    {
                        if (provider.Source.Path?.EndsWith("serversettings.json", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            provider.Load();
                            break;
                        }
                    }
                }
                // Blocks until the reloaded configuration shows the new flag, so the update check
                // and site refresh below see consistent options.
                await EnsureOnlineCheckUpdated(newOnlineCheckValue);
                await _optionsHub.Clients.All.OnSetOptions(_serverOptions.Value);
                if (isEnableOnlineChanged)
                {
                    if (newOnlineCheckValue)
                    {
                        _logger.LogDebug("Check for updates has started");
                        // Runs only when the flag was just turned on, passing the products
                        // manager's blob package infos to the check.
                        await _onlinePackagesManager.CheckForUpdates(CancellationToken.None, true, _productsManager.GetBlobPackageInfos());
                        _logger.LogDebug("Check for updates has finished");
                    }
                    // Runs on any flip of the flag, on or off, so site data reflects the new
                    // online-check setting.
                    await UpdateSitesInfo();
                }
                return Ok();
            }
            catch (JsonException jsonEx)
            {
                _logger.LogError("Failed to update settings, Exception: {ex}", jsonEx.Message);
                return StatusCode(500, "serversettings.json invalid format");
            }
            catch (TargetInvocationException reflEx)
            {
                _logger.LogError("Failed to update settings, Exception: {ex}", reflEx.Message);
                return BadRequest("Property value invalid format");
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to update settings, Exception: {ex}", ex.Message);
                return StatusCode(500, "Failed to update settings");
            }
        }

        /// <summary>
        /// Polls up to 10 seconds at 50 ms intervals, about 200 attempts at most. Each attempt uses
        /// a new DI scope because the request's own snapshot is already fixed. On timeout it only
        /// logs a warning and lets Set continue.
        /// </summary>
        private async Task EnsureOnlineCheckUpdated(bool newOnlineCheckValue)
        {
            TimeSpan timeout = TimeSpan.FromSeconds(10);
            Stopwatch sw = Stopwatch.StartNew();
            bool updated = false;

            while (sw.Elapsed < timeout)
            {
                using (var scope = HttpContext.RequestServices.CreateScope())
                {
                    var opts = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<ServerOptions>>();

                    if (opts.Value.PackagesOnlineCheckEnabled == newOnlineCheckValue)
                    {
                        updated = true;
                        break;
                    }
                }
                await Task.Delay(50);
            }
            if (!updated)
            {
                _logger.LogWarning("Timeout waiting for configuration reload.");
            }
        }

        /// <summary>
        /// Finds a public Parse(string) on the type, invokes it on a newly created instance and
        /// returns the result only when its runtime type equals the requested type exactly.
        /// Otherwise it returns null. A failing Parse surfaces as TargetInvocationException.
        /// </summary>
        internal static object? ParseValue(Type type, string input)
        {
            // Check if the type has a static Parse(string) method
            var parseMethod = type.GetMethod("Parse", new[] { typeof(string) });

            if (parseMethod != null)
            {
                // Call the method if it exists
                object? result = Activator.CreateInstance(type);
                var methodResult = parseMethod.Invoke(result, new object[] { input });

                // Validate result type
                if (methodResult != null && methodResult.GetType() == type)
                {
                    return methodResult;
                }
                return null;
            }
            else
            {
                return null;
            }
        }


        private async Task UpdateSitesInfo()
        {
            // Shared with every concurrent UpdateSiteInfo call, and its count afterwards decides
            // whether hub clients are notified.
            List<SiteInfoDTO> siteInfos = new List<SiteInfoDTO>();
            IEnumerable<SiteInfoDTO> sites;
            try
            {
                List<SiteInfoDTO> allSites = await _sitesDb.FindAllSitesAsync();
                // A lazy query, so Any and Select each re-run the filter over the loaded list.
                sites = allSites.Where(s => s.SecurityInfo.IsAuthorized);
                if (sites.Any())
                {
                    // Each lambda returns Task.CompletedTask, giving Task<Task>. WhenAll awaits
                    // the outer tasks, which finish only after UpdateSiteInfo completes for that
                    // site.
                    IEnumerable<Task<Task>> tasks = sites.Select(async siteInfoFromDb =>
                    {
                        // Reads the online-check flag from the in-memory options, which Set has
                        // already updated.
                        await ServiceHelper.UpdateSiteInfo(siteInfoFromDb, _sitesDb, _packagesDb, _serverOptions.Value.PackagesOnlineCheckEnabled, _tasks, siteInfos, _logger);
                        return Task.CompletedTask;
                    });
                    await Task.WhenAll(tasks);
                    _logger.LogInformation("Sites info has been updated");
                }
                if (siteInfos.Count != 0)
                {
                    _logger.LogInformation("Notify clients for update of {count} sites", siteInfos.Count);
                    await _sitesHub.Clients.All.OnGetUpdatedSites(siteInfos);
                }
                // Re-filters the full list into a concrete list for the products manager, and
                // skips queueing when no site is authorized.
                List<SiteInfoDTO> authorized = allSites.Where(s => s.SecurityInfo.IsAuthorized).ToList();
                if (authorized.Count != 0)
                {
                    _productsManager.QueueSitesUpdate(authorized);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here, so a failed site refresh never changes the
                // outcome of the PUT request.
                _logger.LogError("Error: {message}", ex.Message);
                Problem(ex.Message);
                return;
            }
            Ok(sites);
        }
    }
}
