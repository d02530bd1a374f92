/*
 * Uninstall task that, once started, validates the host and its site in the background and then
 * hands its TaskProperties to that host's agent over the SignalR hub, which carries out the
 * uninstall. ExecuteTask only launches the work and returns, storing it in RunningTask, so
 * failures show up as an Error state on TaskProperties rather than as exceptions to the caller.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using VideoOS.Installation.Manager.LocalService.Packages;

namespace VideoOS.Installation.Manager.LocalService;

/// <summary>
/// Uninstall task
/// </summary>
internal class UninstallTask : TaskBase, ITask
{
    private IHubContext<AgentsHub, IAgentsHub> _agentsHubContext;

    public UninstallTask(ILogger logger, IDatabaseServiceSites db, ServerOptions serverOptions, IHubContext<AgentsHub, IAgentsHub> agentsHubContext) : base(logger, db, serverOptions)
    {
        this._agentsHubContext = agentsHubContext;
    }

    /// <summary>
    /// Port of the agent.
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// Executes the task
    /// </summary>
    public override void ExecuteTask(CancellationToken cancellationToken = default)
    {
        if (TaskProperties is null)
            return;
        // The token only keeps the work from starting if it is cancelled first; the async body
        // never checks it.
        RunningTask = Task.Run(async () =>
        {
            try
            {
                var hostName = TaskProperties.HostName;
                // Each failed check ends the task in Error and returns without contacting any
                // agent.
                if (string.IsNullOrEmpty(hostName))
                {
                    SetError("Invalid Hostname");
                    return;
                }
                
                // The returned id is used as the SignalR connection id for the notification below;
                // empty means no live agent for the host.
                var agentId =  AgentsCommunicator.CheckConnection(hostName);
                if (string.IsNullOrEmpty(agentId))
                {
                    SetError("No connection to agent on host " + hostName, TaskErrorType.NoConnection);
                    return;
                }

                // Validate site from DB
                var siteFromDb = await DatabaseService.FindSiteByHostnameAsync(hostName);
                if (siteFromDb is null)
                {
                    SetError("No site info in DB for host " + hostName);
                    return;
                }
                if (!siteFromDb.SecurityInfo.IsAuthorized)
                {
                    SetError("Not authorized to uninstall package on host " + hostName);
                    return;
                }

                // The task state is not changed on success; the agent receives the record as it
                // stands.
                await _agentsHubContext.Clients.Client(agentId).OnAgentTaskAdded(TaskProperties);
                Logger.LogInformation("Agent {agentId} notified for new uninstall task {taskId}, host: {host}", agentId, TaskProperties.Id, hostName);
            }
            catch (Exception ex)
            {
                // TaskProperties was checked non-null before Task.Run; SetError below then
                // rewrites the same fields with a prefixed message and logs a second time.
                TaskProperties!.State = TaskState.Error;
                TaskProperties.ProgressText = "Finished with error";
                TaskProperties.Error = new TaskError { ErrorText = ex.Message };
                Logger.LogError("Task {id} (uninstall package) finished with error: {error}", TaskProperties.Id, ex.Message);
                SetError("Failed to execute task. Exception: " + ex.Message);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Replaces any earlier error text, and does nothing when the task has no TaskProperties.
    /// </summary>
    private void SetError(string message)
    {
        if (TaskProperties is null)
            return;

        TaskProperties.State = TaskState.Error;
        TaskProperties.ProgressText = "Finished with error";
        TaskProperties.Error = new TaskError { ErrorText = message };
        Logger.LogError("Task {TaskId}. Uninstalling package finished with error: {ErrorText}", TaskProperties.Id, message);
    }
}
