/*
 * Validates a reboot request and hands it to the agent on the target host, following the same
 * steps as the install task without the server-options and package-file checks. Any previous error
 * is cleared first. Each failure records an Unknown error type, and success only notifies the
 * agent without changing State.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService
{
    internal class RebootTask : TaskBase, ITask
    {

        IHubContext<AgentsHub, IAgentsHub> _agentsHubContext;
        /// <summary>
        /// Uses the two-argument base constructor, so PackageManagerOnline, PackageFolderManager
        /// and ServerOptions stay null.
        /// </summary>
        public RebootTask(ILogger logger, IDatabaseServiceSites db, IHubContext<AgentsHub, IAgentsHub> agentsHubContext) : base(logger, db) {
            this._agentsHubContext = agentsHubContext;
        }

        public int Port { get; set; }

        public override void ExecuteTask(CancellationToken cancellationToken = default) {
            if (TaskProperties != null) {
                RunningTask = Task.Run(async () =>
                {
                    try {
                        // Cleared before validation, so a successful notify leaves no error from
                        // earlier use of these properties.
                        TaskProperties.Error = null;
                        string hostName = TaskProperties.HostName;
                        if (string.IsNullOrEmpty(hostName)) {
                            SetError("Invalid Hostname");
                            return;
                        }

                        string sessionId = AgentsCommunicator.CheckConnection(hostName);
                        if (string.IsNullOrEmpty(sessionId)) {
                            // Unlike the install task, a missing connection records
                            // TaskErrorType.Unknown.
                            SetError($"No connection with host {hostName}");
                            return;
                        }

                        var siteInfo = await DatabaseService.FindSiteByHostnameAsync(hostName);
                        if (siteInfo == null) {
                            SetError($"No site info in DB for host {hostName}");
                            return;
                        }
                        if (!siteInfo.SecurityInfo.IsAuthorized) {
                            SetError($"Not authorized to reboot host {hostName}");
                            return;
                        }

                        await _agentsHubContext.Clients.Client(sessionId).OnAgentTaskAdded(TaskProperties);
                        Logger.LogInformation("Agent {agentId} notified for new reboot task {taskId}, host: {host}", sessionId, TaskProperties.Id, hostName);
                    }
                    catch (Exception ex) {
                        // Unlike the install task's catch, this relies on SetError alone, so the
                        // error is logged once.
                        SetError("Failed to execute task. Exception: " + ex.Message);
                    }

                }, cancellationToken);
            }
        }
    }
}
