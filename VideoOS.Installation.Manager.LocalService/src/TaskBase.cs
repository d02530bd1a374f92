/*
 * Shared state and helpers for background tasks. It holds the dependencies given to the
 * constructor, the TaskProperties that subclasses update, and the RunningTask they start. It also
 * provides a completion callback that fires at most once and SetError, which records a failure on
 * TaskProperties.
 */
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalService.Packages;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService
{
    public class TaskBase {
        /// <summary>
        /// 0 until the first InvokeTaskCompleted call, then 1. It is never reset, so each instance
        /// completes at most once.
        /// </summary>
        private int _completedInvoked;

        public ILogger Logger { get; }
        public IDatabaseServiceSites DatabaseService { get; }
        public IOnlinePackagesManager? PackageManagerOnline { get; }
        public IPackageFolderManager? PackageFolderManager { get; }
        public Core.ServerOptions? ServerOptions { get; }
        public TaskProperties TaskProperties { get; set; }
        public Task RunningTask { get; set; }
        public Action<TaskBase>? OnTaskCompleted { get; set; }

        public bool InvokeTaskCompleted()
        {
            // Exchange sets 1 and returns the previous value atomically. Of two racing callers,
            // one sees 0 and proceeds while the other sees 1 and gets false. If OnTaskCompleted is
            // still null on the first call, the flag is consumed anyway.
            if (Interlocked.Exchange(ref _completedInvoked, 1) != 0)
                return false;

            OnTaskCompleted?.Invoke(this);
            return true;
        }

        public TaskBase(ILogger logger, IDatabaseServiceSites database, IOnlinePackagesManager onlinePackagesManager, IPackageFolderManager packageFolderManager, Core.ServerOptions serverOptions) {
            Logger = logger;
            DatabaseService = database;
            PackageManagerOnline = onlinePackagesManager;
            PackageFolderManager = packageFolderManager;
            ServerOptions = serverOptions;
        }

        public TaskBase(ILogger logger, IDatabaseServiceSites database, Core.ServerOptions serverOptions) {
            Logger = logger;
            DatabaseService = database;
            ServerOptions = serverOptions;
        }

        public TaskBase(ILogger logger, IDatabaseServiceSites database) {
            Logger = logger;
            DatabaseService = database;
        }
        /// <summary>
        /// The base version does nothing and leaves RunningTask unset.
        /// </summary>
        public virtual void ExecuteTask(CancellationToken cancellationToken = default) {

        }

        public void SetError(string message) {
            SetError(message, TaskErrorType.Unknown);
        }

        public void SetError(string message, TaskErrorType type) {
            // With no TaskProperties, SetError does nothing, not even logging.
            if (TaskProperties != null) {
                TaskProperties.State = TaskState.Error;
                TaskProperties.ProgressText = "Finished with error";
                // Replaces any existing error object instead of appending to it.
                TaskProperties.Error = new TaskError() { ErrorText = message, ErrorType = type };
                Logger.LogError("Task {taskid}. Executing package finished with error: {message}", TaskProperties.Id, message);
            }
        }

    }
}
