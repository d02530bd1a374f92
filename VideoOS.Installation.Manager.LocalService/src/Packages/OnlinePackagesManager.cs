/*
 * Keeps the local packages folder and the database's online package list in line with the online
 * storage. CheckForUpdates first refreshes the feed metadata, then registers each blob package as
 * an online package, fetches missing EULA archives and deletes entries no longer offered.
 * CheckForDevicePack registers one device pack URL. DownloadPackage, DownloadEulaZipFileAsync and
 * DownloadPluginFilesAsync all go through DownloadFileAsync, which writes into a temporary file
 * beside the target. The caller then moves that file into place, so a partial download never sits
 * under the final name.
 */
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Core.ProductDetails;
using VideoOS.Installation.Manager.Core.Security;
using VideoOS.Installation.Manager.LocalService.PackageManagers;
using VideoOS.Installation.Manager.LocalService.ProductManager;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService.Packages;

/// <summary>
/// Reads what the online storage at ServerOptions.PackagesOnlineUrl offers (the feed's products
/// metadata and the packages of the blob infos), keeps the online packages in the database and
/// downloads packages, EULA archives and plugin files into the local packages folder. Every file
/// is written beside its target first and moved into place once complete.
/// </summary>
public class OnlinePackagesManager : IOnlinePackagesManager
{
    /// <summary>
    /// The temporary name is the target path plus this suffix, e.g. "Setup.exe" downloads into
    /// "Setup.exe.download" in the same folder, so the final File.Move is a rename within one
    /// folder.
    /// </summary>
    private const string DOWNLOAD_SUFFIX = ".download";
    private const string PLUGINS_FOLDER_NAME = "Plugins";

    private readonly ILogger<OnlinePackagesManager> _logger;
    private readonly IOptionsMonitor<ServerOptions> _serverOptions;
    private readonly IDatabaseServicePackages _packagesDb;
    private readonly IPackageReplacementTracker _replacementTracker;
    private readonly IHttpClientFactory _httpClientFactory;

    public OnlinePackagesManager(ILogger<OnlinePackagesManager> logger, IOptionsMonitor<ServerOptions> serverOptions, IDatabaseServicePackages packagesDb,
        IPackageReplacementTracker replacementTracker, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _serverOptions = serverOptions;
        _packagesDb = packagesDb;
        _replacementTracker = replacementTracker;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// True only while CheckForUpdates runs; its finally resets it even on an early return or an
    /// exception.
    /// </summary>
    public bool PendingUpdatesCheck { get; set; }

    /// <summary>
    /// True only while CheckForDevicePack runs, reset the same way in its finally.
    /// </summary>
    public bool PendingDevicePackCheck { get; set; }

    /// <summary>
    /// The folder of one plugin version in the local cache, <c>{packagesLocalPath}/Plugins/{pluginId}/{version}</c>
    /// (the layout the plugin seeding uses); null when no version is given.
    /// </summary>
    public static string GetPluginFolder(string packagesLocalPath, string pluginId, string version)
    {
        // For example, ("C:\Packages", "abc", "2.1") gives "C:\Packages\Plugins\abc\2.1"; an empty
        // or whitespace version gives null, which DownloadPluginFilesAsync turns into an
        // ArgumentException.
        return string.IsNullOrWhiteSpace(version) ? null : Path.Combine(packagesLocalPath, PLUGINS_FOLDER_NAME, pluginId, version);
    }

    public async Task CheckForUpdates(CancellationToken cancellationToken, bool enableEulaFetch = false, IReadOnlyList<BlobPackageInfo> blobPackageInfos = null)
    {
        PendingUpdatesCheck = true;
        try
        {
            var options = _serverOptions.CurrentValue;
            if (string.IsNullOrWhiteSpace(options.PackagesOnlineUrl))
            {
                _logger.LogWarning("No online packages URL is configured. Skipping the online update check.");
                return;
            }

            // One client serves the feed metadata and every EULA archive of this check; package
            // downloads create their own.
            using var client = _httpClientFactory.CreateClient();
            // Failures are caught and logged inside, so the blob loop below still runs when the
            // feed cannot be read.
            await DownloadFeedMetadataAsync(client, options, cancellationToken);

            // Every blob package becomes an online package; online packages no longer offered are removed.
            var offered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null list counts as empty, and the cleanup below then deletes every online package
            // in the database.
            foreach (var blob in blobPackageInfos ?? [])
            {
                // The name is recorded before the database lookup, so packages that are already
                // registered are also kept by the cleanup.
                offered.Add(blob.FileName);
                var url = PackageUrlBuilder.BuildBlobItemUrl(options.PackagesOnlineUrl, blob.BlobFolderPath, blob.FileName);
                // Packages are matched by file name only; an existing entry is left unchanged even
                // when the blob reports a different version.
                if (await _packagesDb.FindOnlinePackageByFileNameAsync(blob.FileName) == null)
                {
                    await _packagesDb.InsertPackageAsync(new PackagePropertiesDTO
                    {
                        FileName = blob.FileName,
                        Version = blob.Version,
                        ComponentType = blob.ComponentType,
                        Location = PackageLocation.Online,
                        Url = url,
                        ReleaseNotes = PackageUrlBuilder.BuildBlobItemUrl(options.PackagesOnlineUrl, blob.BlobFolderPath, blob.ReleaseNotesFileName) ?? string.Empty
                    });
                    _logger.LogInformation("Online package added: {fileName} {version}", blob.FileName, blob.Version);
                }

                // The EULA archive is named after the package with a ".zip" extension, so for
                // "Setup.exe" the check looks for "Setup.zip" in the local packages folder.
                if (enableEulaFetch && blob.HasEula && !File.Exists(Path.Combine(options.PackagesLocalPath, Path.ChangeExtension(blob.FileName, ".zip"))))
                {
                    try
                    {
                        await DownloadEulaZipFileAsync(url, client);
                    }
                    catch (Exception ex)
                    {
                        // A failed EULA download is logged and the loop moves on to the next blob.
                        _logger.LogError("Failed to download the EULA archive of {fileName}. Error: {error}", blob.FileName, ex.Message);
                    }
                }
            }

            // Comparison ignores case, matching the set built above.
            foreach (var stale in (await _packagesDb.FindOnlinePackagesAsync()).Where(p => p != null && !offered.Contains(p.FileName)))
            {
                await _packagesDb.DeleteOnlinePackageAsync(stale.FileName);
                _logger.LogInformation("Online package removed: {fileName}", stale.FileName);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here, so it reaches the caller; the flag is still reset
            // in finally.
            _logger.LogError(ex, "Online update check failed.");
        }
        finally
        {
            PendingUpdatesCheck = false;
        }
    }

    /// <summary>
    /// Copies the feed's ProductsMetadata.json and its integrity file into the local packages folder
    /// when they differ from the local ones; the metadata watcher checks and loads them from there.
    /// </summary>
    private async Task DownloadFeedMetadataAsync(HttpClient client, ServerOptions options, CancellationToken cancellationToken)
    {
        var feedUrl = $"{options.PackagesOnlineUrl.TrimEnd('/')}/{options.FeedBasePath.Trim('/')}/{ProductsMetadata.FILE_NAME}";
        var metadataPath = Path.Combine(options.PackagesLocalPath, ProductsMetadata.FILE_NAME);
        try
        {
            // Both files are downloaded before anything is replaced, so a failure leaves the local
            // pair untouched.
            var metadataTemp = await DownloadFileAsync(client, feedUrl, metadataPath, null, cancellationToken);
            var integrityTemp = await DownloadFileAsync(client, IntegrityHelper.GetIntegrityFilePath(feedUrl), IntegrityHelper.GetIntegrityFilePath(metadataPath), null, cancellationToken);
            // If the new metadata is byte-for-byte the same as the local file, both downloads are
            // discarded and nothing is replaced, so the watcher sees no change.
            if (File.Exists(metadataPath) && File.ReadAllBytes(metadataPath).AsSpan().SequenceEqual(File.ReadAllBytes(metadataTemp)))
            {
                File.Delete(metadataTemp);
                File.Delete(integrityTemp);
                return;
            }

            // The integrity file is moved first, so the new metadata never lands beside an
            // integrity file meant for an older copy.
            File.Move(integrityTemp, IntegrityHelper.GetIntegrityFilePath(metadataPath), true);
            File.Move(metadataTemp, metadataPath, true);
            _logger.LogInformation("Products metadata updated from the feed {url}", feedUrl);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError("Failed to read the products metadata feed {url}. Error: {error}", feedUrl, ex.Message);
        }
    }

    /// <summary>
    /// Registers the device pack at ServerOptions.PackagesOnlineDevicePackUrl as an online package
    /// once the storage answers for it.
    /// </summary>
    public async Task CheckForDevicePack(CancellationToken cancellationToken)
    {
        PendingDevicePackCheck = true;
        try
        {
            var url = _serverOptions.CurrentValue.PackagesOnlineDevicePackUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            using var client = _httpClientFactory.CreateClient();
            // A HEAD request fetches only the headers, enough to learn whether the storage serves
            // the file.
            using var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url), cancellationToken);
            // A non-success status throws; the catch below logs it and nothing is registered.
            response.EnsureSuccessStatusCode();

            // The name is the unescaped last URL segment, e.g. ".../Device%20Pack.exe" gives
            // "Device Pack.exe".
            var fileName = Uri.UnescapeDataString(url[(url.LastIndexOf('/') + 1)..]);
            if (await _packagesDb.FindOnlinePackageByFileNameAsync(fileName) == null)
            {
                await _packagesDb.InsertPackageAsync(new PackagePropertiesDTO
                {
                    FileName = fileName,
                    ComponentType = ProductComponentType.DevicePack,
                    Location = PackageLocation.Online,
                    Url = url
                });
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError("Device pack check failed. Error: {error}", ex.Message);
        }
        finally
        {
            PendingDevicePackCheck = false;
        }
    }

    /// <summary>
    /// Downloads the online package of the task and its integrity file into the local packages
    /// folder; the progress moves from progressMin to progressMax with the package bytes.
    /// </summary>
    public async Task<bool> DownloadPackage(TaskProperties taskProperties, double progressMin = 50, double progressMax = 100, CancellationToken cancellationToken = default)
    {
        // A missing entry or an empty URL fails the task with an error text and downloads nothing.
        var package = await _packagesDb.FindOnlinePackageByFileNameAsync(taskProperties.PackageFileName);
        if (package == null || string.IsNullOrEmpty(package.Url))
        {
            taskProperties.Error = new TaskError { ErrorText = $"No online package '{taskProperties.PackageFileName}' to download." };
            return false;
        }

        var packagePath = Path.Combine(_serverOptions.CurrentValue.PackagesLocalPath, package.FileName);
        var integrityPath = IntegrityHelper.GetIntegrityFilePath(packagePath);
        string packageTemp = null, integrityTemp = null;
        try
        {
            taskProperties.ProgressText = "Downloading";
            // Passing no client makes each download create and dispose its own.
            integrityTemp = await DownloadFileAsync(client: null, IntegrityHelper.GetIntegrityFilePath(package.Url), integrityPath, null, cancellationToken);
            // The fraction is scaled into the given range: with 50 and 100, half the bytes
            // received gives 75.
            packageTemp = await DownloadFileAsync(client: null, package.Url, packagePath,
                fraction => taskProperties.Progress = progressMin + (progressMax - progressMin) * fraction, cancellationToken);

            // The integrity file is placed first, so the folder watcher finds both once the package lands.
            _replacementTracker.BeginReplace(package.FileName);
            // The matching EndReplace sits in finally, so the tracker is released even when a move
            // throws.
            try
            {
                File.Move(integrityTemp, integrityPath, true);
                File.Move(packageTemp, packagePath, true);
            }
            finally
            {
                _replacementTracker.EndReplace(package.FileName);
            }

            _logger.LogInformation("Package {fileName} downloaded to {path}", package.FileName, packagePath);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The error text goes on the task as well as to the log, and false is returned.
            _logger.LogError("Failed to download package {fileName}. Error: {error}", package.FileName, ex.Message);
            taskProperties.Error = new TaskError { ErrorText = ex.Message };
            return false;
        }
        finally
        {
            // After a success both temporary files have been moved and no longer exist; after a
            // failure this removes whatever part was written.
            foreach (var temp in new[] { integrityTemp, packageTemp })
            {
                if (temp != null && File.Exists(temp))
                    File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Downloads the EULA archive that sits beside the package (same name, ".zip") into the local
    /// packages folder.
    /// </summary>
    public async Task DownloadEulaZipFileAsync(string packageUrl, HttpClient client)
    {
        // The archive URL swaps the package's extension, e.g. ".../Setup.exe" gives
        // ".../Setup.zip".
        var zipUrl = Path.ChangeExtension(packageUrl, ".zip");
        var zipPath = Path.Combine(_serverOptions.CurrentValue.PackagesLocalPath, Uri.UnescapeDataString(zipUrl[(zipUrl.LastIndexOf('/') + 1)..]));
        // CancellationToken.None means this download cannot be cancelled; an HTTP or IO failure
        // goes to the caller.
        File.Move(await DownloadFileAsync(client, zipUrl, zipPath, null, CancellationToken.None), zipPath, true);
        _logger.LogInformation("EULA archive downloaded to {path}", zipPath);
    }

    /// <summary>
    /// Downloads a plugin assembly and its integrity manifest from the blob folder into the plugin's
    /// version folder in the local cache, and returns that folder.
    /// </summary>
    public async Task<string> DownloadPluginFilesAsync(string blobFolderPath, string pluginId, string assemblyFileName, string version = null, HttpClient client = null, CancellationToken cancellationToken = default)
    {
        var options = _serverOptions.CurrentValue;
        var pluginFolder = GetPluginFolder(options.PackagesLocalPath, pluginId, version)
            ?? throw new ArgumentException($"No version given for plugin '{pluginId}'.", nameof(version));
        Directory.CreateDirectory(pluginFolder);

        // The integrity manifest is fetched before the assembly, so the assembly is never in place
        // without it.
        foreach (var fileName in new[] { IntegrityHelper.GetIntegrityFilePath(assemblyFileName), assemblyFileName })
        {
            // A null URL throws, which stops the remaining files from being downloaded.
            var url = PackageUrlBuilder.BuildBlobItemUrl(options.PackagesOnlineUrl, blobFolderPath, fileName)
                ?? throw new InvalidOperationException("No online packages URL is configured.");
            var filePath = Path.Combine(pluginFolder, fileName);
            // Each file is moved into place right after its own download completes.
            File.Move(await DownloadFileAsync(client, url, filePath, null, cancellationToken), filePath, true);
        }

        _logger.LogInformation("Plugin {pluginId} {version} downloaded to {folder}", pluginId, version, pluginFolder);
        return pluginFolder;
    }

    /// <summary>
    /// Downloads url into a temporary file beside filePath and returns the temporary file's path.
    /// </summary>
    private async Task<string> DownloadFileAsync(HttpClient client, string url, string filePath, Action<double> progress, CancellationToken cancellationToken)
    {
        // A client is created and disposed here only when none was passed; a passed client is left
        // to its owner.
        using var ownClient = client == null ? _httpClientFactory.CreateClient() : null;
        using var response = await (client ?? ownClient).GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        var tempPath = filePath + DOWNLOAD_SUFFIX;
        // The length can be missing; progress is reported only when it is known and above zero,
        // since a null length compares false.
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = new FileStream(tempPath, FileMode.Create, FileAccess.Write);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            if (total > 0)
                progress?.Invoke((double)received / total.Value);
        }

        // The target stream is disposed when this method returns, so the file is closed before the
        // caller moves it.
        return tempPath;
    }
}
