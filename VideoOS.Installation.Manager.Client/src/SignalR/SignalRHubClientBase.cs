/*
 * Builds, starts and maintains a SignalR connection to a hub on the local service. Derived classes
 * supply the hub name, a log prefix and their message handlers. StartHubAsync goes through
 * RestartHubInternalAsync, which discards any existing connection, replaces the cancellation
 * source and calls Init. Init sets the URL, builds the connection, registers handlers and runs the
 * retrying start loop. Short drops are covered by the connection's automatic reconnect. When the
 * connection closes for good, the closed handler waits five seconds and restarts the whole cycle.
 * State changes are reported through OnHubConnectionStatusChanged.
 */
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;
using VideoOS.Installation.Manager.Core.CommonUtils;

namespace VideoOS.Installation.Manager.Client.SignalR
{
    public delegate void HubConnectionStatusHandler(object sender, HubConnectionState state);

    public abstract class SignalRHubClientBase
    {
        private HubConnection? _hubConnection;

        // Handlers stored as fields so they can be removed before rebuilding the HubConnection,
        // preventing unbounded handler leak across reconnect cycles.
        protected Func<Exception?, Task>? _reconnectingHandler;
        protected Func<string?, Task>? _reconnectedHandler;
        protected Func<Exception?, Task>? _closedHandler;

        /// <summary>
        /// Waits between the start attempts in StartHubInternalAsync. Entry n is the wait after
        /// failed attempt n+1, so the first retry is immediate and at most eleven attempts are
        /// made. The connection's automatic reconnect is given the same sequence.
        /// </summary>
        private static readonly TimeSpan[] _retryDelays = new[]
        {
            TimeSpan.Zero,
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(60),
            TimeSpan.FromSeconds(60)
        };

        /// <summary>
        /// Cancels the start loop's attempts and waits, and the closed handler's delay. Each
        /// restart cancels it and replaces it.
        /// </summary>
        protected CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// The handler most recently created for the connection's transport. It is disposed on
        /// rebuild and on close.
        /// </summary>
        private HttpClientHandler? _httpClientHandler;

        public abstract string HubName { get; }
        public abstract string LogPrefix { get; }

        protected abstract void RegisterHandlers();

        protected HubConnection? HubConnection
        {
            get => _hubConnection;
            set => _hubConnection = value;
        }

        public event HubConnectionStatusHandler? OnHubConnectionStatusChanged;

        /// <summary>
        /// Reports Disconnected whenever no connection exists.
        /// </summary>
        public HubConnectionState State => _hubConnection?.State ?? HubConnectionState.Disconnected;

        public Uri? HubConnectionUrl { get; set; }

        /// <summary>
        /// Always a full restart: any existing connection is stopped and disposed first.
        /// </summary>
        public async Task StartHubAsync()
        {
            await RestartHubInternalAsync().ConfigureAwait(false);
        }

        public async Task CloseHubAsync()
        {
            if (_hubConnection != null)
            {
                // Remove handlers before stopping the connection, so they are never
                // accumulated on a connection that will be discarded.
                if (_reconnectingHandler != null) _hubConnection.Reconnecting -= _reconnectingHandler;
                if (_reconnectedHandler != null) _hubConnection.Reconnected -= _reconnectedHandler;
                if (_closedHandler != null) _hubConnection.Closed -= _closedHandler;

                // The Closed handler is detached before this stop; otherwise the stop would raise
                // Closed and the handler would rebuild the connection five seconds later.
                await _hubConnection.StopAsync().ConfigureAwait(false);
                await _hubConnection.DisposeAsync().ConfigureAwait(false);
                _hubConnection = null;
                NotifyHubConnectionStatusChanged(HubConnectionState.Disconnected);
            }

            // Runs even when there is no connection, so a handler left over from a failed build is
            // released.
            _httpClientHandler?.Dispose();
            _httpClientHandler = null;
        }

        /// <summary>
        /// Stops the hub connection and disposes the HTTP client handler
        /// by calling <see cref="CloseHubAsync"/>.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await CloseHubAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Extension point that runs after each automatic reconnect. Exceptions it throws are
        /// logged by the reconnected handler and do not stop the Connected notification.
        /// </summary>
        protected virtual Task OnReconnectedAsync()
        {
            return Task.CompletedTask;
        }

        private async Task Init()
        {
            HubConnectionUrl = new UriBuilder(
                    MainViewModel.LocalService.Scheme,
                    MainViewModel.LocalService.HostIpAddress,
                    MainViewModel.LocalService.Port,
                    HubName)
                .Uri;

            await BuildHubConnectionAsync().ConfigureAwait(false);

            // If no connection was built, nothing is registered or started.
            if (_hubConnection == null)
            {
                App.Logger.LogError("{logPrefix}: SignalR HubConnection is null during initialization.", LogPrefix);
                return;
            }

            // Registered before the start loop, so message handlers are in place before the
            // connection first receives messages.
            RegisterHandlers();

            // Store handlers so they can be removed before rebuilding the connection.
            _reconnectingHandler = async (error) =>
            {
                App.Logger.LogError(error, "{logPrefix}: SignalR reconnecting due to error.", LogPrefix);
                NotifyHubConnectionStatusChanged(HubConnectionState.Reconnecting);
                await Task.CompletedTask;
            };
            _reconnectedHandler = async (connectionId) =>
            {
                App.Logger.LogInformation("{logPrefix}: SignalR reconnected with connection ID: {ConnectionId}", LogPrefix, connectionId);
                // Registers the message handlers again after the reconnect; derived classes remove
                // their old ones first.
                RegisterHandlers();
                try
                {
                    await OnReconnectedAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    App.Logger.LogError(ex, "{logPrefix}: SignalR OnReconnectedAsync handler failed.", LogPrefix);
                }
                // Reported as Connected even if OnReconnectedAsync failed.
                NotifyHubConnectionStatusChanged(HubConnectionState.Connected);
            };
            // Runs when the connection stops for good, including when automatic reconnect gives
            // up. A restart that replaces _cts during the five-second wait cancels this attempt,
            // which is then logged and abandoned.
            _closedHandler = async (error) =>
            {
                App.Logger.LogWarning(error, "{logPrefix}: SignalR connection closed. Attempting to rebuild and reconnect.", LogPrefix);
                NotifyHubConnectionStatusChanged(HubConnectionState.Disconnected);
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), _cts.Token).ConfigureAwait(false);
                    await RestartHubInternalAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    App.Logger.LogInformation("{logPrefix}: SignalR reconnect after close was cancelled.", LogPrefix);
                }
                catch (Exception ex)
                {
                    App.Logger.LogError(ex, "{logPrefix}: SignalR failed to restart after connection closed.", LogPrefix);
                }
            };

            // Attached only to this connection and detached again before it is stopped by a
            // restart or close.
            _hubConnection.Reconnecting += _reconnectingHandler;
            _hubConnection.Reconnected += _reconnectedHandler;
            _hubConnection.Closed += _closedHandler;

            await StartHubInternalAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Disposes any old handler and makes a new one, then stops and disposes any existing
        /// connection. It builds a new connection only when HubConnectionUrl is set; otherwise
        /// _hubConnection stays null.
        /// </summary>
        protected async Task BuildHubConnectionAsync()
        {
            // Dispose any existing HttpClientHandler
            _httpClientHandler?.Dispose();
            _httpClientHandler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                {
                    return CustomHttpClient.CustomCertificateValidation(message, certificate, chain, errors, App.Logger);
                }
            };

            if (_hubConnection != null)
            {
                await _hubConnection.StopAsync().ConfigureAwait(false);
                await _hubConnection.DisposeAsync().ConfigureAwait(false);
                _hubConnection = null;
            }

            if (HubConnectionUrl != null)
            {
                _hubConnection = new HubConnectionBuilder()
                    .WithUrl(HubConnectionUrl, options =>
                    {
                        // The transport asks this factory for its handler. The default one is
                        // disposed and replaced by a new handler using the same certificate check,
                        // and the field is kept pointing at the newest handler.
                        options.HttpMessageHandlerFactory = defaultHandler =>
                        {
                            defaultHandler.Dispose();
                            // Each transport disposes its handler, so a fresh one is made per call.
                            _httpClientHandler?.Dispose();
                            _httpClientHandler = new HttpClientHandler
                            {
                                ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                                {
                                    return CustomHttpClient.CustomCertificateValidation(message, certificate, chain, errors, App.Logger);
                                }
                            };
                            return _httpClientHandler;
                        };
                    })
                    .WithAutomaticReconnect([
                        TimeSpan.Zero,
                        TimeSpan.FromSeconds(2),
                        TimeSpan.FromSeconds(5),
                        TimeSpan.FromSeconds(10),
                        TimeSpan.FromSeconds(15),
                        TimeSpan.FromSeconds(30),
                        TimeSpan.FromSeconds(30),
                        TimeSpan.FromSeconds(30),
                        TimeSpan.FromSeconds(60),
                        TimeSpan.FromSeconds(60)
                    ])
                    .WithKeepAliveInterval(TimeSpan.FromSeconds(5))
                    .Build();
                // With pings sent every 5 seconds, the connection is treated as lost if nothing
                // arrives from the server for 60 seconds.
                _hubConnection.ServerTimeout = TimeSpan.FromSeconds(60);
                App.Logger.LogInformation("SignalR hub connection built. Url: {Url}", HubConnectionUrl);
            }
        }

        /// <summary>
        /// Tries StartAsync until it succeeds, _cts is cancelled, the connection is gone, or all
        /// attempts have failed. It reports Connecting first and the resulting state at the end.
        /// </summary>
        protected async Task StartHubInternalAsync()
        {
            NotifyHubConnectionStatusChanged(HubConnectionState.Connecting);

            int attempt = 0;
            // attempt runs from 0 to 10 inclusive, giving eleven tries against ten delays.
            while (attempt <= _retryDelays.Length)
            {
                if (_cts.IsCancellationRequested || _hubConnection == null)
                {
                    break;
                }

                try
                {
                    // Each attempt is limited to 30 seconds. A timeout throws
                    // OperationCanceledException while _cts is not cancelled, so it falls to the
                    // general catch below and is retried.
                    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, _cts.Token);

                    await _hubConnection.StartAsync(linkedCts.Token).ConfigureAwait(false);
                    NotifyHubConnectionStatusChanged(_hubConnection.State);
                    return;
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    App.Logger.LogWarning("{logPrefix}: SignalR Hub connection start was cancelled.", LogPrefix);
                    break;
                }
                catch (Exception ex)
                {
                    App.Logger.LogWarning("{logPrefix}: SignalR Hub connection attempt {attempt} failed: {message}", LogPrefix, attempt + 1, ex.Message);
                    if (attempt < _retryDelays.Length)
                    {
                        var delay = _retryDelays[attempt];
                        if (delay > TimeSpan.Zero)
                        {
                            // If _cts is cancelled during this wait, the exception leaves the
                            // method, because it is thrown inside the catch block.
                            await Task.Delay(delay, _cts.Token).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // The count logged is the ten delays plus one, that is 11.
                        App.Logger.LogError(ex, "{logPrefix}: SignalR Hub connection failed after {maxAttempts} attempts.", LogPrefix, _retryDelays.Length + 1);
                    }
                }

                attempt++;
            }

            // Reached after cancellation, a missing connection or the last failed attempt. Reports
            // whatever state the connection is actually in.
            NotifyHubConnectionStatusChanged(_hubConnection?.State ?? HubConnectionState.Disconnected);
        }

        /// <summary>
        /// Detaches the lifecycle handlers before stopping, so this stop does not trigger the
        /// closed handler's restart.
        /// </summary>
        private async Task RestartHubInternalAsync()
        {
            if (_hubConnection != null)
            {
                // Unsubscribe closed/reconnected/reconnecting handlers before stopping
                if (_reconnectingHandler != null) _hubConnection.Reconnecting -= _reconnectingHandler;
                if (_reconnectedHandler != null) _hubConnection.Reconnected -= _reconnectedHandler;
                if (_closedHandler != null) _hubConnection.Closed -= _closedHandler;

                await _hubConnection.StopAsync().ConfigureAwait(false);
                await _hubConnection.DisposeAsync().ConfigureAwait(false);
                _hubConnection = null;
            }

            // Cancelling the old source stops any start loop or post-close delay still running
            // from an earlier cycle; the new source serves the cycle Init begins.
            _cts.Cancel();
            _cts.Dispose();
            _cts = new CancellationTokenSource();

            // Re-init: BuildHubConnectionAsync will dispose _httpClientHandler before building
            await Init().ConfigureAwait(false);
        }

        private void NotifyHubConnectionStatusChanged(HubConnectionState state)
        {
            OnHubConnectionStatusChanged?.Invoke(this, state);
        }
    }
}
