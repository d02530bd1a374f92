/*
 * Runs as a hosted background service that keeps this agent connected to its server. It starts a
 * SignalR hub client and refreshes the local products metadata JSON once, then loops: each pass
 * polls the server for tasks, runs at most one queued package execution and sometimes reports site
 * info. Install tasks move from server polling into the execution queue, then through download,
 * integrity, signature and hash checks, and the package runs as the current user. Uninstall tasks
 * run a resolved uninstaller path, and reboot tasks restart the machine on Windows and stop the
 * worker. Hub events reuse the same methods, with a static semaphore so task processing never
 * overlaps, and recorded failures in Error decide the process exit code on stop.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using VideoOS.Installation.Manager.Agent.ProductDetails;
using VideoOS.Installation.Manager.Agent.ServerServiceClient;
using VideoOS.Installation.Manager.Agent.SignalR;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Core.ProductDetails;
using VideoOS.Installation.Manager.Core.Security;

namespace VideoOS.Installation.Manager.Agent;

public class ServiceConnectionWorker : BackgroundService
{
    private readonly ILogger<ServiceConnectionWorker> _logger;
    private readonly PackagesSettings _packagesSettings;
    private readonly ServerSettings _serverOptions;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Server API used for task polling, task state updates, package downloads, metadata and site
    /// info reports; it also supplies the last connect and refusal times that steer the loop's
    /// backoff.
    /// </summary>
    private readonly IServerServiceClient _serverService;
    private readonly IOptions<ServerSettings> _serverSettings;
    /// <summary>
    /// Filled in CheckForStartingTaskOnServer and drained one item per pass in
    /// CheckForPendingTasksInQueue; Contains is checked by package file name so the same file is
    /// not queued twice.
    /// </summary>
    private readonly IPackageExecutionQueue _installQueue;
    private readonly IClientCertificateProvider _certificateProvider;
    /// <summary>
    /// Created in InitializeSignalR and set back to null in ExecuteAsync's finally after the hub is
    /// closed, so the loop's null-conditional hub checks do nothing once it is gone.
    /// </summary>
    private AgentsHubClient? _agentsHubClient;
    /// <summary>
    /// Internal cancellation source linked into the loop's token; a Starting reboot task cancels
    /// it, so the worker stops even though the host did not ask it to.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly ProductAndPatchDetailsManager _productAndPatchDetailsManager;
    /// <summary>
    /// Last failure from task processing or site info reporting; StopAsync maps null to exit code 0
    /// and anything else to 42. This class only sets it and never clears it, so one failure during
    /// the run decides the exit code.
    /// </summary>
    private Exception? Error { get; set; }

    private const int ERROR_REBOOT_REQUIRED_EXIT_CODE = 350; /* Valid MSI exit code but reboot required | https://learn.microsoft.com/en-us/windows/win32/msi/error-codes*/
    private const int SUCCESS_REBOOT_REQUIRED_EXIT_CODE = 3010; /* Success, reboot required */

    /// <summary>
    /// PI log folder under the agent's program data folder; it is the fallback -l target in
    /// BuildArgumentsLogsFilePath and the folder RenamePILogs scans after execution.
    /// </summary>
    private static readonly string _piLogsFolderPath = Path.Combine(PathHelper.ProgramDataAgent, "Logs", "PI");

    /// <summary>
    /// Static, so it serializes ProcessPendingTasks across all instances and between the polling
    /// loop and the hub task handler; a count of 1 with a maximum of 1 makes it a mutex.
    /// </summary>
    private static readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    /// <summary>
    /// Base loop delay in seconds; ExecuteAsync multiplies it by the backoff factor.
    /// </summary>
    private const int AUTO_REPORT_TIMEOUT = 30;

    /// <summary>
    /// Local products metadata file inside the packages folder, replaced by TryUpdateMetadataAsync
    /// when the server offers newer content.
    /// </summary>
    private readonly string _productsMetadataFilePath;

    public ServiceConnectionWorker(
        ILoggerFactory loggerFactory,
        IServerServiceClient client,
        IOptions<PackagesSettings> packageSettings,
        IOptions<ServerSettings> serverOptions,
        IPackageExecutionQueue installQueue,
        IClientCertificateProvider certificateProvider)
    {
        _loggerFactory = loggerFactory;
        _serverService = client;
        _serverSettings = serverOptions;
        _installQueue = installQueue;
        _certificateProvider = certificateProvider;
        // The factory is kept as well, because ExecuteNative creates a separate ProcessServices
        // logger for each execution.
        _logger = _loggerFactory.CreateLogger<ServiceConnectionWorker>();
        _packagesSettings = packageSettings.Value;
        _serverOptions = _serverSettings.Value;
        _cancellationTokenSource = new CancellationTokenSource();
        // Metadata-backed helper rooted at the packages folder; it answers log arguments, product
        // names, uninstall paths, registry keys to delete and share usage arguments for a package
        // file name.
        _productAndPatchDetailsManager = new ProductAndPatchDetailsManager(packageSettings.Value.LocalPath);
        _productsMetadataFilePath = Path.Combine(packageSettings.Value.LocalPath, ProductsMetadata.FILE_NAME);
    }

    /// <summary>
    /// Startup order is hub, then metadata refresh, then the loop; cancellation of either token
    /// ends the loop, and the finally block always closes the hub and reports shutdown.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("ServiceConnectionWorker is running..");
        // The linked token cancels on host shutdown or when a reboot task triggers the internal
        // source; every downstream call gets this token, so both paths stop the same work.
        var combinedToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cancellationTokenSource.Token).Token;

        // The hub client and its handlers are set up before the metadata check and the loop, so
        // server notifications can arrive while the loop is waiting.
        InitializeSignalR(NetworkHelper.MachineName, combinedToken);

        // Download and update local metadata JSON if a new version is available.
        await EnsureLatestMetadataAsync(combinedToken);
        try
        {
            // counter cycles from 0 to 9: even values attempt a hub reconnect, and 0 allows a site
            // info report when the hub is connected.
            var counter = 0;
            // Backoff factor for the loop delay; 1 means 30 seconds.
            var delayMultiplier = 1;
            while (!combinedToken.IsCancellationRequested)
            {
                // Reconnect attempt every second pass; a failing StartHub is only logged, so the
                // task polling below still runs.
                if (counter % 2 == 0)
                {
                    try
                    {
                        if (_agentsHubClient?.HubConnection is { State: HubConnectionState.Disconnected })
                        {
                            _logger.LogInformation("SignalR hub is disconnected. Starting hub...");
                            _agentsHubClient.StartHub(_serverOptions.Hostname, _serverOptions.Port, NetworkHelper.MachineName);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Hub connection failed with error: {message}", ex.Message);
                    }
                }

                // get status and site info from the server
                try
                {
                    // Failures are logged and stored in Error, and the loop moves on to the next
                    // pass instead of ending.
                    await ProcessPendingTasks(combinedToken);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error processing pending tasks in ServiceConnectionWorker");
                    Error = e;
                }

                // send site info every 5 minutes due to metadata, that can be updated
                if (_agentsHubClient?.HubConnection is { State: HubConnectionState.Connected } && counter % 10 == 0)
                {
                    // Skipped while the hub is disconnected; a reconnect triggers its own report
                    // through the OnReconnected handler.
                    await ReportSiteInfoToServerAsync(combinedToken);
                }

                // load timings
                var lastConnectedToTheServer = _serverService.GetLastConnectedTime();
                // A last connection time of DateTime.MinValue is treated as never connected, so
                // the one-day reset below does not apply to it.
                var lastRejectedConnectionToTheServer = _serverService.GetLastConnectionRefusedTime();

                // Resets the factor when the last good connection is a day or more old. The
                // comparison below still doubles it when the last refusal is newer, so the next
                // wait becomes 60 seconds instead of growing further.
                if (lastConnectedToTheServer != DateTime.MinValue)
                {
                    var timeSinceLastConnection = DateTime.Now - lastConnectedToTheServer;
                    if (timeSinceLastConnection.TotalDays >= 1)
                        delayMultiplier = 1;
                }

                // Backoff rule: a connection newer than the last refusal resets the wait to 30
                // seconds; otherwise the factor doubles each pass, so repeated refusals give waits
                // of 60, 120, 240 seconds and so on.
                if (lastConnectedToTheServer > lastRejectedConnectionToTheServer)
                    delayMultiplier = 1;
                else
                    delayMultiplier *= 2;

                // WaitAsync with the same token ends the wait as soon as the token cancels; the
                // catch below handles the OperationCanceledException only when it carries the
                // combined token.
                await Task.Delay(TimeSpan.FromSeconds(AUTO_REPORT_TIMEOUT) * delayMultiplier, combinedToken).WaitAsync(combinedToken);
                counter++;
                if (counter >= 10)
                {
                    counter = 0;
                }
            }
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken == combinedToken)
        {
            _logger.LogInformation("ServiceConnectionWorker was cancelled.");
        }
        finally
        {
            // Runs on cancellation and on any exception that escapes the loop: it closes the hub,
            // clears the reference, then tells the server the agent is shutting down.
            if (_agentsHubClient != null)
            {
                await _agentsHubClient.CloseHub();
                _agentsHubClient = null;
            }

            await _serverService.ReportShutDown();
            _logger.LogInformation("ServiceConnectionWorker is stopping.");
        }
    }

    /// <summary>
    /// Guard flag that makes overlapping ReportSiteInfoToServerAsync calls from the loop, a
    /// reconnect, a site info request or a metadata update skip, rather than send a second report.
    /// </summary>
    private bool _isReportingSiteInfo;

    /// <summary>
    /// Collects site info through SystemHelper and sends it to the server. Errors are logged,
    /// stored in Error and not rethrown, so callers such as async void hub handlers need no try
    /// block; the flag is reset in finally, so a failed report does not block later ones.
    /// </summary>
    private async Task ReportSiteInfoToServerAsync(CancellationToken combinedToken)
    {
        if (this._isReportingSiteInfo)
        {
            this._logger.LogInformation("Skip reporting site info due to ongoing report.");
            return;
        }

        try
        {
            this._isReportingSiteInfo = true;
            var siteInfo = SystemHelper.GetSiteInfo(this._productAndPatchDetailsManager);
            await this._serverService.ReportSiteInfoAsync(siteInfo, combinedToken);
            this._logger.LogInformation("Local site info reported to server.");
        }
        catch (Exception e)
        {
            this._logger.LogError("Error reporting SiteInfo in ServiceConnectionWorker: {message}", e.Message);
            this._logger.LogDebug(e, "Error reporting SiteInfo in ServiceConnectionWorker");
            this.Error = e;
        }
        finally
        {
            this._isReportingSiteInfo = false;
        }
    }

    /// <summary>
    /// Creates the hub client with the certificate provider and server settings, starts it when a
    /// host name is given, and wires each hub event to this worker's handlers.
    /// </summary>
    private void InitializeSignalR(string hostName, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Initializing the SignalR hub connection.");
        _agentsHubClient = new(cancellationToken, _certificateProvider, _serverSettings, _logger);
        if (hostName != null)
        {
            _agentsHubClient.StartHub(_serverOptions.Hostname, _serverOptions.Port, hostName);
        }

        _agentsHubClient.OnAgentTaskAdded += AgentsHubClient_OnAgentTaskAdded;
        _agentsHubClient.OnSiteInfoRequested += AgentsHubClient_OnSiteInfoRequested;
        _agentsHubClient.OnMetadataUpdateRequested += AgentsHubClient_OnMetadataUpdateRequested;
        _agentsHubClient.OnValidateSystemRequirementsRequested += AgentsHubClient_OnValidateSystemRequirementsRequested;
        // The reconnect handler uses the combined loop token captured here, not a token supplied
        // by the event.
        _agentsHubClient.OnReconnected += async (_, _) =>
        {
            // Resend site info after reconnect
            await ReportSiteInfoToServerAsync(cancellationToken);
        };
    }

    /// <summary>
    /// The try block keeps exceptions, including a cancellation during the semaphore wait, from
    /// escaping this async void handler. Going through ProcessPendingTasks means it waits for a
    /// running loop pass to finish first.
    /// </summary>
    private async void AgentsHubClient_OnAgentTaskAdded(object? sender, HubTaskArgs e)
    {
        try
        {
            await ProcessPendingTasks(e.CancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing pending tasks after hub task notification");
        }
    }

    /// <summary>
    /// Needs no try block because ReportSiteInfoToServerAsync catches its own exceptions.
    /// </summary>
    private async void AgentsHubClient_OnSiteInfoRequested(object? sender, HubTaskArgs e)
    {
        // Report siteInfo to server
        await ReportSiteInfoToServerAsync(e.CancellationToken);
    }

    /// <summary>
    /// Site info is reported only when a new metadata file was actually written, since
    /// TryUpdateMetadataAsync returns false for no change, no server file and every failure.
    /// </summary>
    private async void AgentsHubClient_OnMetadataUpdateRequested(object? sender, HubTaskArgs e)
    {
        try
        {
            _logger.LogInformation("Metadata update requested by the server.");
            var metadataUpdated = await TryUpdateMetadataAsync(e.CancellationToken);
            if (metadataUpdated)
            {
                _logger.LogInformation("Metadata was updated successfully. Reporting site info...");
                await ReportSiteInfoToServerAsync(e.CancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error processing metadata update request: {message}", ex.Message);
        }
    }

    /// <summary>
    /// Deserializes the requirement set from the server with case-insensitive property names,
    /// validates it locally and reports the per-item results under the request's correlation id.
    /// AllSatisfied is true only when every result is satisfied, and an empty result list gives
    /// true. Any failure, including bad JSON, is only logged, so the server gets no result for that
    /// correlation id.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async void AgentsHubClient_OnValidateSystemRequirementsRequested(object? sender, SystemRequirementsHubArgs e)
    {
        try
        {
            _logger.LogInformation("System requirements validation requested. CorrelationId: {correlationId}", e.CorrelationId);

            // Deserialize the requirements from JSON
            var requirements = JsonSerializer.Deserialize<SystemRequirementsMetadata>(e.RequirementsJson, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            var validator = new SystemRequirementsValidator();
            var results = validator.ValidateAll(requirements);

            // Create the result to send back to server
            var result = new HostSystemRequirementsResult
            {
                HostName = NetworkHelper.MachineName,
                AllSatisfied = results.All(r => r.IsSatisfied),
                Results = results
            };

            // Report results back to server
            await _serverService.ReportSystemRequirementsResultAsync(e.CorrelationId, result, e.CancellationToken);

            _logger.LogInformation("System requirements validation completed and reported. CorrelationId: {correlationId}, AllSatisfied: {allSatisfied}",
                e.CorrelationId, result.AllSatisfied);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating system requirements. CorrelationId: {correlationId}", e.CorrelationId);
        }
    }

    /// <summary>
    /// Under the static semaphore, it first turns server tasks into queue items or direct state
    /// changes, then executes at most one queued item. WaitAsync throws if the token cancels while
    /// waiting, and the release in finally is reached only after a successful wait.
    /// </summary>
    private async Task ProcessPendingTasks(CancellationToken cancellationToken)
    {
        await _semaphoreSlim.WaitAsync(cancellationToken);
        try
        {
            await CheckForStartingTaskOnServer(cancellationToken);
            await CheckForPendingTasksInQueue(cancellationToken);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// Dequeues one item and runs it. For installs it reports Uploading and gets the package onto
    /// disk if needed, then runs a chain of checks, each of which ends the task in Error through
    /// TaskSetError: properties, signer, file presence, integrity sidecar, readable file
    /// properties, file integrity, signature with matching signer, and hash. Uninstalls use the
    /// path resolved when the item was queued, and execution, site info reporting and PI log
    /// renaming follow for both.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task CheckForPendingTasksInQueue(CancellationToken cancellationToken)
    {
        if (_installQueue is { IsEmpty: false } && _installQueue.TryDequeue(out var task))
        {
            // GetFileName drops any directory part of the server's file name, so the download
            // target stays inside the packages folder.
            var fileName = Path.GetFileName(task.TaskProperties.PackageFileName);
            string filePath;

            if (task.TaskProperties.TaskType == TaskType.Install)
            {
                filePath = Path.GetFullPath(Path.Combine(_packagesSettings.LocalPath, fileName));

                // Uploading is reported before the download, so the server sees activity during a
                // long transfer.
                task.TaskProperties.State = TaskState.Uploading;
                task.TaskProperties.Progress = 0;
                task.TaskProperties.ProgressText = "Uploading...";
                await _serverService.UpdateTaskAsync(task.TaskProperties, cancellationToken);

                // An on-disk package is only safe to install when its version matches the server-known
                // version (checked before the server IntegrityData is materialized as the sidecar file).
                var packageAlreadyPresent = File.Exists(filePath);
                var onDiskVersionMatches = packageAlreadyPresent && OnDiskFileMatchesExpectedVersion(filePath, task.PackageProperties?.Version);
                var cachedIntegrityFile = filePath + Package.INTEGRITY_DATA_FILE_EXTENSION;
                // The sidecar's presence matters only when the on-disk file is kept; after a
                // download the sidecar is always rewritten from the server's data further down.
                var (needsDownload, useExistingIntegrityFile) = ResolvePackageAcquisition(packageAlreadyPresent, onDiskVersionMatches, File.Exists(cachedIntegrityFile));

                if (needsDownload)
                {
                    if (packageAlreadyPresent)
                    {
                        _logger.LogInformation("Package {name} on disk at {path} does not match expected version {version}. Re-downloading from server.", fileName, filePath, task.PackageProperties?.Version);
                    }
                    else
                    {
                        _logger.LogInformation("Downloading package {name} from server to {path}", fileName, filePath);
                    }
                    // DownloadPackageAsync takes the package id from the task properties, so it
                    // does not depend on PackageProperties, which is checked only afterwards.
                    if (!await _serverService.DownloadPackageAsync(task.TaskProperties.PackageId, filePath, cancellationToken))
                    {
                        _logger.LogError("Unable to install package {name}: Download failed", fileName);
                        await TaskSetError(task.TaskProperties, "Download failed", cancellationToken);
                        return;
                    }
                }
                else
                {
                    _logger.LogInformation("Package {name} with version {version} is already present on disk at {path}. Skipping download.", fileName, task.PackageProperties?.Version, filePath);
                }

                if (task.PackageProperties == null)
                {
                    _logger.LogError("Unable to install package {name}: Invalid package properties", fileName);
                    await TaskSetError(task.TaskProperties, "Invalid package properties", cancellationToken);
                    return;
                }

                if (string.IsNullOrEmpty(task.PackageProperties.Signer))
                {
                    _logger.LogError("Unable to install package {name}: Invalid signer", fileName);
                    await TaskSetError(task.TaskProperties, "Invalid signer", cancellationToken);
                    return;
                }

                // Confirms the package is on disk whichever branch ran above.
                if (!File.Exists(filePath))
                {
                    _logger.LogError("Unable to install package {name}: File not found", fileName);
                    await TaskSetError(task.TaskProperties, "File not found on Agent", cancellationToken);
                    return;
                }

                _logger.LogDebug("Package already present: {packageAlreadyPresent}; use existing integrity: {use}, file path: {path}", packageAlreadyPresent, useExistingIntegrityFile, filePath);
                // Skipped only when a version-matched on-disk package already has a sidecar;
                // otherwise the server's IntegrityData replaces any existing sidecar before the
                // file properties are read.
                if (!useExistingIntegrityFile && !WritePackageIntegrityDataToFile(task, filePath))
                {
                    _logger.LogError("Unable to install package {name}: Failed to write integrity data to file", fileName);
                    await TaskSetError(task.TaskProperties, "Failed to write integrity data to file", cancellationToken);
                    return;
                }

                // The known component type and version from the metadata are passed as hints to
                // Package.GetProperties; when the manager returns null, both hints are null.
                var knownProductInfo = _productAndPatchDetailsManager.TryGetKnownPackageVersionAndType(fileName);

                var fileProperties = await Package.GetProperties(filePath, _logger, knownProductInfo?.ProductComponentType, knownProductInfo?.Version);
                if (fileProperties == null)
                {
                    _logger.LogError("Unable to install package {name}: Failed to get package properties", fileName);
                    await TaskSetError(task.TaskProperties, $"Failed to get package properties for file {filePath}", cancellationToken);
                    return;
                }

                var integrityResult = IntegrityHelperExtensions.CheckFileIntegrity(fileProperties, filePath, _logger);
                if (!integrityResult)
                {
                    _logger.LogError("Unable to install package {name}: Invalid file integrity", fileName);
                    await TaskSetError(task.TaskProperties, "Invalid file integrity", cancellationToken);
                    return;
                }

                // The signer comparison ignores case; a file with a valid signature but a
                // different signer than the server expects is rejected in the same way as one with
                // an invalid signature.
                if (!fileProperties.IsPackageSignatureValid || fileProperties.Signer == null || !fileProperties.Signer.Equals(task.PackageProperties.Signer, StringComparison.InvariantCultureIgnoreCase))
                {
                    _logger.LogError("Unable to install package {name}: Invalid digital signature", fileName);
                    await TaskSetError(task.TaskProperties, "Invalid digital signature", cancellationToken);
                    return;
                }

                if (!task.PackageProperties.Hash.Equals(fileProperties.Hash))
                {
                    _logger.LogError("Unable to install package {name}: Invalid hash", fileName);
                    await TaskSetError(task.TaskProperties, "Invalid hash", cancellationToken);
                    return;
                }

                // An install that passes every check is reported at 50 percent; the shared update
                // below sends this state before the process starts.
                task.TaskProperties.State = TaskState.Running;
                task.TaskProperties.Progress = 50;
                task.TaskProperties.ProgressText = "Installing...";
            }
            else // TaskType.Uninstall
            {
                // FileName holds the uninstaller path resolved in CheckForStartingTaskOnServer,
                // not a file under the packages folder.
                filePath = task.PackageProperties?.FileName;
                task.TaskProperties.State = TaskState.Running;
                task.TaskProperties.Progress = 0;
                task.TaskProperties.ProgressText = "Uninstalling...";
            }

            // Shared update for both task types: Running at 50 for installs and Running at 0 for
            // uninstalls.
            await _serverService.UpdateTaskAsync(task.TaskProperties, cancellationToken);
            try
            {
                // ExecuteNative already reports the final task state. This block only adds site
                // info, with PendingReboot when the exit code is 350 or 3010.
                int exitCode = await ExecuteNative(filePath!, task, cancellationToken);
                // Site info is read after the process exits, so it reflects the state the package
                // left behind.
                var siteInfo = SystemHelper.GetSiteInfo(_productAndPatchDetailsManager);

                // Report reboot required status to server
                if (IsRebootRequired(exitCode))
                {
                    siteInfo.Status = HostStatus.PendingReboot;
                }

                await _serverService.ReportSiteInfoAsync(siteInfo, cancellationToken);
            }
            catch (Exception ex)
            {
                // An exception from ExecuteNative or from the site info report ends the task in
                // Error with no exit code; this update replaces any final state ExecuteNative had
                // already sent.
                _logger.LogError("Failed to execute package {name}. Exception: {exception}", fileName, ex.ToString());
                task.TaskProperties.State = TaskState.Error;
                task.TaskProperties.PackageExecutionExitCode = null;
                task.TaskProperties.Progress = 100;
                task.TaskProperties.Error = new TaskError { ErrorText = ex.Message };
                await _serverService.UpdateTaskAsync(task.TaskProperties, cancellationToken);
                // Report SiteInfo even when an exception occurred to ensure server has full information
                await ReportSiteInfoToServerAsync(cancellationToken);
            }

            // Renaming runs whenever the PI folder exists, including after a failed execution; the
            // early returns above skip it.
            if (Directory.Exists(_piLogsFolderPath))
            {
                RenamePILogs(filePath, task.TaskProperties.TaskType);
            }
        }
    }

    /// <summary>
    /// Decides whether the agent must download the package from the server (when it is missing on disk or
    /// its on-disk version does not match) and whether it can reuse a cached integrity sidecar file.
    /// </summary>
    internal static (bool needsDownload, bool useExistingIntegrityFile) ResolvePackageAcquisition(bool packageAlreadyPresent, bool onDiskVersionMatches, bool integrityFileExists)
    {
        // Download when the package is missing or its on-disk version does not match the expected version.
        var needsDownload = !packageAlreadyPresent || !onDiskVersionMatches;
        // Only reuse the cached integrity sidecar for an on-disk package whose version matches.
        var useExistingIntegrityFile = packageAlreadyPresent && onDiskVersionMatches && integrityFileExists;
        // Truth table: missing file gives (true, false); present with a different version gives
        // (true, false); present, matching and with a sidecar gives (false, true); present and
        // matching without a sidecar gives (false, false).
        return (needsDownload, useExistingIntegrityFile);
    }

    /// <summary>
    /// Determines whether the on-disk file version matches the version expected from the server.
    /// </summary>
    private bool OnDiskFileMatchesExpectedVersion(string filePath, Version? expectedVersion)
    {
        if (expectedVersion == null)
        {
            // No expected version known - keep the legacy behaviour and trust the on-disk package.
            return true;
        }

        // Stays null when the version resource cannot be read or parsed, which
        // ExpectedVersionMatches turns into a mismatch and so a download.
        Version? onDiskVersion = null;
        try
        {
            var onDiskInfo = FileVersionInfo.GetVersionInfo(filePath);
            var productVersion = onDiskInfo.ProductVersion;
            // Version.TryParse needs two to four numeric components, so a product version such as
            // 1.2.3 parses but one with a text suffix such as 1.2.3-beta does not.
            if (!Version.TryParse(productVersion, out onDiskVersion))
            {
                _logger.LogWarning("Could not parse product version '{productVersion}' for '{filePath}'; treating on-disk package as stale.", productVersion, filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Could not read file version for '{filePath}': {message}; treating on-disk package as stale.", filePath, ex.Message);
        }

        return ExpectedVersionMatches(onDiskVersion, expectedVersion);
    }

    /// <summary>
    /// Pure comparison helper: an on-disk version matches only when it is known and equals the expected version.
    /// </summary>
    internal static bool ExpectedVersionMatches(Version? onDiskVersion, Version? expectedVersion)
    {
        if (expectedVersion == null)
        {
            return true;
        }
        if (onDiskVersion == null)
        {
            return false;
        }
        // Version equality compares every component, so 1.2 and 1.2.0 are not equal, because an
        // unset build number differs from 0.
        return onDiskVersion.Equals(expectedVersion);
    }

    /// <summary>
    /// Tags up to two of the newest PI logs for the package with the task type. Example:
    /// Hotfix_{X}.msp.log becomes Hotfix.msp.log and then Hotfix.msp_Install.log. An error such as
    /// a target name that already exists is logged, and the files after it are left unchanged.
    /// </summary>
    private void RenamePILogs(string filePath, TaskType taskType)
    {
        try
        {
            var hotfixFileName = Path.GetFileNameWithoutExtension(filePath);
            // The match is against the full path and uses the package file name without extension;
            // results are ordered newest first by creation time and limited to two.
            var files = Directory.GetFiles(_piLogsFolderPath).Where(file => file.Contains(hotfixFileName)).OrderByDescending(File.GetCreationTime).Take(2);
            if (files == null)
            {
                return;
            }

            foreach (var logFile in files)
            {
                var originalFile = logFile;
                // Removes a braced segment, and the one character before it, up to the .msp part
                // of the name.
                if (logFile.Contains('{', StringComparison.CurrentCulture) && logFile.Contains(".msp", StringComparison.CurrentCulture))
                {
                    originalFile = logFile[..(logFile.IndexOf('{') - 1)] + logFile[logFile.IndexOf(".msp")..];
                }

                var extension = Path.GetExtension(originalFile);
                // The task type suffix goes before the last extension only.
                originalFile = Path.GetFileNameWithoutExtension(originalFile) + $"_{taskType}" + extension;
                var fileInfo = new FileInfo(logFile);
                fileInfo.MoveTo(Path.Combine(_piLogsFolderPath, originalFile));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to rename PI logs for package {name}. Exception: {exception}", filePath, ex);
        }
    }

    /// <summary>
    /// Polls the server's task list and handles each task by state and type. Install and Uninstall
    /// tasks in Starting or Error become queue items, so a task left in Error is looked at again on
    /// each pass. Reboot tasks in Starting move to Running and trigger a restart, and a reboot task
    /// later seen in Running is marked Done.
    /// </summary>
    private async Task CheckForStartingTaskOnServer(CancellationToken cancellationToken)
    {
        var tasks = await _serverService.GetTasksAsync(cancellationToken);
        foreach (var task in tasks)
        {
            if (task.State is TaskState.Starting or TaskState.Error)
            {
                switch (task.TaskType)
                {
                    case TaskType.Install:
                        // The returned package carries the signer, hash, version and integrity
                        // data that CheckForPendingTasksInQueue checks against the file.
                        var package = await _serverService.GetPackageForInstallationAsync(task.PackageId, cancellationToken);
                        if (package == null)
                        {
                            _logger.LogWarning("Package was not found on server {packageid}", task.PackageId);
                            await TaskSetError(task, "Package was not found on server", cancellationToken);
                            continue;
                        }

                        // Checking by file name keeps repeated polls from queuing the same package
                        // again while it still waits for execution.
                        if (_installQueue.Contains(package.FileName))
                        {
                            _logger.LogInformation("Package with the same file name already exist in execution queue {name}", package.FileName);
                            continue;
                        }

                        if (task.ShareUsageData)
                        {
                            // Example: Arguments "/quiet" with the argument "X" become "/quiet X";
                            // with no arguments, TrimStart removes the leading space and leaves
                            // "X".
                            var shareUsageDataArg = _productAndPatchDetailsManager.GetShareUsageDataArgument(package.FileName);
                            if (!string.IsNullOrEmpty(shareUsageDataArg))
                            {
                                task.Arguments = (task.Arguments + " " + shareUsageDataArg).TrimStart();
                                _logger.LogInformation(
                                    "Share usage data argument '{arg}' appended for task {taskId}, package: {package}",
                                    shareUsageDataArg, task.Id, package.FileName);
                            }
                        }

                        var installItem = new PackageExecutionQueueItem
                        {
                            TaskProperties = task,
                            PackageProperties = package,
                        };
                        _installQueue.Enqueue(installItem);

                        _logger.LogInformation("A starting task on server has been queued for installation. TaskID: {task}, file: '{file}', version: '{version}'.", task.Id, package.FileName, package.Version);

                        break;
                    case TaskType.Uninstall:
                        // Resolution order: the path sent with the task, then the uninstall path
                        // the metadata manager derives from component type and file name, then a
                        // check of installed products.
                        var packageFilePath = task.PackageFileName;
                        if (string.IsNullOrEmpty(packageFilePath) || !File.Exists(packageFilePath))
                        {
                            packageFilePath = _productAndPatchDetailsManager.GetPackageUninstallPath(task.ComponentType, task.PackageFileName);
                        }

                        if (string.IsNullOrEmpty(packageFilePath) || !File.Exists(packageFilePath))
                        {
                            // No usable uninstaller: the task is marked Done when no installed
                            // product has the component type or that product is not patched, and
                            // fails only when a patched product remains.
                            var installedProducts = _productAndPatchDetailsManager.LoadInstalledProducts();
                            var product = installedProducts.FirstOrDefault(p => p.ComponentType == task.ComponentType);

                            if (product == null)
                            {
                                _logger.LogInformation("Uninstall path not found for task {taskId}, but the package ({fileName}) is no longer installed. Marking task as done.", task.Id, task.PackageFileName);
                            }
                            else if (!product.Patched)
                            {
                                _logger.LogInformation("Uninstall path not found for task {taskId}, but the patch for package ({fileName}) is no longer installed. Marking task as done.", task.Id, task.PackageFileName);
                            }
                            else
                            {
                                _logger.LogError("Failed to execute package - uninstall path not found - {filePath}", packageFilePath);
                                await TaskSetError(task, "Uninstall path not found", cancellationToken);
                                continue;
                            }

                            // Site info is reported at once, so the server sees the current
                            // installed state alongside the task it just closed.
                            task.State = TaskState.Done;
                            task.Progress = 100;
                            task.ProgressText = "Done";
                            await _serverService.UpdateTaskAsync(task, cancellationToken);

                            var siteInfo = SystemHelper.GetSiteInfo(_productAndPatchDetailsManager);
                            await _serverService.ReportSiteInfoAsync(siteInfo, cancellationToken);
                            continue;
                        }

                        // Uninstall items get a minimal properties object whose FileName is the
                        // resolved uninstaller path that CheckForPendingTasksInQueue executes.
                        var uninstallItem = new PackageExecutionQueueItem
                        {
                            TaskProperties = task,
                            PackageProperties = new PackagePropertiesDTO
                            {
                                ComponentType = task.ComponentType,
                                FileName = packageFilePath
                            }
                        };
                        // Task arguments become the uninstall parameters that ExecuteNative passes
                        // to the process.
                        if (!string.IsNullOrEmpty(task.Arguments))
                        {
                            uninstallItem.PackageProperties.UninstallParameters = task.Arguments;
                        }

                        _installQueue.Enqueue(uninstallItem);

                        _logger.LogInformation("A starting task on server has been queued for uninstallation. TaskID: {task}, Package: {package}", task.Id, packageFilePath);
                        break;

                    case TaskType.Reboot: // only when starting is it necessary to flag the task as done after sending the restart command
                        // An Error reboot task is neither rebooted again nor changed.
                        if (task.State != TaskState.Starting)
                        {
                            break;
                        }

                        // Running is stored on the server before shutting down. After the
                        // restart, the branch below sees it and marks the task Done.
                        task.State = TaskState.Running;
                        task.Progress = 50;
                        // If the server does not accept the Running state, no restart happens in
                        // this pass.
                        var statusUpdateSuccess = await _serverService.UpdateTaskAsync(task, cancellationToken);
                        if (!statusUpdateSuccess)
                        {
                            break;
                        }

                        _logger.LogInformation("Starting process shutdown/restart for task {taskId}", task.Id);

                        // "/r" restarts the machine using the default shutdown delay. Off Windows
                        // the machine is not restarted: only this worker stops.
                        if (OperatingSystem.IsWindows())
                        {
                            Process.Start("shutdown.exe", "/r");
                        }

                        // Cancelling the internal source ends the loop through the combined token;
                        // ExecuteAsync's finally then closes the hub and reports shutdown.
                        _cancellationTokenSource.Cancel();
                        _logger.LogInformation("Triggered cancellation to stop the service.");
                        break;
                }
            }
            else if (task?.State == TaskState.Running && task.TaskType == TaskType.Reboot)
            {
                task.State = TaskState.Done;
                task.Progress = 100;
                _logger.LogInformation("Update Reboot task {taskId} as done.", task.Id);
                await _serverService.UpdateTaskAsync(task, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Executes package
    /// For Install => Creates a process to execute the package in the current user session
    /// For Uninstall => executes the existing uninstall executable located in the agent
    /// </summary>
    /// <returns>Process exit code or error code (positive value) for runtime exceptions</returns>
    private async Task<int> ExecuteNative(string fullPath, PackageExecutionQueueItem task, CancellationToken cancellationToken)
    {
        FileHelper.UnblockFile(fullPath);

        var taskType = task.TaskProperties.TaskType;
        // Installs take the task arguments and uninstalls take the parameters copied into the
        // queue item; either may be null, and then BuildArgumentsLogsFilePath appends only its log
        // argument.
        var arguments = taskType == TaskType.Install
            ? task.TaskProperties.Arguments
            : task.PackageProperties.UninstallParameters;
        var args = BuildArgumentsLogsFilePath(task.TaskProperties, arguments, fullPath);

        _logger.LogInformation("Starting process for task of type '{taskType}' and file '{filePath}' with args '{arguments}'", taskType, fullPath, args);

        var logger = _loggerFactory.CreateLogger<ProcessServices>();
        // If we're installing a package, configure task specific directory permissions to ensure temporary MSI/setup executables can be executed.
        if (taskType == TaskType.Install)
        {
            SystemHelper.ConfigureTaskFilePermissions(fullPath, _packagesSettings.LocalPath, logger);
            // Delete registry keys before the installation of the package
            DeleteRegistryKeys(_productAndPatchDetailsManager.GetRegistryKeysToDeleteOnInstall(task.TaskProperties.PackageFileName));
        }

        // Runs as the current user with the packages folder as working directory; the result
        // carries the exit code and any error text reported for the process.
        var processResult = SystemHelper.StartProcessAsCurrentUser(
            processCommandLine: fullPath,
            arguments: args,
            processWorkingDirectory: _packagesSettings.LocalPath,
            logger: logger);

        // Outcomes: 0 gives Done. 3010 gives Done and the file is added to ExpectingRebootFiles.
        // 350 gives Error and the file is also added. Any other code gives Error.
        task.TaskProperties.PackageExecutionExitCode = processResult.ExitCode;
        // Error text is set for every outcome; GetErrorText gives an empty string for 0 and 3010
        // unless the process reported its own error text.
        task.TaskProperties.Error = new TaskError { ErrorText = GetErrorText(processResult.ExitCode, processResult.Error) };
        task.TaskProperties.Progress = 100;
        // Progress text is Done for every outcome, including errors; State is what tells them
        // apart.
        task.TaskProperties.ProgressText = "Done";
        if (processResult.ExitCode == 0)
        {
            _logger.LogInformation("Executing package '{fullPath}' has finished successfully.", fullPath);
            task.TaskProperties.State = TaskState.Done;
            // A clean exit removes the path from ExpectingRebootFiles, undoing an entry an earlier
            // reboot-requiring run of the same path may have added.
            SystemHelper.ExpectingRebootFiles.Remove(fullPath);
            if (taskType == TaskType.Uninstall)
            {
                // Delete registry keys after the uninstallation of the package
                DeleteRegistryKeys(_productAndPatchDetailsManager.GetRegistryKeysToDeleteAfterUninstall(task.TaskProperties.PackageFileName));
            }
        }
        else if (processResult.ExitCode == SUCCESS_REBOOT_REQUIRED_EXIT_CODE)
        {
            // Successful execution but reboot required - treat as Done
            _logger.LogInformation("Executing package '{fullPath}' has finished successfully but requires a reboot to complete. Exit code: {exitCode}.", fullPath, processResult.ExitCode);
            task.TaskProperties.State = TaskState.Done;
            SystemHelper.ExpectingRebootFiles.Add(fullPath);
        }
        else
        {
            _logger.LogError("Executing package '{fullPath}' was not successful. Exit code: {exitCode}. Error text: '{error}'.", fullPath, processResult.ExitCode, task.TaskProperties.Error?.ErrorText);
            task.TaskProperties.State = TaskState.Error;
            if (processResult.ExitCode == ERROR_REBOOT_REQUIRED_EXIT_CODE)
            {
                SystemHelper.ExpectingRebootFiles.Add(fullPath);
            }
        }

        // The final state is sent here, before the caller reports site info.
        await _serverService.UpdateTaskAsync(task.TaskProperties, cancellationToken);
        return processResult.ExitCode;
    }

    /// <summary>
    /// Delete registry keys from the keysToDelete list
    /// </summary>
    /// <param name="keysToDelete">List of registry keys to delete</param>
    private void DeleteRegistryKeys(List<string> keysToDelete)
    {
        foreach (var keyPath in keysToDelete)
        {
            try
            {
                var separatorIndex = keyPath.IndexOf('\\');
                if (separatorIndex < 0)
                {
                    _logger.LogWarning("Invalid registry key path (no separator found): '{keyPath}'", keyPath);
                    continue;
                }

                var rootKeyName = keyPath.Substring(0, separatorIndex);
                var subKeyName = keyPath[(separatorIndex + 1) ..];

                // Hive names are matched after upper-casing, so hklm and HKLM both work.
                var rootKey = rootKeyName.ToUpperInvariant() switch
                {
                    "HKEY_LOCAL_MACHINE" or "HKLM" => Registry.LocalMachine,
                    "HKCU" or "HKEY_CURRENT_USER" => Registry.CurrentUser,
                    "HKCR" or "HKEY_CLASSES_ROOT" => Registry.ClassesRoot,
                    "HKEY_USERS" or "HKU" => Registry.Users,
                    _ => null
                };

                if (rootKey == null)
                {
                    _logger.LogWarning("Unknown registry hive in key path '{keyPath}'", keyPath);
                    continue;
                }

                // Deletes the key with all its subkeys; throwOnMissingSubKey false means a missing
                // key raises no exception.
                rootKey.DeleteSubKeyTree(subKeyName, throwOnMissingSubKey: false);
                _logger.LogInformation("Deleted registry key '{keyPath}'.", keyPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete registry key '{keyPath}'.", keyPath);
            }
        }
    }

    private string BuildArgumentsLogsFilePath(TaskProperties taskProperties, string? args, string filePath)
    {
        // Packages with a known log argument get a log file in a product-specific folder.
        //    * The product name is retrieved from the metadata, falling back to the filename.
        //    * Otherwise -l with a path in the PI logs folder is used; not all PIs honour it, so the log files are renamed afterwards

        var fileName = taskProperties.PackageFileName;
        var productLogArg = _productAndPatchDetailsManager.GetLogPathArgument(fileName);
        if (!string.IsNullOrEmpty(productLogArg))
        {
            var productName = _productAndPatchDetailsManager.GetProductName(fileName)
                              ?? Path.GetFileNameWithoutExtension(filePath);

            var invalidChars = Path.GetInvalidFileNameChars();
            // Characters not allowed in file names are replaced with '_', so A:B becomes A_B.
            var safeFolderName = new string(productName
                .Select(ch => invalidChars.Contains(ch) ? '_' : ch)
                .ToArray());

            // Only an empty product name leads here, because the replacement keeps the length.
            if (string.IsNullOrEmpty(safeFolderName))
            {
                safeFolderName = Path.GetFileNameWithoutExtension(filePath);
            }

            var logsRoot = Path.Combine(PathHelper.ProgramDataAgent, "Logs", safeFolderName);
            Directory.CreateDirectory(logsRoot);

            var hotfixFileName = Path.GetFileNameWithoutExtension(filePath);
            // Local time with one-second resolution, the same format the fallback below uses.
            var logSuffix = DateTime.Now.ToString("yyyyMMddHHmmss");

            var logFileName = hotfixFileName + "_" + logSuffix + ".log";
            var logFilePath = Path.Combine(logsRoot, logFileName);

            // If the argument already ends with '=', do not add another one before the quoted path
            var separator = productLogArg.EndsWith('=') ? "" : "=";
            args += " " + productLogArg + separator + "\"" + logFilePath + "\"";

            return args;
        }

        // Fallback to default log path
        var folderPath = _piLogsFolderPath;
        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }

        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
        var suffix = DateTime.Now.ToString("yyyyMMddHHmmss");
        var logFileNameDefault = fileNameWithoutExtension + "_" + suffix + ".log";
        var logFilePathDefault = Path.Combine(folderPath, logFileNameDefault);
        // The -l argument is added for every package without a product-specific log argument;
        // RenamePILogs later tags whatever logs land in the PI folder.
        args += " -l \"" + logFilePathDefault + "\"";

        return args;
    }

    /// <summary>
    /// Marks the task failed at 100 percent with the given text, clears the progress text and sends
    /// the update; every caller returns or skips the task right after.
    /// </summary>
    private async Task TaskSetError(TaskProperties taskProperties, string errorText, CancellationToken cancellationToken)
    {
        taskProperties.State = TaskState.Error;
        taskProperties.Progress = 100;
        taskProperties.Error = new TaskError { ErrorText = errorText };
        taskProperties.ProgressText = string.Empty;
        await _serverService.UpdateTaskAsync(taskProperties, cancellationToken);
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("ServiceConnectionWorker started at: {time}", DateTimeOffset.Now);
        return base.StartAsync(cancellationToken);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        // Set before base.StopAsync waits for ExecuteAsync to finish, so a failure recorded during
        // that wait does not change the exit code.
        Environment.ExitCode = this.Error == null ? 0 : 42;
        _logger.LogInformation("ServiceConnectionWorker stopped at: {time}", DateTimeOffset.Now);
        return base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Both 350 and 3010 count as needing a reboot, whichever State ExecuteNative chose for them.
    /// </summary>
    private static bool IsRebootRequired(int exitCode) =>
        exitCode == ERROR_REBOOT_REQUIRED_EXIT_CODE || exitCode == SUCCESS_REBOOT_REQUIRED_EXIT_CODE;

    /// <summary>
    /// Process error text wins when present; otherwise the exit code picks a message, with 0 and
    /// 3010 giving empty text and an unmatched code such as 7 giving "Exit code 7".
    /// </summary>
    private static string GetErrorText(int? processExitCode, string processError)
    {
        if (!string.IsNullOrWhiteSpace(processError))
        {
            return processError;
        }
        return processExitCode switch
        {
            SUCCESS_REBOOT_REQUIRED_EXIT_CODE => string.Empty,
            0 => string.Empty,
            -1 => "Unknown error",
            -25 => "Patch Installer SQL timeout error. User installing the package may have restricted permissions to update DB.",
            -2 => "Administrative privileges required",
            _ => $"Exit code {processExitCode}"
        };
    }

    /// <summary>
    /// Writes the server's IntegrityData next to the package with the integrity extension. Null
    /// properties or data, and any file error, are logged and give false rather than an exception,
    /// so the caller can fail the task.
    /// </summary>
    private bool WritePackageIntegrityDataToFile(PackageExecutionQueueItem task, string filePath)
    {
        try
        {
            if (task.PackageProperties == null || task.PackageProperties.IntegrityData == null)
            {
                throw new ArgumentNullException("Package properties or integrity data is null");
            }

            string filePathForIntegrityData = filePath + Package.INTEGRITY_DATA_FILE_EXTENSION;
            // Always write the server-provided integrity data; remove any stale sidecar first.
            if (File.Exists(filePathForIntegrityData))
            {
                File.Delete(filePathForIntegrityData);
            }

            File.WriteAllText(filePathForIntegrityData, task.PackageProperties.IntegrityData);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to write integrity data to file {filePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// Called once at startup before the loop; its result only changes what is logged.
    /// </summary>
    private async Task EnsureLatestMetadataAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Checking for the latest metadata JSON...");
        var metadataUpdated = await TryUpdateMetadataAsync(cancellationToken);
        if (metadataUpdated)
        {
            _logger.LogInformation("Metadata was updated successfully.");
        }
    }

    /// <summary>
    /// Returns true only when newer, supported metadata was written to disk. Order: read the local
    /// file if present, fetch the server JSON, parse it, reject an unsupported schema, compare
    /// content versions, then write. Every failure is logged and gives false, leaving the local
    /// file as it was.
    /// </summary>
    private async Task<bool> TryUpdateMetadataAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Read the existing metadata JSON file
            ProductsMetadata? existingMetadata = null;
            if (File.Exists(_productsMetadataFilePath))
            {
                try
                {
                    // An unreadable or unparsable local file leaves existingMetadata null, which
                    // later lets any supported server copy replace it.
                    var existingJson = await File.ReadAllTextAsync(_productsMetadataFilePath, cancellationToken);
                    existingMetadata = ProductsMetadata.Deserialize(existingJson);
                    _logger.LogInformation("Loaded existing metadata JSON from: {path}", _productsMetadataFilePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to read or parse existing metadata JSON: {message}", ex.Message);
                }
            }

            // Ask the server for the latest metadata JSON
            var latestJson = await _serverService.GetLatestMetadataJsonAsync(cancellationToken);
            if (string.IsNullOrEmpty(latestJson))
            {
                // Server has no JSON metadata file
                return false; // Return false so caller doesn't report site info unnecessarily
            }
            ProductsMetadata? latestMetadata;
            try
            {
                latestMetadata = ProductsMetadata.Deserialize(latestJson);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to parse the latest metadata JSON: {message}", ex.Message);
                return false;
            }
            if (latestMetadata == null)
            {
                _logger.LogError("Latest metadata JSON is missing.");
                return false;
            }

            _logger.LogDebug(
                "Server metadata schema version: {schemaVersion}, content version: {contentVersion}, supported schema version: {supportedVersion}.",
                latestMetadata.SchemaVersion, latestMetadata.ContentVersion, ProductsMetadata.SupportedSchemaVersion);

            // An unsupported schema version is never applied - the agent keeps its current metadata.
            if (!latestMetadata.IsSchemaSupported())
            {
                _logger.LogError(
                    "Rejecting metadata update: schema version {schemaVersion} is not supported by this agent (supported: {supportedVersion}).",
                    latestMetadata.SchemaVersion, ProductsMetadata.SupportedSchemaVersion);
                return false;
            }

            // The update decision is driven by the content version, not the schema version.
            if (existingMetadata != null && !latestMetadata.HasNewerContentThan(existingMetadata.ContentVersion))
            {
                _logger.LogDebug("No update required. Existing metadata content version ({existingVersion}) is up-to-date.",
                    existingMetadata.ContentVersion);
                return false; // Return false so caller doesn't report site info unnecessarily
            }

            // Write the new JSON to local file, overwriting existing if present
            try
            {
                // The server JSON text is written exactly as received, not re-serialized from the
                // parsed object.
                await File.WriteAllTextAsync(_productsMetadataFilePath, latestJson, cancellationToken);
                _logger.LogInformation(
                    "Updated metadata JSON written to: {Path} (schema version: {SchemaVersion}, content version: {ContentVersion}).",
                    _productsMetadataFilePath, latestMetadata.SchemaVersion, latestMetadata.ContentVersion);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to write updated metadata JSON to file: {message}", ex.Message);
                return false;
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside the inner blocks, such as an error from the server request.
            _logger.LogError("Error in TryUpdateMetadataAsync: {message}", ex.Message);
            return false;
        }
    }
}
