/*
 * Contract for the shared registry of tasks. It creates install, uninstall, download and reboot
 * tasks and holds them in a concurrent dictionary. Callers can look tasks up by id, site, host,
 * operation or started state, and start pending ones in batches.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalService.Packages;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService;

public interface ITaskList
{
    /// <summary>
    /// Exposed as a concurrent dictionary keyed by string, so callers on different threads can read
    /// and change it directly.
    /// </summary>
    ConcurrentDictionary<string, TaskBase> AllTasks { get; }

    /// <summary>
    /// Each creator takes its logger, data access, managers and hub context as arguments rather
    /// than resolving them itself, and returns the new task's properties.
    /// </summary>
    TaskProperties CreateNewInstallTask(
        Guid siteId,
        string hostname,
        string packageName,
        ProductComponentType componentType,
        ILogger logger,
        IDatabaseServiceSites db,
        IOnlinePackagesManager onlinePackagesManager,
        IPackageFolderManager packageFolderManager,
        ServerOptions serverOptions,
        IHubContext<AgentsHub, IAgentsHub> agentsHubContext,
        Guid packageId,
        string arguments);

    /// <summary>
    /// Takes a package file path where install takes a package name and package id, and it needs no
    /// online packages or folder manager.
    /// </summary>
    TaskProperties CreateNewUninstallTask(
        Guid siteId,
        string hostname,
        string packageFilePath,
        ProductComponentType componentType,
        ILogger logger,
        IDatabaseServiceSites db,
        ServerOptions serverOptions,
        IHubContext<AgentsHub, IAgentsHub> agentsHubContext,
        string arguments);

    /// <summary>
    /// Download tasks take no site or host, and report through the packages hub instead of the
    /// agents hub.
    /// </summary>
    TaskProperties CreateNewDownloadTask(
        string packageName,
        ProductComponentType componentType,
        ILogger logger,
        IDatabaseServiceSites dbSites,
        IDatabaseServicePackages dbPackages,
        IOnlinePackagesManager onlinePackagesManager,
        IPackageFolderManager packageFolderManager,
        ServerOptions serverOptions,
        IHubContext<PackagesHub, IPackagesHub> hubContext);

    /// <summary>
    /// Reboot tasks carry no package or arguments, only the site, host and agents hub.
    /// </summary>
    TaskProperties CreateNewRebootTask(
        Guid siteId,
        string hostname,
        ILogger logger,
        IDatabaseServiceSites db,
        IHubContext<AgentsHub, IAgentsHub> agentsHubContext);

    bool HasActiveDownloadTask();

    TaskBase FindById(string id);

    IEnumerable<TaskBase> FindStarted();

    IEnumerable<TaskBase> FindStartedOnHost(string hostname);

    IEnumerable<TaskBase> FindBySiteId(Guid siteId);

    IEnumerable<TaskBase> FindByOperationId(string operationId);

    /// <summary>
    /// The cancellation token comes first, and the optional host name defaults to null.
    /// </summary>
    void StartPendingTasksUpToBatchSize(CancellationToken cancellationToken, string hostname = null);
}
