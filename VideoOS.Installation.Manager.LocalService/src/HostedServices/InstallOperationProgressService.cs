using Microsoft.AspNetCore.SignalR;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalService.SignalR;
using System.Collections.Concurrent;

namespace VideoOS.Installation.Manager.LocalService.HostedServices
{
    /// <summary>
    /// Singleton service responsible for building snapshots of install operation progress
    /// and broadcasting them to connected clients via SignalR.
    /// 
    /// This service does not subscribe to TaskList events directly. Instead, it is invoked 
    /// on demand by other components when they determine that operation progress may have changed.
    /// </summary>
    internal sealed class InstallOperationProgressService(
        ITaskList tasks,
        IHubContext<PackagesHub, IPackagesHub> packagesHubContext,
        ILogger<InstallOperationProgressService> logger) : IInstallOperationProgressService, IDisposable
    {
        /// <summary>
        /// Calls to PublishAsync arriving within 250 ms of each other coalesce into one broadcast,
        /// 250 ms after the last call.
        /// </summary>
        private static readonly TimeSpan _debounceInterval = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Keeps the first time an operation was seen in a terminal state, so repeated snapshots
        /// report the same completion time. The entry is dropped when the state becomes
        /// non-terminal again, so a rerun gets a fresh time.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _completedAtUtc = new(StringComparer.Ordinal);
        /// <summary>
        /// At most one timer per operation id. Its entry is removed when the timer fires or is
        /// cancelled.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _debounceTimers = new(StringComparer.Ordinal);

        public InstallOperationProgress BuildSnapshot(string operationId)
        {
            var taskPropertiesForOperation = tasks.FindByOperationId(operationId)
                .Where(t => t.TaskProperties != null)
                .Select(t => t.TaskProperties!)
                .ToList();

            var operationProgress = InstallOperationProgressBuilder.Build(operationId, taskPropertiesForOperation);

            if (InstallOperationProgressBuilder.IsTerminal(operationProgress.OverallState))
            {
                operationProgress.CompletedAtUtc = _completedAtUtc.GetOrAdd(operationId, _ => DateTime.UtcNow);
            }
            else
            {
                _completedAtUtc.TryRemove(operationId, out _);
            }

            return operationProgress;
        }

        /// <summary>
        /// Schedules a single delayed broadcast for the named operation. If a broadcast
        /// is already pending, the timer is restarted so the next publish replaces it.
        /// The actual snapshot+broadcast is performed asynchronously on a thread-pool
        /// thread after the debounce window expires.
        /// </summary>
        public Task PublishAsync(string operationId)
        {
            if (string.IsNullOrEmpty(operationId))
            {
                return Task.CompletedTask;
            }

            while (true)
            {
                // Loops until Change succeeds on a timer that has not been disposed.
                var timer = _debounceTimers.GetOrAdd(operationId, CreateDebounceTimer);
                try
                {
                    // One-shot timer with an infinite period. Each call restarts the 250 ms
                    // countdown.
                    timer.Change(_debounceInterval, Timeout.InfiniteTimeSpan);
                    return Task.CompletedTask;
                }
                catch (ObjectDisposedException)
                {
                    // The timer fired and was disposed (and removed) concurrently.
                    // Retry against the now-absent key so a fresh timer is created.
                    _debounceTimers.TryRemove(new KeyValuePair<string, Timer>(operationId, timer));
                    continue;
                }
            }
        }

        /// <summary>
        /// Created unarmed with an infinite due time, so it fires only after PublishAsync calls
        /// Change.
        /// </summary>
        private Timer CreateDebounceTimer(string operationId) =>
            new(OnDebounceElapsed, operationId, Timeout.Infinite, Timeout.Infinite);

        /// <summary>
        /// Builds the latest snapshot, publishes it immediately, cancels any
        /// pending delayed publish so it does not fire a redundant update, and
        /// awaits the broadcast.
        /// </summary>
        public async Task PublishImmediatelyAsync(string operationId)
        {
            if (string.IsNullOrEmpty(operationId))
            {
                return;
            }

            // Removed before publishing so a pending timer does not send a second, redundant
            // snapshot.
            CancelDebounce(operationId);
            await PublishCoreAsync(operationId).ConfigureAwait(false);
        }

        private void OnDebounceElapsed(object? state)
        {
            if (state is not string operationId)
            {
                return;
            }

            // Removes the timer before publishing so the next PublishAsync creates a new one. A
            // PublishAsync racing with this disposal is handled by its ObjectDisposedException
            // retry.
            CancelDebounce(operationId);
            // Fire-and-forget is acceptable because PublishCoreAsync catches and logs every
            // exception.
            _ = PublishCoreAsync(operationId);
        }

        private async Task PublishCoreAsync(string operationId)
        {
            // Errors are logged, not rethrown, because one caller is a timer callback with nobody
            // awaiting it.
            try
            {
                var snapshot = BuildSnapshot(operationId);

                logger.LogDebug(
                    "Publishing install operation progress. OperationId: {operationId}, State: {state}, Hosts: {hostCount}",
                    operationId,
                    snapshot.OverallState,
                    snapshot.Hosts.Count);

                // Only clients joined to the group named by the operation id receive the snapshot.
                await packagesHubContext.Clients
                    .Group(operationId)
                    .OnInstallOperationProgress(snapshot)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to publish install operation progress for OperationId: {operationId}", operationId);
            }
        }

        private void CancelDebounce(string operationId)
        {
            if (_debounceTimers.TryRemove(operationId, out var timer))
            {
                timer.Dispose();
            }
        }

        public void Dispose()
        {
            foreach (var timer in _debounceTimers.Values)
            {
                timer.Dispose();
            }

            _debounceTimers.Clear();
        }
    }
}
