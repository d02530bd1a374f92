/*
 * Runs a package download in the background and reports how it ended. ExecuteTask starts work only
 * when both the online package manager and TaskProperties are set. It marks the task Running,
 * awaits DownloadPackage, sets Done or Error from the result, and broadcasts the updated
 * TaskProperties to every packages-hub client. An exception instead sets Error with the exception
 * message, is logged, and is broadcast inside its own try. The finally block then calls the
 * completion callback, which the base class lets fire at most once per instance.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalService.Packages;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;
using System.Diagnostics;

namespace VideoOS.Installation.Manager.LocalService
{
    internal class DownloadTask : TaskBase, ITask
    {

        /// <summary>
        /// Hub context used to push the task's final properties to all connected packages-hub
        /// clients, on both success and failure.
        /// </summary>
        IHubContext<PackagesHub, IPackagesHub> _packagesHubContext;
        public DownloadTask(ILogger logger, IDatabaseServiceSites dbSites, IOnlinePackagesManager onlinePackagesManager, IPackageFolderManager packageFolderManager, VideoOS.Installation.Manager.Core.ServerOptions serverOptions, IHubContext<PackagesHub, IPackagesHub> packagesHubContext) : base(logger, dbSites, onlinePackagesManager, packageFolderManager, serverOptions) {
            this._packagesHubContext =packagesHubContext;
        }

        public override void ExecuteTask(CancellationToken cancellationToken = default) {
            if (PackageManagerOnline != null && TaskProperties != null) {
                var startedAt = Stopwatch.StartNew();
                // If the token is already canceled when Task.Run is called, the delegate never
                // runs, so no state change, broadcast or completion callback happens.
                RunningTask = Task.Run(async () => {
                    // The registration only logs on cancellation. The using disposes it when the
                    // delegate ends, so a cancel signaled after the task finished is not logged.
                    using var cancellationRegistration = cancellationToken.Register(() =>
                    {
                        Logger.LogDebug(
                            "Task {TaskId} (downloading package): cancellation token signaled after {ElapsedMs} ms. State: {State}, Progress: {Progress}",
                            TaskProperties.Id,
                            startedAt.ElapsedMilliseconds,
                            TaskProperties.State,
                            TaskProperties.Progress);
                    });

                    try {
                        TaskProperties.State = TaskState.Running;
                        // The token is passed on, so if the download throws
                        // OperationCanceledException it is handled by the catch block and the task
                        // ends in Error state.
                        var done = await PackageManagerOnline.DownloadPackage(TaskProperties, 50, 100, cancellationToken);
                        if (done) {
                            TaskProperties.State = TaskState.Done;

                            // Clears any earlier error and forces progress to 100, whatever
                            // DownloadPackage left there.
                            TaskProperties.Error = null;
                            TaskProperties.Progress = 100;
                            TaskProperties.ProgressText = "Done";
                            Logger.LogInformation($"Task {TaskProperties.Id} (downloading package) completed successfully");
                        }
                        else {
                            // A false result sets Error state but leaves Error and Progress as
                            // they were and logs nothing, unlike SetError.
                            TaskProperties.State = TaskState.Error;
                            TaskProperties.ProgressText = "Finished with error";
                        }
                        // Subscribers are told here when DownloadPackage returns; a download that
                        // throws is broadcast from the catch block.
                        await _packagesHubContext.Clients.All.OnDownloadPackage(TaskProperties);
                    }
                    catch (Exception ex) {
                        TaskProperties.State = TaskState.Error;
                        TaskProperties.ProgressText = "Finished with error";
                        TaskProperties.Error = new TaskError() { ErrorText = ex.Message };
                        Logger.LogError("Task {TaskId} (downloading package) finished with error: {ErrorText}", TaskProperties.Id, ex.Message);
                        Logger.LogDebug(
                            ex,
                            "Task {TaskId} (downloading package) failed after {ElapsedMs} ms. ExceptionType: {ExceptionType}, CallerTokenCanceled: {CallerTokenCanceled}, ProgressText: {ProgressText}, Progress: {Progress}",
                            TaskProperties.Id,
                            startedAt.ElapsedMilliseconds,
                            ex.GetType().FullName,
                            cancellationToken.IsCancellationRequested,
                            TaskProperties.ProgressText,
                            TaskProperties.Progress);
                        // A failure to broadcast here is logged instead of faulting RunningTask.
                        try {
                            await _packagesHubContext.Clients.All.OnDownloadPackage(TaskProperties);
                        } catch (Exception broadcastEx) {
                            Logger.LogError(broadcastEx, "Task {TaskId} (downloading package) failure broadcast failed.", TaskProperties.Id);
                        }
                    }
                    finally {
                        // Runs on every path through the delegate; an exception thrown by the
                        // callback is logged rather than faulting RunningTask.
                        try {
                            InvokeTaskCompleted();

                        } catch (Exception ex) {
                            Logger.LogError(ex, "Task {TaskId} (downloading package) completion callback failed.", TaskProperties.Id);
                        }
                    }
                }, cancellationToken);
            }
        }
    }
}
