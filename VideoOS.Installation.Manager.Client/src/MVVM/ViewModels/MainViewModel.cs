using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.Views;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.Client.SignalR;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Installation.Manager.Plugins.Sdk;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels
{
    /// <summary>
    /// Defines the fields and methods for the Main View.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private const int TIME_OUT_SECONDS = 30;                        // wait time (in seconds) for connection
        private const int RECONNECT_INTERVAL_SECONDS = 2;               // delay between reconnection attempts (in seconds)
        // when a manual logout is requested, no disconnect handlers are triggered
        private bool _manualLogoutRequested = false;
        private System.Threading.CancellationTokenSource? _connectionLostCts;
        // cancels ALL pending data requests from the current connection session.
        // A new one is created on each successful login.
        private System.Threading.CancellationTokenSource? _connectionSessionCts;
        // guard flag to prevent multiple overlapping reconnection attempts.
        private bool _connectionLossHandlingInProgress = false;
        // static holder of the local service client based on the login type of the current
        // session (UnknownUser, CurrentUser, BasicUser, AD user)
        private static LocalServiceClient? _serviceClient;
        private int _activeViewIndex = 0;
        private int _selectedTabIndex = 0;
        private bool _isPageLoadingVisible = false;
        private bool _isSettingsDialogOpening = false;
        private RelayCommand<object>? _openSettingsCommand;

        /// <summary>
        /// Gets the client settings loaded from the settings file.
        /// </summary>
        public ClientSettings ClientSettings { get; } = SettingsHelper.LoadSettings();
        public SignalRHubMessenger SignalRHubMessenger { get; } = new SignalRHubMessenger();
        public static string MainWindowTitle { get; set; } = string.Empty;
        private BitmapImage _companyLogoWithName = new BitmapImage();
        /// <summary>
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>
        public MainViewModel()
        {
            SetOEMAttributes();
            HomeViewModel = new HomeViewModel(this);
            OverviewViewModel = new OverviewViewModel(this);
            ComponentsViewModel = new ComponentsViewModel(this);

            SignalRHubMessenger.HubConnectionStatusChangedEvent += OnHubConnectionStatusChanged;
        }

        private void OnHubConnectionStatusChanged(object? sender, Microsoft.AspNetCore.SignalR.Client.HubConnectionState state)
        {
            // Reconnecting is treated the same as Disconnected, so the loss UI appears while the
            // SignalR client is still retrying on its own.
            if (state == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Disconnected ||
                state == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Reconnecting)
            {
                HandleDisconnected();
                return;
            }

            // A Connected state counts as a recovery only while loss handling is active. Connected
            // events during a normal login are ignored here.
            if (state == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected &&
                _connectionLossHandlingInProgress)
            {
                HandleReconnected();
            }
        }

        private void HandleReconnected()
        {
            // Cancelling the loss token stops the countdown and the reconnect loop. Their shared
            // token also keeps the reconnect task from showing the warning or forcing a logout.
            _connectionLostCts?.Cancel();
            _connectionLossHandlingInProgress = false;

            // start a fresh session for the new post-reconnect data load so that
            // any pending request from the failed session is cancelled before refreshing
            BeginConnectionSession();

            Application.Current.Dispatcher.Invoke(() =>
            {
                IsPageLoadingVisible = false;
            });

            // The refresh is started without being awaited so the hub's event callback returns
            // right away. Its exceptions are logged here, because nothing observes this task.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Marshal onto the UI thread
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await RefreshSiteInfoFromHostsAsync();
                    });
                }
                catch (Exception ex)
                {
                    App.Logger?.LogError(ex, "Error refreshing data after SignalR reconnect.");
                }
            });
        }

        private void HandleDisconnected()
        {
            // No loss handling is done during a user-initiated logout or while already logged out.
            // Without this check, the hub's own Disconnected event at logout would start the
            // countdown and the warning dialog.
            if (_manualLogoutRequested || HomeViewModel.IsDisconnected)
            {
                return;
            }
            // Disconnected and Reconnecting both lead here, often one after the other. Only the
            // first event starts the countdown and reconnect tasks.
            if (_connectionLossHandlingInProgress)
            {
                return;
            }
            // Cancelling the session first stops in-flight data loads that belong to the lost
            // connection before the reconnect attempts begin.
            _connectionSessionCts?.Cancel();
            bool reconnected = false;
            _connectionLossHandlingInProgress = true;

            // cancel any prior countdown before starting a new one
            _connectionLostCts?.Cancel();
            // Any earlier countdown source is cancelled and disposed before a fresh one is made.
            // The countdown task and the reconnect task share the new token, so one Cancel stops
            // both.
            _connectionLostCts?.Dispose();
            _connectionLostCts = new System.Threading.CancellationTokenSource();
            var token = _connectionLostCts.Token;

            Application.Current.Dispatcher.Invoke(() =>
            {
                IsPageLoadingVisible = true;
                LoadingPageMessage = Resources.ConnectionLostTitle;
            });

            // countdown shown on the loading page while the reconnect attempts run
            System.Threading.Tasks.Task.Run(async () =>
            {
                int counter = TIME_OUT_SECONDS;
                bool isFirstTick = true;
                try
                {
                    // The loop exits on any of three conditions: the countdown reaches below zero,
                    // loss handling was cleared by a reconnect or manual logout, or the reconnect
                    // task set reconnected. With TIME_OUT_SECONDS = 30 it shows 00:30 down to
                    // 00:00, 31 ticks in all.
                    while (counter >= 0 && _connectionLossHandlingInProgress && !reconnected)
                    {
                        // Once a refresh after reconnect has put up the ConnectingAndRetrieving
                        // text, later ticks leave it in place instead of overwriting it with the
                        // countdown. The first tick always writes, so the countdown appears
                        // straight away.
                        if (isFirstTick || !LoadingPageSubMessage.StartsWith(Resources.ConnectingAndRetrieving))
                        {
                            LoadingPageSubMessage = $"{Resources.ConnectionLostTryToReconnect} 00:{counter:D2}";
                        }
                        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
                        counter--;
                        isFirstTick = false;
                    }
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                    // Countdown cancelled because SignalR reconnected or loss handling was stopped.
                }
                catch (Exception ex)
                {
                    App.Logger?.LogError(ex, "Error during connection lost countdown.");
                }
            }, token);

            System.Threading.Tasks.Task.Run(async () =>
            {
                const int A_SECOND = 1000;
                var startTime = DateTime.UtcNow;
                try
                {
                    while (!token.IsCancellationRequested && DateTime.UtcNow - startTime < TimeSpan.FromSeconds(TIME_OUT_SECONDS))
                    {
                        var elapsed = DateTime.UtcNow - startTime;
                        // An attempt is made only when the whole-second part of the elapsed time
                        // is a multiple of RECONNECT_INTERVAL_SECONDS. With an interval of 2 and
                        // one-second steps, attempts fall near 0s, 2s, 4s and so on. An attempt
                        // that runs long can shift later ticks off that pattern, so some intervals
                        // may be skipped.
                        if (elapsed == TimeSpan.Zero || elapsed.TotalSeconds % RECONNECT_INTERVAL_SECONDS < 1)
                        {
                            try
                            {
                                // TryReconnectAsync runs through the dispatcher, so it starts on
                                // the UI thread. The returned task is awaited here on the
                                // background thread.
                                reconnected = await Application.Current.Dispatcher.Invoke(async () =>
                                    await HomeViewModel.TryReconnectAsync());

                                if (reconnected)
                                {
                                    // Cancelling the shared token also stops the countdown task
                                    // and skips the warning dialog and forced logout below.
                                    _connectionLostCts?.Cancel();
                                    _connectionLossHandlingInProgress = false;
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                App.Logger?.LogError(ex, "Error during reconnect attempt after connection loss.");
                            }
                        }

                        await System.Threading.Tasks.Task.Delay(A_SECOND, token).ConfigureAwait(false);
                    }

                    LoadingPageSubMessage = Resources.ConnectionLostTryToReconnect;
                }
                catch (System.Threading.Tasks.TaskCanceledException tcex)
                {
                    App.Logger?.LogError("Reconnection attempt task cancelled: {tcex}", tcex.Message);
                }

                // This block is reached when the 30 second window ran out without a reconnect. The
                // token is checked again inside the dispatcher call, because a reconnect or
                // EndManualLogout may cancel it while the call is waiting to run.
                if (!token.IsCancellationRequested)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (!token.IsCancellationRequested)
                        {
                            IsPageLoadingVisible = false;

                            IsDialogOverlayShown = true;
                            VideoOSMessageBox.Show(Application.Current.MainWindow, Resources.ConnectionLostTitle, Resources.ConnectionLostToUpdateServer, Resources.ConnectionLostMessage,
                                VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK,
                                new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.DialogWarning }
                            );
                            IsDialogOverlayShown = false;                           
                            // Fire-and-forget: the forced logout runs after the modal warning has
                            // been closed. Its own try/catch logs any failure while releasing the
                            // SignalR clients.
                            _ = ForceLogoutAfterConnectionLossAsync();
                        }
                    });
                }

                // This runs on every exit path, including success and cancellation, so that a
                // later disconnect can start new loss handling.
                _connectionLossHandlingInProgress = false;
            });
        }

        private async Task ForceLogoutAfterConnectionLossAsync()
        {
            try
            {
                // The SignalR clients are released before the UI is reset to the login view. Even
                // if the release fails, the user is still logged out.
                await ReleaseSignalRClientsAsync();
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(ex, "Error during releasing SignalR clients on forced logout after connection loss.");
            }

            HomeViewModel.IsDisconnected = true;
            HomeViewModel.LoginButtonText = Resources.LoginButton;
            // Index 0 is the view shown when logged out. SwitchViewsOnConnect sets it to 1 on
            // login.
            ActiveViewIndex = 0;
            SelectedTabIndex = 0;
        }

        /// <summary>
        /// Begins a new connection session by cancelling the previous one (if any)
        /// and creating a fresh CancellationTokenSource. Any in-flight data loading
        /// operations from the previous session are cancelled.
        /// </summary>
        internal void BeginConnectionSession()
        {
            // The previous source is cancelled before it is replaced, so loads from an older
            // session cannot finish into the new one.
            _connectionSessionCts?.Cancel();
            _connectionSessionCts?.Dispose();
            _connectionSessionCts = new System.Threading.CancellationTokenSource();
        }

        /// <summary>
        /// Marks the next disconnect event as a user-initiated logout so it is not
        /// treated as an unexpected connection loss.
        /// </summary>
        public void BeginManualLogout()
        {
            _manualLogoutRequested = true;
            // Pending data requests are cancelled at once. _manualLogoutRequested stays set until
            // EndManualLogout, so every disconnect event in between is ignored.
            _connectionSessionCts?.Cancel();
        }

        /// <summary>
        /// Clears the manual logout flag and cancels any pending connection-lost
        /// countdown so no old reconnect loop affects the next login session.
        /// </summary>
        public void EndManualLogout()
        {
            _manualLogoutRequested = false;
            // Cancel is skipped on a source that is already cancelled. Clearing the in-progress
            // flag also makes a running countdown loop stop at its next check.
            if (_connectionLostCts is { IsCancellationRequested: false })
            {
                _connectionLostCts?.Cancel();
            }
            _connectionLossHandlingInProgress = false;
        }

        /// <summary>
        /// Gets the HomeViewModel instance.
        /// </summary>
        public HomeViewModel HomeViewModel { get; set; }

        /// <summary>
        /// Gets the OverviewViewModel instance.
        /// </summary>
        public OverviewViewModel OverviewViewModel { get; set; }

        /// <summary>
        /// Gets the ComponentsViewModel instance.
        /// </summary>
        public ComponentsViewModel ComponentsViewModel { get; set; }

        /// <summary>
        /// Gets the application's local service client.
        /// </summary>
        public static LocalServiceClient LocalService
        {
            get
            {
                // Reading this before login has assigned a client throws. Use LocalServiceOrNull
                // where an uninitialised client is acceptable.
                return _serviceClient ?? throw new ApplicationException("Service client is not initialized!");
            }
            set
            {
                _serviceClient = value;
            }
        }

        public static LocalServiceClient? LocalServiceOrNull
        {
            get
            {
                return _serviceClient;
            }
        }

        /// <summary>
        /// Gets the MainWindow icon.
        /// </summary>
        public ImageSource MainWindowIcon
        {
            get { return OemExtensionsHelper.GetBitmapFromResourceObject(OemManager.ProductIconBase64); }
        }

        public VideoOSIconBitmapSource CompanyLogo
        {
            get
            {
                return new VideoOSIconBitmapSource()
                {
                    BitmapSource = CompanyLogoWithName
                };
            }
        }

        public BitmapImage CompanyLogoWithName
        {
            get { return _companyLogoWithName; }
            set
            {
                _companyLogoWithName = value;
                NotifyPropertyChanged();
            }
        }


        /// <summary>
        /// Gets the index of the currently active view.
        /// </summary>
        public int ActiveViewIndex
        {
            get { return _activeViewIndex; }
            set
            {
                _activeViewIndex = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets the index of the selected tab.
        /// </summary>
        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                _selectedTabIndex = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the page loading overlay is visible.
        /// </summary>
        public bool IsPageLoadingVisible
        {
            get { return _isPageLoadingVisible; }
            set
            {
                _isPageLoadingVisible = value;
                NotifyPropertyChanged();
            }
        }

        private string _loadingPageMessage = string.Empty;
        public string LoadingPageMessage
        {
            get { return _loadingPageMessage; }
            set
            {
                _loadingPageMessage = value;
                NotifyPropertyChanged();
            }
        }

        private string _loadingPageSubMessage = string.Empty;
        public string LoadingPageSubMessage
        {
            get { return _loadingPageSubMessage; }
            set
            {
                _loadingPageSubMessage = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets whether the dialog overlay is shown.
        /// </summary>
        public bool IsDialogOverlayShown
        {
            get
            {
                return DialogOverlayState.Instance.IsShown;
            }
            set
            {
                DialogOverlayState.Instance.IsShown = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets the open settings dialog command.
        /// </summary>
        public RelayCommand<object> OpenSettingsCommand
        {
            get
            {
                return _openSettingsCommand ?? (_openSettingsCommand = new RelayCommand<object>(async (param) =>
                {
                    // This guard stops a double click from opening two settings dialogs while
                    // GetServerOptions is still pending. The finally block clears it even if the
                    // fetch or the dialog throws.
                    if (_isSettingsDialogOpening)
                    {
                        return;
                    }

                    _isSettingsDialogOpening = true;
                    try
                    {
                        var serverOptionsDto = await LocalService.GetServerOptions();
                        var settingsViewModel = new SettingsViewModel(this, serverOptionsDto, SignalRHubMessenger);
                        var settingsDialog = new SettingsDialog(Application.Current.MainWindow, settingsViewModel);
                        settingsDialog.ShowDialog();
                    }
                    finally
                    {
                        _isSettingsDialogOpening = false;
                    }
                }));
            }
        }

        /// <summary>
        /// Gets the Icon displayed for the current user.
        /// </summary>
        public static VideoOSIconSourceBase UserIcon
        {
            get
            {
                return new VideoOSIconBuiltInSource()
                {
                    Icon = VideoOSIconBuiltInSource.Icons.PersonDefaultUser1,
                    Appearance = VideoOSIconBuiltInSource.Appearances.Normal
                };
            }
        }

        /// <summary>
        /// Gets the current user name.
        /// </summary>
        public string UserName
        {
            get
            {
                if (HomeViewModel.LoginType == LoginType.CurrentUser)
                {
                    return Environment.UserName;
                }
                return HomeViewModel.Username;
            }
        }

        /// <summary>
        /// Gets the server address.
        /// </summary>
        public string ServerAddress
        {
            get { return HomeViewModel.ServerAddress; }
        }

        /// <summary>
        /// Gets the tooltip for the user control with formatted text.
        /// </summary>
        public string UserTooltip
        {
            get
            {
                return UserName + Environment.NewLine + ServerAddress;
            }
        }

        /// <summary>
        /// Initializes SignalR hub clients.
        /// </summary>
        public async Task<bool> InitializeSignalRClientsAsync()
        {
            await Task.Run(async () =>
            {
                await SignalRHubMessenger.InitHubs();

                // Views subscribe only after InitHubs has finished, so they attach to the hubs
                // that were just set up.
                OverviewViewModel.SubscribeToSignalREvents();
                ComponentsViewModel.SubscribeToSignalREvents();
            });
            return true;
        }

        /// <summary>
        /// Releases SignalR hub clients.
        /// </summary>
        public async Task<bool> ReleaseSignalRClientsAsync()
        {
            await Task.Run(async () =>
            {
                // This mirrors InitializeSignalRClientsAsync in reverse order: views unsubscribe
                // before the hubs are released.
                OverviewViewModel.UnsubscribeFromSignalREvents();
                ComponentsViewModel.UnsubscribeFromSignalREvents();

                await SignalRHubMessenger.ReleaseHubs();
            });
            return true;
        }

        /// <summary>
        /// Sets OEM-specific attributes (title and logo).
        /// </summary>
        private void SetOEMAttributes()
        {
            //SetMainWindowTitle
            MainWindowTitle = $"{OemManager.BrandName} {OemManager.ProductName} {Resources.Client}";

            //SetCompanyLogo
            CompanyLogoWithName = (BitmapImage)OemExtensionsHelper.GetBitmapFromResourceObject(OemManager.CompanyLogoWithNameBase64);
        }

        /// <summary>
        /// Updates all server data and connects all plugins.
        /// </summary>
        internal async Task RefreshSiteInfoFromHostsAsync()
        {
            try
            {
                IsPageLoadingVisible = true;
                LoadingPageMessage = Resources.RetrievingData;
                LoadingPageSubMessage = Resources.ConnectingAndRetrieving;
                App.Logger.LogInformation("Retrieving data from hosts. Connecting to the hosts and retrieving the latest data. Please wait...");
                // This one-second pause comes before RequestSiteInfoAll and is not only for the
                // UI.
                await Task.Delay(TimeSpan.FromSeconds(1));  // internal wait (1 second) not just for UI purposes
                await LocalService.RequestSiteInfoAll();
                await RefreshViewsAsync();
                SwitchViewsOnConnect();
                IsPageLoadingVisible = false;
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                App.Logger.LogError("Server connection failed. Error: {ex}", ex);
                IsPageLoadingVisible = false;
                IsDialogOverlayShown = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    VideoOSMessageBox.Show(Application.Current.MainWindow, Resources.Error, Resources.InvalidAddress, ex.Message, 
                    VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK,
                            new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.DialogError }
                        );
                });
                IsDialogOverlayShown = false;
            }
            catch (Exception)
            {
                IsPageLoadingVisible = false;
                throw;
            }
        }

        /// <summary>
        /// Refreshes site info for all views.
        /// </summary>
        internal async Task RefreshViewsAsync()
        {
            List<SiteInfoDTO> siteInfos = await LocalService.GetSitesInfo();
            await OverviewViewModel.RefreshSitesInfo(siteInfos);

            List<ProductInfoDTO> productsInfo = await LocalService.GetProductsInfo();
            // When no session has begun yet, the plugin cache update runs with no cancellation
            // token.
            System.Threading.CancellationToken token = _connectionSessionCts?.Token ?? System.Threading.CancellationToken.None;
            await ComponentsViewModel.UpdateCachedPluginsAsync(productsInfo, token);
            ComponentsViewModel.UpdateProducts(productsInfo);
        }

        /// <summary>
        /// Switches the active view after connecting to all hosts.
        /// </summary>
        private void SwitchViewsOnConnect()
        {
            // Sets the Overview tab view as the first to be shown when the user connects 
            SelectedTabIndex = 2;

            // Sets (and notifies user control) the user icon tooltip when the user connects
            NotifyPropertyChanged(nameof(UserTooltip));

            // Switch to the main tab view
            ActiveViewIndex = 1;
        }
    }
}
