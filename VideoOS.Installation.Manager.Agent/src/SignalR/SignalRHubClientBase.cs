/*
 * Builds and starts a SignalR hub connection that authenticates with a client certificate and,
 * when a trusted key is configured, checks the server certificate against it. A derived class sets
 * HubConnectionUrl and HostName, then calls Init to build a fresh connection, which disposes any
 * previous one. It then attaches its handlers and calls StartHubInternal, which reports success as
 * a bool instead of throwing. HubConnection is a public field shared with derived classes and is
 * replaced on each Init.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VideoOS.Installation.Manager.Agent.ServerServiceClient;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Identity;

namespace VideoOS.Installation.Manager.Agent.SignalR
{
    public abstract class SignalRHubClientBase
    {
        public HubConnection HubConnection;
        private IClientCertificateProvider _certificateProvider;
        private readonly IOptions<ServerSettings> _serverOptions;
        private readonly ILogger<ServiceConnectionWorker> _logger;

        public abstract void StartHub(string host, int port, string hostName);

        protected SignalRHubClientBase(IClientCertificateProvider certificateProvider, IOptions<ServerSettings> serverOptions, ILogger<ServiceConnectionWorker> logger)
        {
            this._certificateProvider = certificateProvider;
            _serverOptions = serverOptions;
            this._logger = logger;
        }

        public Uri HubConnectionUrl { get; set; }
        public string HostName { get; set; }

        protected async Task Init()
        {
            if (HubConnection != null)
            {
                // if already running, dispose the previous one
                await CloseHub();
            }

            // Only used to carry the validation callback and client certificate into the handler
            // factory below; no requests are sent through it directly.
            var handler = new HttpClientHandler();
            // TrustedKeySecure stays null unless ServerSettings received a non-empty TrustedKey,
            // so an empty setting leaves the handler's default certificate validation in place.
            bool hasTrustKey = _serverOptions != null && _serverOptions.Value != null && _serverOptions.Value.TrustedKeySecure != null;
            if (hasTrustKey)
            {
                handler.ServerCertificateCustomValidationCallback = CustomCertificateValidationCallback;
            }

            // With no URL set, no connection is built and HubConnection keeps its previous value,
            // which CloseHub has already disposed.
            if (HubConnectionUrl != null)
            {
                HubConnection = new HubConnectionBuilder()
                    .WithUrl($"{HubConnectionUrl}?agentHostName={HostName}",
						options =>
                        {
	                        if (hasTrustKey)
	                        {
		                        // The factory returns a new handler built from the prepared one, which keeps the custom
		                        // validation callback and the client certificate together.
		                        options.HttpMessageHandlerFactory = (_) =>
		                        {
			                        // A fresh handler per call, since the factory reads the
			                        // prepared handler's certificates when it is called; this lets
			                        // it see the certificate added after this assignment.
			                        var connectionHandler = new HttpClientHandler();
			                        connectionHandler.ServerCertificateCustomValidationCallback = handler.ServerCertificateCustomValidationCallback;
			                        connectionHandler.ClientCertificates.AddRange(handler.ClientCertificates);
			                        return connectionHandler;
		                        };

		                        handler.ClientCertificates.Add(_certificateProvider.GetClientCertificate());
	                        }
	                        else
	                        {
		                        // Without a trusted key, the certificate goes through the options'
		                        // own collection and the default handler.
		                        options.ClientCertificates?.Add(_certificateProvider.GetClientCertificate());
	                        }
                        }
                    )
                    .WithAutomaticReconnect([
                        TimeSpan.Zero,
                        TimeSpan.FromSeconds(2),
                        TimeSpan.FromSeconds(4),
                        TimeSpan.FromSeconds(6)
                    ]).WithKeepAliveInterval(TimeSpan.FromSeconds(30)) // Server keep alive is 15 seconds by default, but is recommended to be double the client value (default: 15)
                    .Build();
                HubConnection.ServerTimeout = TimeSpan.FromSeconds(120); // Default is 30sec, we need more time for big tasks
                _logger.LogInformation("SignalR hub connection built. Url: {url}.", HubConnectionUrl);
            }
        }

        /// <summary>
        /// Accepts the server certificate only if it is present and the helper validates it against
        /// the decrypted trusted key.
        /// </summary>
        private bool CustomCertificateValidationCallback(HttpRequestMessage message,
	        X509Certificate2 certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
	        return certificate != null && CertificateHelper.ValidateSelfSignedCertificate(certificate, _serverOptions.Value.TrustedKeySecure.DecryptSecureString(), _logger);
        }

        /// <summary>
        /// Returns false both when Init built nothing and when StartAsync throws; the message is
        /// logged as an error and the full exception only at debug level.
        /// </summary>
        protected async Task<bool> StartHubInternal()
        {
            try
            {
                if (HubConnection == null)
                {
                    _logger.LogError("Cannot start hub connection - not initialized!");
                    return false;
                }
                await HubConnection.StartAsync();
                _logger.LogInformation("SignalR hub connection succeeded.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("SignalR Hub connection failed. Error: {message}", ex.Message);
                _logger.LogDebug("Hub connection failed. Exception: {ex}", ex);
                return false;
            }
        }

        /// <summary>
        /// Disposes the connection but leaves HubConnection pointing at the disposed instance; Init
        /// replaces it.
        /// </summary>
        public async Task CloseHub()
        {
            if (HubConnection != null)
            {
                // if already running, dispose the previous one
                await HubConnection.DisposeAsync();
                _logger.LogDebug("Connection dispose from agent on close hub.");
            }
        }
    }
}
