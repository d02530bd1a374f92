/*
 * Receives download, delete and install-progress messages from the packages hub and raises each as
 * an event. It also tracks the operation ids this client has subscribed to. Subscribe and
 * unsubscribe update that set before talking to the hub, so tracking works even when there is no
 * connection. After an automatic reconnect, the base class calls OnReconnectedAsync, which sends
 * SubscribeToOperation again for every tracked id.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Client.SignalR
{
    public class PackagesHubClient : SignalRHubClientBase
    {
        /// <summary>
        /// Used as a concurrent set: only the keys matter and the value is always 0. Ordinal
        /// comparison makes ids case-sensitive.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _subscribedOperationIds = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// Gets the operation ids this client has subscribed to. Used for re-subscription after reconnect.
        /// </summary>
        internal IReadOnlyCollection<string> SubscribedOperationIds => _subscribedOperationIds.Keys.ToArray();

        public event EventHandler<TaskProperties>? OnDownloadPackage;
        public event EventHandler<TaskProperties>? OnDeletePackage;
        public event EventHandler<InstallOperationProgress>? OnInstallOperationProgress;

        public override string HubName => "packageshub";
        public override string LogPrefix => "Packages";

        /// <summary>
        /// Called by the base class after each connection build and after each reconnect. Removing
        /// first keeps one handler per message name.
        /// </summary>
        protected override void RegisterHandlers()
        {
            if (HubConnection == null)
            {
                return;
            }

            // Clear and re-register handlers
            HubConnection.Remove("OnDownloadPackage");
            HubConnection.Remove("OnDeletePackage");
            HubConnection.Remove("OnInstallOperationProgress");
            HubConnection.On<TaskProperties>("OnDownloadPackage", Receive_DownloadMessage);
            HubConnection.On<TaskProperties>("OnDeletePackage", Receive_DeleteMessage);
            HubConnection.On<InstallOperationProgress>("OnInstallOperationProgress", Receive_InstallOperationProgressMessage);
        }

        private void Receive_DownloadMessage(TaskProperties taskProperties)
        {
            OnDownloadPackage?.Invoke(this, taskProperties);
        }

        private void Receive_DeleteMessage(TaskProperties taskProperties)
        {
            OnDeletePackage?.Invoke(this, taskProperties);
        }

        private void Receive_InstallOperationProgressMessage(InstallOperationProgress progress)
        {
            OnInstallOperationProgress?.Invoke(this, progress);
        }

        /// <summary>
        /// Null or empty ids are ignored. Subscribing to the same id twice keeps one entry but
        /// sends the request again. Without a connection the id is only recorded.
        /// </summary>
        public Task SubscribeToOperationAsync(string operationId)
        {
            // Track so we can re-subscribe after reconnect.
            if (string.IsNullOrEmpty(operationId))
            {
                return Task.CompletedTask;
            }

            _subscribedOperationIds[operationId] = 0;
            if (HubConnection == null)
            {
                return Task.CompletedTask;
            }

            return HubConnection.SendAsync("SubscribeToOperation", operationId);
        }

        /// <summary>
        /// Drops the id from tracking even with no connection, so a later reconnect does not
        /// re-subscribe it.
        /// </summary>
        public Task UnsubscribeFromOperationAsync(string operationId)
        {
            if (string.IsNullOrEmpty(operationId))
            {
                return Task.CompletedTask;
            }

            _subscribedOperationIds.TryRemove(operationId, out _);
            if (HubConnection == null)
            {
                return Task.CompletedTask;
            }

            return HubConnection.SendAsync("UnsubscribeFromOperation", operationId);
        }

        /// <summary>
        /// Sends one request at a time. The first failure ends the loop for the remaining ids, and
        /// the exception is caught and logged by the base class's reconnected handler.
        /// </summary>
        protected override async Task OnReconnectedAsync()
        {
            if (HubConnection == null || _subscribedOperationIds.IsEmpty)
            {
                return;
            }

            // Iterates over a copy of the keys, so concurrent subscribe or unsubscribe calls do
            // not change the set being walked.
            foreach (string operationId in _subscribedOperationIds.Keys.ToList())
            {
                await HubConnection.SendAsync("SubscribeToOperation", operationId).ConfigureAwait(false);
            }
        }
    }
}
