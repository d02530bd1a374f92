/*
 * Connects the agent to the server's "agentshub" SignalR endpoint and turns incoming hub messages
 * into .NET events for the rest of the agent. StartHub disposes any existing connection. Init then
 * sets the URL and host name, has the base class build a new connection, subscribes the lifecycle
 * handlers and the four hub message handlers, and starts it. A successful start, an automatic
 * reconnect and a rebuild after closure each raise OnReconnected. Every event argument carries the
 * cancellation token given to the constructor.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VideoOS.Installation.Manager.Agent.ServerServiceClient;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Agent.SignalR
{
	internal class AgentsHubClient : SignalRHubClientBase
	{
		/// <summary>
		/// Token handed to every HubTaskArgs and SystemRequirementsHubArgs raised by this client;
		/// it is fixed at construction.
		/// </summary>
		private CancellationToken cancellationToken;
		private readonly ILogger<ServiceConnectionWorker> _logger;

		public AgentsHubClient(CancellationToken cancellationToken, IClientCertificateProvider certificateProvider,
			IOptions<ServerSettings> serverOptions, ILogger<ServiceConnectionWorker> logger)
			: base(certificateProvider, serverOptions, logger)
		{
			this.cancellationToken = cancellationToken;
			this._logger = logger;
		}

		public event EventHandler<HubTaskArgs> OnAgentTaskAdded;
		public event EventHandler<HubTaskArgs> OnSiteInfoRequested;
		public event EventHandler<HubTaskArgs> OnMetadataUpdateRequested;
		public event EventHandler<SystemRequirementsHubArgs> OnValidateSystemRequirementsRequested;
		public event EventHandler OnReconnected;

		public async Task Init(string host, int port, string hostName)
		{
			_logger.LogInformation("Init AgentsHubClient host: {host}, port: {port}, hostName: {hostName}", host, port, hostName);

			this.HostName = hostName;
			HubConnectionUrl = new UriBuilder("https", host, port, "agentshub").Uri;

			await Init();

			if (HubConnection != null)
			{
				HubConnection.Reconnecting += HubConnection_Reconnecting;
				HubConnection.Reconnected += HubConnection_Reconnected;
				HubConnection.Closed += HubConnection_Closed;
			}

			RegisterEventHandlers();

			var connected = await this.StartHubInternal();

			if (connected)
			{
				// Raised on the first connect too, so subscribers handle an initial start and a
				// reconnect the same way.
				OnReconnected?.Invoke(this, EventArgs.Empty);
			}
		}

		private Task HubConnection_Reconnecting(Exception arg)
		{
			if (arg != null)
			{
				_logger.LogWarning("SignalR Hub connection reconnecting due to error: {message}", arg.Message);
			}
			else
			{
				_logger.LogWarning("SignalR Hub connection reconnecting.");
			}

			return Task.CompletedTask;
		}

		private Task HubConnection_Reconnected(string connectionId)
		{
			_logger.LogInformation("SignalR Hub connection reconnected. ConnectionId: {connectionId}", connectionId);
			OnReconnected?.Invoke(this, EventArgs.Empty);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Runs once automatic reconnect has given up after the base delays of 0, 2, 4 and 6
		/// seconds, or when the connection stops. It rebuilds from the stored HubConnectionUrl and
		/// HostName and raises OnReconnected only if the new start succeeds; a failed start is only
		/// logged by StartHubInternal.
		/// </summary>
		private async Task HubConnection_Closed(Exception arg)
		{
			if (arg != null)
			{
				_logger.LogError("SignalR Hub connection closed with error: {message}", arg.Message);
			}

			_logger.LogInformation("SignalR hub connection closed. Reconnecting...");

			// small delay
			await Task.Delay(TimeSpan.FromSeconds(5));

			await Init();

			if (HubConnection != null)
			{
				HubConnection.Reconnecting += HubConnection_Reconnecting;
				HubConnection.Reconnected += HubConnection_Reconnected;
				HubConnection.Closed += HubConnection_Closed;
			}

			RegisterEventHandlers();

			var connected = await this.StartHubInternal();

			if (connected)
			{
				OnReconnected?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// The method names must match the names the server sends, and handlers attach to the
		/// current HubConnection, so this runs again after every rebuild.
		/// </summary>
		private void RegisterEventHandlers()
		{
			//Register event handlers
			if (HubConnection == null)
			{
				_logger.LogError("Can't subscribe for communication - hub connection is not initialized!");
				return;
			}

			HubConnection.On<TaskProperties>("OnAgentTaskAdded", Receive_OnAgentTaskAddedMessage);

			HubConnection.On("OnSiteInfoRequested", Receive_OnSiteInfoRequestedMessage);

			HubConnection.On("OnMetadataUpdateRequested", Receive_OnMetadataUpdateRequestedMessage);

			HubConnection.On<string, string>("OnValidateSystemRequirementsRequested", Receive_OnValidateSystemRequirementsRequested);
		}

		private void Receive_OnSiteInfoRequestedMessage()
		{
			if (OnSiteInfoRequested == null)
			{
				_logger.LogError("No handler to process request for site info.");
				return;
			}
			OnSiteInfoRequested.Invoke(this, new HubTaskArgs(null, cancellationToken));
		}


		private void Receive_OnMetadataUpdateRequestedMessage()
		{
			if (OnMetadataUpdateRequested == null)
			{
				_logger.LogError("No handler to process request for metadata update.");
				return;
			}
			OnMetadataUpdateRequested.Invoke(this, new HubTaskArgs(null, cancellationToken));
		}

		private void Receive_OnAgentTaskAddedMessage(TaskProperties taskProperties)
		{
			// Unlike the other receivers, a task arriving with no subscriber is dropped without a
			// log entry.
			OnAgentTaskAdded?.Invoke(this, new HubTaskArgs(taskProperties, cancellationToken));
		}
		private void Receive_OnValidateSystemRequirementsRequested(string correlationId, string requirementsJson)
		{
			if (OnValidateSystemRequirementsRequested == null)
			{
				_logger.LogError("No handler to process system requirements validation request.");
				return;
			}
			OnValidateSystemRequirementsRequested.Invoke(this, new SystemRequirementsHubArgs(correlationId, requirementsJson, cancellationToken));
		}

		/// <summary>
		/// Lifecycle handlers are detached before disposal so that the Closed event raised by
		/// disposing does not start the rebuild in HubConnection_Closed alongside the new
		/// connection built by Init.
		/// </summary>
		public async override void StartHub(string host, int port, string hostName)
		{
			if (HubConnection != null)
			{
				// if already running, dispose the previous one
				HubConnection.Reconnecting -= HubConnection_Reconnecting;
				HubConnection.Reconnected -= HubConnection_Reconnected;
				HubConnection.Closed -= HubConnection_Closed;
				await HubConnection.DisposeAsync();
				_logger.LogDebug("Connection dispose from agent to start hub.");
			}

			await Init(host, port, hostName);
		}
	}
}
