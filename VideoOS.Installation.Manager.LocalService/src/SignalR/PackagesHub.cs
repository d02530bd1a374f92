/*
 * Lets clients follow install operation progress. Subscribing joins a SignalR group named by the
 * operation id and immediately sends the caller a current snapshot, so a late subscriber sees the
 * present state. Unsubscribing leaves the group, and null or empty ids are ignored by both
 * methods.
 */
using System.Threading.Tasks;

using Microsoft.AspNetCore.SignalR;

using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalService.HostedServices;

namespace VideoOS.Installation.Manager.LocalService.SignalR
{
    public class PackagesHub : Hub<IPackagesHub>
    {
        private readonly IInstallOperationProgressService _operationProgressService;

        public PackagesHub(IInstallOperationProgressService operationProgressService)
        {
            _operationProgressService = operationProgressService;
        }

        public async Task SubscribeToOperation(string operationId)
        {
            if (string.IsNullOrEmpty(operationId))
            {
                return;
            }

            // The caller joins the group before the snapshot is built, so an update sent in
            // between reaches it as a group message instead of being missed.
            await Groups.AddToGroupAsync(Context.ConnectionId, operationId);

            InstallOperationProgress snapshot = _operationProgressService.BuildSnapshot(operationId);
            await Clients.Caller.OnInstallOperationProgress(snapshot);
        }

        public async Task UnsubscribeFromOperation(string operationId)
        {
            if (string.IsNullOrEmpty(operationId))
            {
                return;
            }

            await Groups.RemoveFromGroupAsync(Context.ConnectionId, operationId);
        }
    }
}
