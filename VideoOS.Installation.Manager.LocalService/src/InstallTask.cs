/*
 * Validates an install request and hands it to the agent on the target host. The checks run in a
 * fixed order: hostname, server options, package file on disk, a live agent session, a site
 * record, and its authorization. The first check that fails calls SetError and returns. On
 * success, only that agent's connection receives the task through OnAgentTaskAdded, and the task's
 * State is not changed here.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalService.Packages;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService
{
    internal class InstallTask : TaskBase, ITask
    {
        /// <summary>
        /// Hub context used to send the task to one agent connection, addressed by the session id
        /// from CheckConnection.
        /// </summary>
        IHubContext<AgentsHub, IAgentsHub> _agentsHubContext;
        public InstallTask(ILogger logger, IDatabaseServiceSites db, IOnlinePackagesManager onlinePackagesManager, IPackageFolderManager packageFolderManager, VideoOS.Installation.Manager.Core.ServerOptions serverOptions, IHubContext<AgentsHub, IAgentsHub> agentsHubContext) : base(logger, db,  onlinePackagesManager, packageFolderManager, serverOptions) {
            this._agentsHubContext = agentsHubContext;
        }

        public int Port { get; set; }

        public override void ExecuteTask(CancellationToken cancellationToken = default) {
            if (TaskProperties != null) {
                RunningTask = Task.Run(async () => {
                    try {
                        string hostName = TaskProperties.HostName;
                        if (string.IsNullOrEmpty(hostName)) {
                            SetError("Invalid Hostname");
                            return;
                        }

                        if (ServerOptions == null) {
                            SetError("Server options are not initialized!");
                            return;
                        }

                        // Path.Combine returns PackageFileName alone if it is rooted, e.g.
                        // "C:\pkg.msi" ignores PackagesLocalPath. A null file name throws and ends
                        // in the catch block.
                        string packageFullPath = Path.Combine(ServerOptions.PackagesLocalPath, TaskProperties.PackageFileName);
                        if (!File.Exists(packageFullPath)) {
                            SetError($"File not found '{packageFullPath}'");
                            return;
                        }

                        // The returned session id doubles as the SignalR connection id used below.
                        // This is the only failure here given a specific TaskErrorType; the others
                        // record Unknown.
                        string sessionId = AgentsCommunicator.CheckConnection(hostName);
                        if (string.IsNullOrEmpty(sessionId)) {
                            SetError($"No connection to agent on host {hostName}", TaskErrorType.NoConnection);
                            return;
                        }

                        var siteInfo = await DatabaseService.FindSiteByHostnameAsync(hostName);
                        if (siteInfo == null) {
                            SetError($"No site info in DB for host {hostName}");
                            return;
                        }
                        // If SecurityInfo is null, the resulting NullReferenceException is handled
                        // by the catch block.
                        if (!siteInfo.SecurityInfo.IsAuthorized) {
                            SetError($"Not authorized to install package on host {hostName}");
                            return;
                        }


                        await _agentsHubContext.Clients.Client(sessionId).OnAgentTaskAdded(TaskProperties);
                        Logger.LogInformation("Agent {agentId} notified for new install task {taskId}, host: {host}", sessionId, TaskProperties.Id, hostName);
                    }
                    catch (Exception ex) {
                        // SetError below overwrites these fields, so the stored ErrorText becomes
                        // "Failed to execute task. Exception: " plus the message, and the error is
                        // logged twice.
                        TaskProperties.State = TaskState.Error;
                        TaskProperties.ProgressText = "Finished with error";
                        TaskProperties.Error = new TaskError() { ErrorText = ex.Message };
                        Logger.LogError("Task {id} (install package) finished with error: {error}", TaskProperties.Id, ex.Message);
                        SetError("Failed to execute task. Exception: " + ex.Message);
                    }
                }, cancellationToken);
            }
        }
    }
}
