/*
 * Exposes bearer-authenticated endpoints for installation packages: listing local packages,
 * working out the newest local and online package for each site product and for JSON-defined
 * products, running or waiting on an online update check, extracting a license agreement RTF from
 * a ZIP archive, and serving wizard plugin files from a per-version cache. Online work is gated by
 * ServerOptions.PackagesOnlineCheckEnabled, read from CurrentValue at each use rather than stored.
 * The EULA and plugin endpoints look on disk first, then try an on-demand download, then check the
 * disk again. A failed download therefore ends as a 404 rather than an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Annotations;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Core.ProductDetails;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;
using VideoOS.Installation.Manager.LocalService.Packages;
using VideoOS.Installation.Manager.LocalService.ProductManager;

namespace VideoOS.Installation.Manager.LocalService.Controllers
{
    /// <summary>
    /// Packages controller
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [ApiController]
    [Produces("application/json")]
    [Route("[controller]")]
    [ProducesResponseType(400)]
    [ApiExplorerSettings(GroupName = "controllers")]
    public class PackagesController : ControllerBase
    {
        readonly ILogger<PackagesController> _logger;
        readonly IDatabaseServicePackages _dbServicePackages;
        readonly IDatabaseServiceSites _dbServiceSites;
        /// <summary>
        /// Options are read through CurrentValue at each use, so every request sees the current
        /// PackagesLocalPath, UpdateChannel and online-check flag.
        /// </summary>
        readonly IOptionsMonitor<ServerOptions> _serverOptions;
        readonly IOnlinePackagesManager _onlinePackagesManager;
        readonly IProductsManager _productsManager;
        readonly IPackageUrlBuilder _packageUrlBuilder;

        ///<summary>
        /// Controller constructor
        ///</summary>
        public PackagesController(ILogger<PackagesController> logger, IDatabaseServicePackages dbServicePackages, IDatabaseServiceSites dbServiceSites, IOptionsMonitor<ServerOptions> serverOptions, IOnlinePackagesManager onlinePackagesManager, IProductsManager productsManager, IPackageUrlBuilder packageUrlBuilder)
        {
            _logger = logger;
            _dbServicePackages = dbServicePackages;
            _dbServiceSites = dbServiceSites;
            _serverOptions = serverOptions;
            _onlinePackagesManager = onlinePackagesManager;
            _productsManager = productsManager;
            _packageUrlBuilder = packageUrlBuilder;
        }

        /// <summary>
        /// Retrieve the local packages
        /// </summary>
        /// <returns></returns>
        [HttpGet("local")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        [SwaggerOperation(Description = "GET request to retrieve all available packages on the local storage")]
        public async Task<ActionResult<IEnumerable<PackagePropertiesDTO>>> GetLocal()
        {
            try
            {
                var localPackages = await _dbServicePackages.FindLocalPackagesAsync();

                // Only a null result gives 404; an empty collection is returned as 200 with an
                // empty JSON array.
                if (localPackages == null)
                {
                    return NotFound();
                }

                return Ok(localPackages);
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace; Problem answers with a 500
                // ProblemDetails carrying the same message.
                _logger.LogError(ex.Message ?? "");
                return Problem(ex.Message);
            }
        }

        /// <summary>
        /// Retrieve the latest packages
        /// </summary>
        /// <returns></returns>
        [HttpGet("latest")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        [SwaggerOperation(Description = "GET request to retrieve latest packages for available sites")]
        public async Task<ActionResult<IEnumerable<PackagePropertiesDTO>>> GetLatest()
        {
            try
            {
                // All three lookups run before the site count is checked, so the package queries
                // happen even when there are no sites.
                var sites = await _dbServiceSites.FindAllSitesAsync();
                var onlinePackages = await _dbServicePackages.FindOnlinePackagesAsync();
                var localPackages = await _dbServicePackages.FindLocalPackagesAsync();
                var returnList = new List<PackagePropertiesDTO>();

                // With no sites the method returns an empty list at once, so JSON-based products
                // are not reported either.
                if (sites.Count == 0)
                    return Ok(returnList);

                // The flag is read once, so the site loop and the JSON product collection both use
                // the same setting within one response.
                var onlinePackagesCheckEnabled = _serverOptions.CurrentValue.PackagesOnlineCheckEnabled;

                foreach (var site in sites)
                {
                    foreach (var product in site.ProductComponents)
                    {
                        // MaxBy returns null when the product has no newer local package, and
                        // AddLatestPackage then receives null for that side.
                        var localLatest = product.AvailableNewerPackages
                            .Where(p => p.Location == PackageLocation.Local)
                            .MaxBy(p => p.Version);

                        // Online packages stay null when online checks are disabled, so only local
                        // candidates are offered for each product.
                        PackagePropertiesDTO? onlineLatest = null;
                        if (onlinePackagesCheckEnabled)
                        {
                            onlineLatest = product.AvailableNewerPackages
                                .Where(p => p.Location == PackageLocation.Online)
                                .MaxBy(p => p.Version);
                        }

                        // Use DependentComponentsHelper to add both local and online latest packages
                        returnList.AddLatestPackage(localLatest, onlineLatest);
                    }
                }

                // Add JSON-based products
                var jsonProductPackages = _productsManager.CollectLatestJsonProductPackages(onlinePackages, localPackages, onlinePackagesCheckEnabled);
                // Each JSON package is passed in the local or the online slot according to its
                // Location; a package with any other location is passed as two nulls.
                foreach (var jsonPackage in jsonProductPackages)
                {
                    returnList.AddLatestPackage(jsonPackage.Location == PackageLocation.Local ? jsonPackage : null,
                                                jsonPackage.Location == PackageLocation.Online ? jsonPackage : null);
                }

                _logger.LogInformation("Return {count} latest packages", returnList.Count);
                return Ok(returnList);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error getting latest packages: {error}", ex.Message);
                return Problem(ex.Message);
            }
        }

        /// <summary>
        /// Refresh updates
        /// </summary>
        /// <returns></returns>
        [HttpGet("refreshupdates")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        [SwaggerOperation(Description = "GET request ro refresh all updates")]
        public async Task<ActionResult> RefreshUpdates()
        {
            // With online checks disabled the endpoint reports success without touching the update
            // manager.
            if (!_serverOptions.CurrentValue.PackagesOnlineCheckEnabled)
            {
                return Ok();
            }

            try
            {
                _logger.LogInformation("Refresh updates started");
                // If no check is in progress, one is started here with the blob package infos from
                // the products manager, and the request waits for it to finish.
                if (!_onlinePackagesManager.PendingUpdatesCheck)
                {
                    _logger.LogInformation("Checking for online updates has started");
                    await _onlinePackagesManager.CheckForUpdates(CancellationToken.None, true, _productsManager.GetBlobPackageInfos());
                    _logger.LogInformation("Checking for online updates has finished");
                }
                else
                {
                    // Another check is already running, so the flag is polled every 500 ms until
                    // it clears. Either branch returns only after a check has finished.
                    while (_onlinePackagesManager.PendingUpdatesCheck)
                    {
                        // Wait until it's done
                        System.Threading.Thread.Sleep(500);
                    }
                }
                _logger.LogInformation("Refresh updates finished");
            }
            catch (Exception e)
            {
                _logger.LogError("{error}", e.Message);
                return Problem(e.Message);
            }

            return Ok();
        }

        /// <summary>
        /// Retrieve the content of the license agreement
        /// </summary>
        /// <param name="componentAndVersion">the component name and version to retrieve the package of interest</param>
        /// <returns></returns>
        [HttpPost("eula")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [SwaggerOperation(Description = "GET request to retrieve the content of the license agreement for installing component")]
        public async Task<ActionResult> GetEula([FromBody] Dictionary<string, string> componentAndVersion)
        {
            // GetValueOrDefault yields null for a missing key, which the empty checks below reject
            // with 400.
            var component = componentAndVersion.GetValueOrDefault("component");
            var version = componentAndVersion.GetValueOrDefault("version");

            if (string.IsNullOrEmpty(component))
            {
                return BadRequest("Missing component.");
            }

            if (string.IsNullOrEmpty(version))
            {
                return BadRequest("Missing version.");
            }

            // The version must parse as System.Version: "23.2.1" passes, while "23" fails because
            // at least a major and a minor part are needed.
            if (!System.Version.TryParse(version, out Version parsedVersion))
            {
                return BadRequest("Invalid version.");
            }

            // A missing product returns 404 before the try block, so lookup failures here are not
            // turned into 400.
            var product = _productsManager.GetProductData(component, parsedVersion);

            if (product == null)
            {
                _logger.LogError("Product metadata not found for component: {component}, version: {version}", component, version);
                return NotFound("Product metadata not found.");
            }

            try
            {
                var eulaZipFilePath = ResolveEulaZipFilePath(product);

                // A download is attempted only when the archive is absent from the local packages
                // folder.
                if (!System.IO.File.Exists(eulaZipFilePath))
                {
                    var eulaZipUrl = _packageUrlBuilder.BuildOnlinePackageUrl(product);

                    // Both online checks being enabled and a non-blank URL are required; otherwise
                    // the code goes straight to the second existence check.
                    if (_serverOptions.CurrentValue.PackagesOnlineCheckEnabled && !string.IsNullOrWhiteSpace(eulaZipUrl))
                    {
                        try
                        {
                            // A fresh HttpClient is created for this one download and disposed at
                            // the end of the try scope.
                            using var httpClient = new HttpClient();
                            await _onlinePackagesManager.DownloadEulaZipFileAsync(eulaZipUrl, httpClient);
                        }
                        catch (Exception ex)
                        {
                            // Download failures are logged and swallowed; the existence check
                            // below decides whether the request gets 404.
                            _logger.LogError("On-demand EULA download failed. Error: {error}", ex.Message);
                        }
                    }

                    // The file is checked again after the download attempt; if it is still absent
                    // the request gets 404.
                    if (!System.IO.File.Exists(eulaZipFilePath))
                    {
                        return NotFound("EULA archive file not available.");
                    }
                }

                // The memory stream is not disposed here because it becomes the response body;
                // FileStreamResult disposes it after writing.
                var memoryStream = new MemoryStream();

                using (var zipStream = new FileStream(eulaZipFilePath, FileMode.Open, FileAccess.Read))
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    // The first entry whose full name ends with ".rtf" is used; the comparison is
                    // case-sensitive, so an entry ending in ".RTF" is not matched.
                    var rtfEntry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".rtf"));
                    if (rtfEntry == null)
                        return NotFound("RTF file not found inside ZIP.");

                    using (var entryStream = rtfEntry.Open())
                    {
                        await entryStream.CopyToAsync(memoryStream);
                    }
                }

                // The stream is rewound after copying; without this the response would start at
                // the end and send no content.
                memoryStream.Position = 0;

                // The content type and download name are fixed, whatever the entry inside the
                // archive was called.
                return File(memoryStream, "application/rtf", "eula.rtf");
            }
            catch (Exception ex)
            {
                _logger.LogError("An error occurred while collecting license agreement for the package. Error: {ex}", ex);
                // Exceptions while reading the archive become 400 with the exception message, not
                // 500.
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Products with a shared EULA use one common archive in PackagesLocalPath. Otherwise
        /// ".exe" in the product file name is replaced with ".zip", so "Setup.exe" maps to
        /// "Setup.zip", and a name without ".exe" is used unchanged.
        /// </summary>
        private string ResolveEulaZipFilePath(ProductMetadata product)
        {
            if (product.UsesSharedEula)
            {
                return Path.Combine(_serverOptions.CurrentValue.PackagesLocalPath, EulaArchiveHelper.EulaZipFileName);
            }

            var zipFileName = product.FileName.Replace(".exe", ".zip");
            return Path.Combine(_serverOptions.CurrentValue.PackagesLocalPath, zipFileName);
        }

        /// <summary>
        /// Serves a single plugin file (DLL or integrity manifest) to the wizard client,
        /// downloading it on demand from the plugin blob folder if it is not yet in the local cache.
        /// </summary>
        /// <remarks>
        /// GET /packages/plugin/{pluginId}/{fileName}?version={version}. The optional version query parameter
        /// selects which version's cache subfolder to read from; when omitted the manifest version is used.
        /// Only the plugin assembly and its integrity manifest are served.
        /// </remarks>
        [HttpGet("plugin/{pluginId}/{fileName}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        [SwaggerOperation(Description = "GET request to retrieve a client wizard plugin file from the server plugins cache")]
        public async Task<ActionResult> GetPluginFile(string pluginId, string fileName, [FromQuery] string? version = null)
        {
            // Every request-supplied segment is checked with IsSafePathSegment before it is
            // combined into a file path; version is optional and is checked only when given.
            if (string.IsNullOrWhiteSpace(pluginId) || !PathHelper.IsSafePathSegment(pluginId))
            {
                return BadRequest("Missing or invalid plugin id.");
            }

            if (string.IsNullOrWhiteSpace(fileName) || !PathHelper.IsSafePathSegment(fileName))
            {
                return BadRequest("Missing or invalid file name.");
            }

            if (!string.IsNullOrWhiteSpace(version) && !PathHelper.IsSafePathSegment(version))
            {
                return BadRequest("Invalid version.");
            }

            var descriptor = _productsManager.GetWizardPluginById(pluginId);
            if (descriptor == null || string.IsNullOrEmpty(descriptor.AssemblyFileName))
            {
                _logger.LogError("Wizard plugin metadata not found for plugin id: {pluginId}", pluginId);
                return NotFound("Plugin metadata not found.");
            }

            // The manifest name is the assembly name plus a suffix, so "Plugin.dll" pairs with
            // "Plugin.dll.integrity.xml".
            var integrityFileName = descriptor.AssemblyFileName + ".integrity.xml";
            var isAssemblyRequest = string.Equals(fileName, descriptor.AssemblyFileName, StringComparison.OrdinalIgnoreCase);
            var isIntegrityRequest = string.Equals(fileName, integrityFileName, StringComparison.OrdinalIgnoreCase);
            // Only these two names are accepted, compared without regard to case; any other file
            // in the plugin folder cannot be requested.
            if (!isAssemblyRequest && !isIntegrityRequest)
            {
                return BadRequest("Requested file does not belong to the plugin.");
            }

            // Resolve the per-version cache subfolder: an explicit version wins over the manifest version.
            var effectiveVersion = !string.IsNullOrWhiteSpace(version) ? version : descriptor.Version;
            // The manifest version comes from metadata rather than the request, so it is checked
            // too; an unsafe value gives 404 instead of 400.
            if (!string.IsNullOrWhiteSpace(effectiveVersion) && !PathHelper.IsSafePathSegment(effectiveVersion))
            {
                _logger.LogError("Wizard plugin '{pluginId}' has an unsafe version segment.", pluginId);
                return NotFound("Plugin file not available.");
            }

            // GetPluginFolder can return null, which is reported as an unavailable file.
            var pluginFolder = OnlinePackagesManager.GetPluginFolder(_serverOptions.CurrentValue.PackagesLocalPath, pluginId, effectiveVersion);
            if (pluginFolder == null)
            {
                return NotFound("Plugin file not available.");
            }

            // filePath keeps the caller's casing, while assemblyPath and integrityPath use the
            // descriptor names that the integrity check below reads.
            var filePath = Path.Combine(pluginFolder, fileName);
            var assemblyPath = Path.Combine(pluginFolder, descriptor.AssemblyFileName);
            var integrityPath = Path.Combine(pluginFolder, integrityFileName);

            try
            {
                if (!System.IO.File.Exists(filePath))
                {
                    // With online checks disabled only a warning is logged, and the existence
                    // check below then returns 404.
                    if (!_serverOptions.CurrentValue.PackagesOnlineCheckEnabled)
                    {
                        _logger.LogWarning("Plugin '{pluginId}' (version '{version}', file '{fileName}') is not in the local cache and cannot be downloaded because online update checks are disabled (ServerOptions.PackagesOnlineCheckEnabled = false). Enable online checks or place the plugin bundle in the cache manually. Returning 404.", pluginId, effectiveVersion, fileName);
                    }
                    else
                    {
                        // The blob folder path from metadata is adjusted to the configured update
                        // channel before downloading.
                        var folderPath = ProductMetadataFilter.ApplyUpdateChannelToPluginPath(
                            descriptor.BlobFolderPath,
                            _serverOptions.CurrentValue.UpdateChannel);

                        if (string.IsNullOrWhiteSpace(folderPath))
                        {
                            _logger.LogWarning("Plugin '{pluginId}' (version '{version}', file '{fileName}') is not in the local cache and has no blob folder path in its metadata, so it cannot be downloaded. Returning 404.", pluginId, effectiveVersion, fileName);
                        }
                        else
                        {
                            try
                            {
                                // Using RequestAborted lets a client disconnect cancel the
                                // download; CancellationToken.None is used when there is no
                                // HttpContext.
                                var requestAborted = HttpContext?.RequestAborted ?? CancellationToken.None;
                                await _onlinePackagesManager.DownloadPluginFilesAsync(
                                    folderPath,
                                    pluginId,
                                    descriptor.AssemblyFileName,
                                    effectiveVersion,
                                    null,
                                    requestAborted);
                            }
                            catch (Exception downloadEx)
                            {
                                // Download errors are logged with the blob path and swallowed; the
                                // following existence check produces the 404.
                                _logger.LogError(downloadEx, "On-demand plugin download failed for '{pluginId}' (version '{version}', file '{fileName}') from blob path '{blobFolderPath}'. The request will return 404.", pluginId, effectiveVersion, fileName, folderPath);
                            }
                        }
                    }

                    if (!System.IO.File.Exists(filePath))
                    {
                        return NotFound("Plugin file not available.");
                    }
                }

                // The assembly is validated against its manifest each time it is served, including
                // when it came from the cache; manifest requests are served without this check.
                if (isAssemblyRequest)
                {
                    // A missing manifest counts as a failed validation, and both cases return 404,
                    // so callers cannot tell an integrity failure from an absent file.
                    if (!System.IO.File.Exists(integrityPath) ||
                        !VideoOS.Installation.Manager.Core.Security.IntegrityHelper.ValidateIntegrityFromFiles(assemblyPath, integrityPath, _logger))
                    {
                        _logger.LogError("Integrity validation failed for plugin '{pluginId}' ('{assembly}'). Refusing to serve.", pluginId, descriptor.AssemblyFileName);
                        return NotFound("Plugin file not available.");
                    }
                }

                // FileShare.Read allows other readers while the file is streamed, and
                // FileStreamResult disposes the stream after the response is written.
                var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                return File(stream, "application/octet-stream", fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError("An error occurred while serving plugin file '{fileName}' for '{pluginId}'. Error: {error}", fileName, pluginId, ex);
                // The client gets a generic 500 message; the exception details appear only in the
                // log.
                return StatusCode(500, "An error occurred while serving the plugin file.");
            }
        }
    }
}
