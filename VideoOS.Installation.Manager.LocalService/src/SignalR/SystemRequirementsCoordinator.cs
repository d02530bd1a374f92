/*
 * Pairs system requirements requests with their answers by correlation id. A caller registers an
 * id and awaits the returned task, and the code that receives the answer completes it or cancels
 * it. The entry is removed on completion or cancellation, so only the first of these takes effect.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;

using VideoOS.Installation.Manager.Core.ProductDetails;

namespace VideoOS.Installation.Manager.LocalService.SignalR
{
    internal static class SystemRequirementsCoordinator
    {
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<HostSystemRequirementsResult>> _pendingRequests
            = new ConcurrentDictionary<string, TaskCompletionSource<HostSystemRequirementsResult>>();

        public static Task<HostSystemRequirementsResult> RegisterPendingRequest(string correlationId)
        {
            // Continuations run asynchronously, so code awaiting the result does not run inline on
            // the thread that calls CompleteRequest.
            var tcs = new TaskCompletionSource<HostSystemRequirementsResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registering an id that is already pending replaces the earlier source, and that
            // earlier task is then no longer reachable through this class.
            _pendingRequests[correlationId] = tcs;
            return tcs.Task;
        }

        public static bool CompleteRequest(string correlationId, HostSystemRequirementsResult result)
        {
            if (_pendingRequests.TryRemove(correlationId, out var tcs))
            {
                tcs.TrySetResult(result);
                return true;
            }
            // False means the id is unknown or was already completed or cancelled.
            return false;
        }

        public static void CancelRequest(string correlationId)
        {
            if (_pendingRequests.TryRemove(correlationId, out var tcs))
            {
                tcs.TrySetCanceled();
            }
        }
    }
}
