/*
 * Keeps install, uninstall, download and reboot tasks in one in-memory map keyed by a short random
 * id, and decides which pending ones start. The create methods build a Pending TaskProperties
 * record, wrap it in the matching TaskBase subclass and store it, returning that same record so
 * later state changes stay visible to the caller. StartPendingTasksUpToBatchSize claims Pending
 * tasks as Starting under a lock, skipping hosts that already have an active task and capping
 * Install and Download tasks, then calls ExecuteTask on each outside the lock. The Find methods
 * are deferred LINQ filters over the live map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalService.Packages;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService;

internal class TaskList: ITaskList
{
    /// <summary>
    /// Options are read through CurrentValue at each use, so a changed agent port or batch size
    /// applies to tasks created or batches built afterwards, not to existing ones.
    /// </summary>
    private IOptionsMonitor<AgentsOptions> agentOptions;
    private IOptionsMonitor<ServerOptions> serverOptions;
    private readonly ILogger<TaskList> _logger;
    /// <summary>
    /// Serializes the select-and-claim phase so two concurrent callers cannot both pick the same
    /// Pending task or both count the same free batch slot.
    /// </summary>
    private readonly System.Threading.Lock _startPendingLock = new System.Threading.Lock();

    public TaskList(IOptionsMonitor<AgentsOptions> agentOptions, IOptionsMonitor<ServerOptions> serverOptions, ILogger<TaskList> logger)
    {
        this.agentOptions = agentOptions;
        this.serverOptions = serverOptions;
        _logger = logger;
        AllTasks = new ConcurrentDictionary<string, TaskBase>();
    }

    /// <summary>
    /// Enumerating this ConcurrentDictionary does not throw when other threads add entries, so the
    /// Find queries may see or miss tasks added while they run.
    /// </summary>
    public ConcurrentDictionary<string, TaskBase> AllTasks { get; }

    public TaskBase FindById(string id)
    {
        if (!AllTasks.TryGetValue(id, out var task))
            return null;
        return task;
    }

    /// <summary>
    /// Returns tasks in Pending, Starting, Running or Uploading state; a null TaskProperties makes
    /// the state null, which fails the pattern and skips the entry. The query reads the map only
    /// when the caller enumerates it.
    /// </summary>
    public IEnumerable<TaskBase> FindStarted()
    {
        return AllTasks
            .Where(x => x.Value.TaskProperties?.State is TaskState.Pending or TaskState.Starting or TaskState.Running or TaskState.Uploading)
            .Select(x => x.Value);
    }

    public IEnumerable<TaskBase> FindStartedOnHost(string hostname)
    {
        // The state pattern is tested before the host comparison, so a null TaskProperties never
        // reaches the HostName access; host names match ignoring case.
        return AllTasks
            .Where(x => x.Value.TaskProperties?.State is TaskState.Pending or TaskState.Starting or TaskState.Running or TaskState.Uploading &&
                        string.Equals(x.Value.TaskProperties.HostName, hostname, StringComparison.InvariantCultureIgnoreCase))
            .Select(x => x.Value);
    }

    /// <summary>
    /// Only Pending and Started count. A download the batch loop has claimed as Starting is not
    /// reported by this check.
    /// </summary>
    public bool HasActiveDownloadTask()
    {
        // Counts only a Download type whose state is exactly Pending or Running; entries without
        // TaskProperties compare unequal and are skipped.
        return AllTasks.Any(t => 
            t.Value.TaskProperties?.TaskType == TaskType.Download && 
            (t.Value.TaskProperties?.State == TaskState.Pending || 
             t.Value.TaskProperties?.State == TaskState.Running));
    }

    public TaskProperties CreateNewInstallTask(Guid siteId, string hostname, string packageName, 
        ProductComponentType componentType, ILogger logger, IDatabaseServiceSites db, IOnlinePackagesManager onlinePackagesManager, 
        IPackageFolderManager packageFolderManager, ServerOptions settings, IHubContext<AgentsHub, IAgentsHub> agentsHubContext, Guid packageId, string arguments = "")
    {
        // The id is not checked against AllTasks, and the indexer assignment below replaces any
        // existing entry with the same id.
        var id = GetUniqueShortId();
        var task = new TaskProperties()
        {
            SiteId = siteId,
            Id = id,
            TaskType = TaskType.Install,
            HostName = hostname,
            PackageFileName = packageName,
            ComponentType = componentType,
            PackageId = packageId,
            TimeCreated = DateTime.UtcNow,
            Error = null,
            State = TaskState.Pending,
            Arguments = arguments
        };
        // Port is copied from the agent options now; the task stays Pending until
        // StartPendingTasksUpToBatchSize claims it.
        var installTask = new InstallTask(logger, db, onlinePackagesManager, packageFolderManager, settings, agentsHubContext)
        {
            TaskProperties = task,
            Port = agentOptions.CurrentValue.Port
        };
        AllTasks[id] = installTask;
        return task;
    }

    public TaskProperties CreateNewUninstallTask(Guid siteId, string hostname, string packageName,
        ProductComponentType componentType, ILogger logger, IDatabaseServiceSites db, ServerOptions settings, IHubContext<AgentsHub, IAgentsHub> agentsHubContext, string arguments = "")
    {
        var id = GetUniqueShortId();
        var task = new TaskProperties()
        {
            SiteId = siteId,
            Id = id,
            TaskType = TaskType.Uninstall,
            HostName = hostname,
            PackageFileName = packageName,
            ComponentType = componentType,
            TimeCreated = DateTime.UtcNow,
            Error = null,
            State = TaskState.Pending,
            Arguments = arguments
        };
        var uninstallTask = new UninstallTask(logger, db, settings, agentsHubContext)
        {
            TaskProperties = task,
            Port = agentOptions.CurrentValue.Port
        };
        AllTasks[id] = uninstallTask;
        return task;
    }

    public TaskProperties CreateNewDownloadTask(string packageName, ProductComponentType componentType, ILogger logger,
        IDatabaseServiceSites dbSites, IDatabaseServicePackages dbPackages, IOnlinePackagesManager onlinePackagesManager, IPackageFolderManager packageFolderManager,
        ServerOptions serverOptions, IHubContext<PackagesHub, IPackagesHub> hubContext)
    {
        var id = GetUniqueShortId();
        var task = new TaskProperties()
        {
            Id = id,
            TaskType = TaskType.Download,
            PackageFileName = packageName,
            ComponentType = componentType,
            TimeCreated = DateTime.UtcNow,
            State = TaskState.Pending
        };
        var downloadTask = new DownloadTask(logger, dbSites, onlinePackagesManager, packageFolderManager, serverOptions, hubContext)
        {
            TaskProperties = task
        };
        AllTasks[id] = downloadTask;
        return task;
    }

    public TaskProperties CreateNewRebootTask(Guid siteId, string hostname, ILogger logger, IDatabaseServiceSites db, IHubContext<AgentsHub, IAgentsHub> agentsHubContext)
    {
        var id = GetUniqueShortId();
        var task = new TaskProperties()
        {
            SiteId = siteId,
            Id = id,
            TaskType = TaskType.Reboot,
            HostName = hostname,
            TimeCreated = DateTime.UtcNow,
            State = TaskState.Pending
        };
        var rebootTask = new RebootTask(logger, db, agentsHubContext)
        {
            Port = agentOptions.CurrentValue.Port,
            TaskProperties = task
        };
        AllTasks[id] = rebootTask;
        return task;
    }

    public IEnumerable<TaskBase> FindBySiteId(Guid siteId)
    {
        return AllTasks
            .Where(x => x.Value.TaskProperties != null && x.Value.TaskProperties.SiteId == siteId)
            .Select(x => x.Value);
    }

    public IEnumerable<TaskBase> FindByOperationId(string operationId)
    {
        // Without this guard a null id would match every task whose OperationId is null, since
        // string.Equals treats two nulls as equal; none of the create methods here set
        // OperationId.
        if (string.IsNullOrEmpty(operationId))
            return Array.Empty<TaskBase>();
        return AllTasks
            .Where(x => x.Value.TaskProperties != null && string.Equals(x.Value.TaskProperties.OperationId, operationId, StringComparison.Ordinal))
            .Select(x => x.Value);
    }

    public void StartPendingTasksUpToBatchSize(CancellationToken cancellationToken, string hostname = null)
    {
        // The pending snapshot and the agent connection checks run before the lock so slow lookups
        // do not hold it; the lock phase re-filters on Pending to drop tasks another caller
        // claimed meanwhile. A null hostname means all hosts.
        var pendingTasks = AllTasks.Values
            .Where(t => t.TaskProperties?.State == TaskState.Pending)
            .Where(t => hostname == null || string.Equals(t.TaskProperties.HostName, hostname, StringComparison.InvariantCultureIgnoreCase))
            .ToList();

        // Group by host
        var distinctHosts = pendingTasks
            .Select(t => t.TaskProperties.HostName)
            .Where(h => !string.IsNullOrEmpty(h))
            .Distinct(StringComparer.InvariantCultureIgnoreCase)
            .ToList();

        // Holds only non-empty host names whose connection check returns an id, so tasks for
        // disconnected hosts are not started in this call.
        var connectedHosts = new HashSet<string>(
            distinctHosts.Where(h => !string.IsNullOrEmpty(AgentsCommunicator.CheckConnection(h))),
            StringComparer.InvariantCultureIgnoreCase);

        // Build the batch: read phase (no mutations yet), then atomically claim slots.
        // The subsequent execute loop runs outside the lock so other callers are not blocked during I/O.
        List<TaskBase> selectedTasks;

        lock (_startPendingLock)
        {
            // Host already running a task cannot take another one — exclude from starting.
            var batchSize = serverOptions.CurrentValue.RemoteSitesUpdateBatchSize;
            // Starting counts as occupied alongside Running and Uploading, so tasks claimed by an
            // earlier call but not yet running still use a slot and block their host.
            var runningTasks = AllTasks.Values.Where(t => t.TaskProperties != null &&
                                                          (t.TaskProperties.State == TaskState.Starting || t.TaskProperties.State == TaskState.Running ||
                                                           t.TaskProperties.State == TaskState.Uploading)).ToList();
            var runningBatchLimitedCount = runningTasks.Count(t => IsBatchLimited(t.TaskProperties.TaskType));
            _logger.LogDebug("Batch processing: batchSize={batchSize}, runningBatchLimitedCount={runningBatchLimitedCount}, hostname={hostname}",
                batchSize, runningBatchLimitedCount, hostname);

            var runningHosts = new HashSet<string>(
                runningTasks.Where(t => !string.IsNullOrEmpty(t.TaskProperties?.HostName)).Select(t => t.TaskProperties.HostName),
                StringComparer.InvariantCultureIgnoreCase);

            selectedTasks = new List<TaskBase>();

            var connectedPendingTasks = pendingTasks
                .Where(t => t.TaskProperties?.State == TaskState.Pending)
                .Where(t => connectedHosts.Contains(t.TaskProperties.HostName))
                .ToList();

            // 1. Start all Agent tasks for connected hosts (high priority)
            var busyHosts = new HashSet<string>(runningHosts, StringComparer.InvariantCultureIgnoreCase);
            // Types other than Install and Download, such as Uninstall and Reboot, go first and
            // ignore the cap, but they still take their host, keeping a limited task for that host
            // out of this call.
            var agentTasksToStart = connectedPendingTasks
                .Where(t => !IsBatchLimited(t.TaskProperties.TaskType))
                .ToList();

            foreach (var t in agentTasksToStart)
            {
                if (busyHosts.Add(t.TaskProperties.HostName))
                {
                    selectedTasks.Add(t);
                }
            }

            // 2. Start Download/Install tasks up to batch limit
            var batchLimitedRunningCount = runningBatchLimitedCount;
            // Example: cap 3 with a running Install on host A and a hostless running Download
            // leaves 1 slot; pending Reboot B, Install A, Install C, Install D then select Reboot
            // B, skip Install A without using the slot, select Install C and stop before D. A cap
            // at or below the running count gives zero or less and starts no limited task.
            var remainingSlots = batchSize - batchLimitedRunningCount;

            var batchLimitedTasksToStart = connectedPendingTasks
                .Where(t => IsBatchLimited(t.TaskProperties.TaskType))
                .ToList();

            foreach (var t in batchLimitedTasksToStart)
            {
                if (remainingSlots <= 0)
                    break;

                if (busyHosts.Add(t.TaskProperties.HostName))
                {
                    selectedTasks.Add(t);
                    remainingSlots--;
                }
            }

            _logger.LogDebug("Batch processing: Found {pendingCount} pending tasks to start.", selectedTasks.Count);

            // Claim slots atomically within the lock so the next caller sees these as Starting
            // (no phantom-slot window) and does not re-select the same tasks.
            foreach (var task in selectedTasks)
            {
                if (task.TaskProperties != null)
                {
                    _logger.LogDebug("Batch processing: Reserving slot for task {taskId} ({taskType}) for host {hostName}.",
                        task.TaskProperties.Id, task.TaskProperties.TaskType, task.TaskProperties.HostName);
                    // Marking the task Starting here hands it to the agent (which acts on Starting
                    // tasks); it leaves the Pending filter and counts against the cap for the next
                    // caller before it has actually started.
                    task.TaskProperties.State = TaskState.Starting;
                }
                else
                {
                    _logger.LogWarning("Batch processing: Task object missing TaskProperties.");
                }
            }
        }

        // Execute outside the lock — task execution may involve I/O
        // and must not block concurrent callers.
        foreach (var task in selectedTasks)
        {
            try
            {
                // Only exceptions thrown synchronously by ExecuteTask land here; the task goes
                // back to Pending so a later call can pick it again, and the remaining selected
                // tasks still run.
                task.ExecuteTask(cancellationToken);
            }
            catch (Exception ex)
            {
                if (task.TaskProperties != null)
                    task.TaskProperties.State = TaskState.Pending;
                _logger.LogError(ex, "Batch processing: Failed to start task {taskId} for host {hostName}. Slot released.",
                    task.TaskProperties?.Id, task.TaskProperties?.HostName);
            }
        }
    }

    private static bool IsBatchLimited(TaskType taskType)
    {
        // Batch limited tasks: Download, Install
        // Not batch limited: all other task types
        return taskType == TaskType.Install || taskType == TaskType.Download;
    }

    private string GetUniqueShortId()
    {
        var uuid = Guid.NewGuid();
        // A Guid's 16 bytes encode to 24 Base64 characters ending in two '='; stripping '=', '+'
        // and '/' leaves at most 22 characters, fewer when '+' or '/' occurred, and the result is
        // random rather than checked for uniqueness.
        var base64Guid = Convert.ToBase64String(uuid.ToByteArray());

        // Strip the characters that are not URL-safe
        base64Guid = base64Guid.Replace("=", "").Replace("+", "").Replace("/", "");
        return base64Guid;
    }
}
