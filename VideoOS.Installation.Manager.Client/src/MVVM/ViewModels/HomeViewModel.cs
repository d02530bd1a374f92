/*
 * Drives the login page: it holds the server address, the login type, the credentials and the
 * connect/disconnect button state, and turns the button press into a connect or a disconnect. A
 * connect validates the input, then tries up to two address variants through
 * NetworkHelper.GetConnectionDetailsRecord, handing it two callbacks that ask for certificate
 * approval or report an approval timeout. On success it installs a new LocalServiceClient on
 * MainViewModel, flips the UI to the connected state and starts the SignalR, site-info and update
 * work. TryReconnectAsync repeats the login against the address variant that last worked. A shared
 * MessageBoxHelper flag set by the timeout callback decides whether retries stop and which error
 * is shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Platform.UI.Controls;
using Application = System.Windows.Application;
using VideoOS.Installation.Manager.Client.MVVM.Views;
using VideoOS.Installation.Manager.Client.MVVM.Common;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels
{
    public class HomeViewModel : ViewModelBase
    {
        #region Private Fields
        /// <summary>
        /// Fixed port used by both ConnectToServer and TryReconnectAsync; it is the only port this
        /// class ever passes to GetConnectionDetailsRecord.
        /// </summary>
        private const int ServerPort = 5109;
        private string _serverAddress = string.Empty;
        /// <summary>
        /// Set true by the SelectedLoginType setter whenever the login type is not CurrentUser, and
        /// false for CurrentUser; the IsDisconnected setter forces it false while connected.
        /// </summary>
        private bool _isDisconnectedOrCurrentUser = false;
        private string _loginButtonText = string.Empty;
        private bool _isDisconnected = true;
        /// <summary>
        /// Address variant used in the last attempt that returned without a certificate-approval
        /// timeout. It is recorded before the Connected check, so a failed attempt also overwrites
        /// it. TryReconnectAsync logs in with this value instead of ServerAddress.
        /// </summary>
        private string _lastResolvedServerAddress = string.Empty;
        private string _username = string.Empty;
        private SecureString _password;
        private readonly MainViewModel _mainVM;
        private LoginType _loginType;
        /// <summary>
        /// Assigned to the field directly, so the setter's derivation of _loginType and
        /// IsDisconnectedOrCurrentUser does not run at construction.
        /// </summary>
        private VideoOSDropDownItem _selectedLoginType = new VideoOSDropDownItem { Data = EnumHelper.GetDescription(LoginType.CurrentUser) };
        private RelayCommand<object> _connectToServerCommand;
        #endregion

        /// <summary>
        /// Each item's Data is an enum description string; the SelectedLoginType setter maps it
        /// back to a LoginType, so new entries must use EnumHelper.GetDescription.
        /// </summary>
        public ObservableCollection<VideoOSDropDownItem> LoginTypes { get; set; } = new ObservableCollection<VideoOSDropDownItem>
        {
            new VideoOSDropDownItem { Data = EnumHelper.GetDescription(LoginType.CurrentUser) },
            new VideoOSDropDownItem { Data = EnumHelper.GetDescription(LoginType.WindowsAuthentication) }
        };

        #region Public Fields
        public HomeViewModel(MainViewModel mainVM)
        {
            _mainVM = mainVM;
            // Set through the property so that bound views get a change notification.
            LoginButtonText = Resources.LoginButton;
        }

        public MainViewModel MainViewModel { get { return _mainVM; }}

        /// <summary>
        /// User-entered server address.
        /// Connection logic will attempt hostname first, then machine-name fallback if localhost.
        /// </summary>
        public string ServerAddress
        {
            get { return _serverAddress; }
            set
            {
                _serverAddress = value;
                NotifyPropertyChanged(nameof(ServerAddress));
            }
        }
        /// <summary>
        /// Username
        /// </summary>
        public string Username
        {
            get { return _username; }
            set
            {
                _username = value;
                NotifyPropertyChanged(nameof(Username));
            }
        }

        public LoginType LoginType { get { return _loginType; } }

        /// <summary>
        /// Selected Login type
        /// </summary>
        public VideoOSDropDownItem SelectedLoginType
        {
            get { return _selectedLoginType; }
            set
            {
                // A null selection is ignored, so the previous item and _loginType stay in force.
                if (value == null)
                    return;

                _selectedLoginType = value;

                // Data must be a description produced by EnumHelper.GetDescription for a
                // LoginType, otherwise the lookup cannot map it back.
                _loginType = EnumHelper.GetValueFromDescription<LoginType>((string)_selectedLoginType.Data);

                if (_loginType == LoginType.CurrentUser)
                {
                    IsDisconnectedOrCurrentUser = false;
                }
                else
                {
                    IsDisconnectedOrCurrentUser = true;
                }

                NotifyPropertyChanged(nameof(SelectedLoginType));
            }
        }

        /// <summary>
        /// Password
        /// </summary>
        public SecureString Password
        {
            get { return _password; }
            set
            {
                // No change notification is raised. The SecureString is passed as is to both
                // GetConnectionDetailsRecord and LocalServiceClient.
                _password = value;
            }
        }

        /// <summary>
        /// Login button text
        /// </summary>
        public string LoginButtonText
        {
            get { return _loginButtonText; }
            set
            {
                _loginButtonText = value;
                NotifyPropertyChanged(nameof(LoginButtonText));
            }
        }

        /// <summary>
        /// Is disconnected flag
        /// </summary>
        public bool IsDisconnected
        {
            get { return _isDisconnected; }
            set
            {
                _isDisconnected = value;
                // While disconnected the flag follows the login type again, for example true for
                // WindowsAuthentication and false for CurrentUser.
                if (_isDisconnected)
                {
                    IsDisconnectedOrCurrentUser = _loginType != LoginType.CurrentUser;
                }
                else
                {
                    IsDisconnectedOrCurrentUser = false;
                }
                NotifyPropertyChanged(nameof(IsDisconnected));
            }
        }

        /// <summary>
        /// Is disconnected or current user flag
        /// </summary>
        public bool IsDisconnectedOrCurrentUser
        {
            get { return _isDisconnectedOrCurrentUser; }
            set
            {
                _isDisconnectedOrCurrentUser = value;
                NotifyPropertyChanged(nameof(IsDisconnectedOrCurrentUser));
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Connect to server command.
        /// </summary>
        public RelayCommand<object> ConnectToServerCommand =>
        _connectToServerCommand ?? (_connectToServerCommand = new RelayCommand<object>(async (param) =>
        {
            // One command serves the single login button: it connects while disconnected and asks
            // to log out while connected.
            if (IsDisconnected)
            {
                await ConnectToServer();
            }
            else
            {
                await DisconnectFromServer();
            }
        }));

        #endregion

        #region Public methods

        /// <summary>
        /// Silently logs in again to the last resolved server address.
        /// </summary>
        public async Task<bool> TryReconnectAsync()
        {
            // Only an existing session is renewed; while disconnected or when the address is
            // blank, false is returned without any network call.
            if (IsDisconnected)
                return false;

            if (string.IsNullOrWhiteSpace(ServerAddress))
                return false;

            try
            {
                // The old local service and SignalR clients are torn down first, so the ones
                // created below replace them rather than run beside them.
                if (MainViewModel.LocalService.IsConnected)
                {
                    MainViewModel.LocalService.Disconnect();
                }

                await _mainVM.ReleaseSignalRClientsAsync();

                // A single attempt against _lastResolvedServerAddress, with none of the localhost
                // or machine-name fallback that ConnectToServer uses.
                var connectionDetails = await NetworkHelper.GetConnectionDetailsRecord(_lastResolvedServerAddress, Username, _password,
                    ServerPort, _loginType, App.Logger, HandleCertificateApproval, HandleCertificateApprovalTimeout);
                bool connected = connectionDetails.Connected;
                // When the login is refused, nothing in the UI changes and the method returns
                // false.
                if (connected)
                {
                    MainViewModel.LocalService = new LocalServiceClient(connectionDetails, App.Logger, _loginType, Username, _password);
                    _mainVM.BeginConnectionSession();

                    LoginButtonText = Resources.LogOut;
                    // Reassigning the login type reruns its setter; IsDisconnected is set
                    // afterwards, so IsDisconnectedOrCurrentUser ends up false.
                    SelectedLoginType = new VideoOSDropDownItem { Data = EnumHelper.GetDescription(_loginType) };
                    IsDisconnected = false;

                    await _mainVM.InitializeSignalRClientsAsync();
                    await _mainVM.RefreshSiteInfoFromHostsAsync();
                }

                App.Logger.LogInformation("Silent reconnect (fresh login) succeeded. Server={server}", ServerAddress);
                return connected;
            }
            catch (Exception ex)
            {
                // Any exception during the reconnect is logged as a warning and reported only as
                // false.
                App.Logger.LogWarning(ex, "Silent reconnect (fresh login) failed.");
                return false;
            }
        }

        #endregion

        #region Private methods

        private async Task ConnectToServer()
        {
            // User must enter an address (localhost allowed). Resolution happens inside connection logic with fallback.
            if (string.IsNullOrEmpty(ServerAddress) && _loginType == LoginType.CurrentUser ||
                _loginType == LoginType.WindowsAuthentication && string.IsNullOrEmpty(ServerAddress) && !string.IsNullOrEmpty(Username) && Password != null)
            {
                // The overlay is raised only for the lifetime of the modal message box.
                _mainVM.IsDialogOverlayShown = true;

                // This message box is shown when no server address was entered and the login button was pressed
                VideoOSMessageBox.Show(Application.Current.MainWindow, Resources.Error, Resources.ServerAddressNotEmpty, Resources.EnterServerAddress,
                    VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK, new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.MessageboxQuestion });
                
                _mainVM.IsDialogOverlayShown = false;
                return;
            }

            if (_loginType == LoginType.WindowsAuthentication)
            {
                // Only WindowsAuthentication needs explicit credentials; CurrentUser skips this
                // check.
                if (string.IsNullOrEmpty(Username) || Password == null)
                {
                    _mainVM.IsDialogOverlayShown = true;

                    VideoOSMessageBox.Show(Application.Current.MainWindow, Resources.Error, Resources.AccountPasswordNotEmpty, Resources.EnterAccountPassword,
                        VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK, new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.MessageboxQuestion });

                    _mainVM.IsDialogOverlayShown = false;
                    return;
                }
            }

            _mainVM.IsPageLoadingVisible = true;
            _mainVM.LoadingPageMessage = $"{Resources.ConnectingTo} {ServerAddress}...";
            App.Logger.LogInformation(_mainVM.LoadingPageMessage);

            _mainVM.LoadingPageSubMessage = "";

            ConnectionDetails connectionDetails = null;
                   
            // At most two attempts. For example, "localhost" is tried first as "localhost" and
            // then as NetworkHelper.MachineName, while "server01" is tried as "server01" both
            // times.
            int tryout = 0;
            do
            {
                try
                {
                    var serverAddress = tryout switch
                    {
                        0 => NetworkHelper.IsLocalhost(ServerAddress) ? "localhost" : ServerAddress,
                        1 => NetworkHelper.IsLocalhost(ServerAddress) ? NetworkHelper.MachineName : ServerAddress,
                        _ => ServerAddress,
                    };
                    tryout++;

                    connectionDetails = await NetworkHelper.GetConnectionDetailsRecord(serverAddress, Username, _password,
                        ServerPort, _loginType, App.Logger, HandleCertificateApproval, HandleCertificateApprovalTimeout);
                    // The timeout callback set the shared flag during this attempt, so retrying is
                    // pointless and the timeout message is shown below.
                    if (MessageBoxHelper.ErrorOccurredWhileWaitingForCertificateApproval)
                    {
                        break;
                    }

                    _lastResolvedServerAddress = serverAddress;
                }
                catch (UriFormatException ex)
                {
                    App.Logger.LogError($"Server connection failed. Error:{ex}");

                    VideoOSMessageBox.Show(Application.Current.MainWindow, Resources.Error, Resources.InvalidAddress, ex.Message,
                        VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK, new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.MessageboxError });
                    _mainVM.IsPageLoadingVisible = false;
                    return;
                }
                catch (Exception ex)
                {
                    // Other exceptions only stop the loop; connectionDetails keeps the previous
                    // attempt's value or stays null, and the failure branch below reports it.
                    Trace.WriteLine(ex.ToString());
                    App.Logger.LogError($"Server connection failed. Error:{ex}");
                    break;
                }

                // Stop on the first success; otherwise the loop retries while tryout is below 2.
                if (connectionDetails is {Connected: true})
                {
                    break;
                }
            } while (tryout < 2);
        

            // Failure messages are picked in order: certificate-approval timeout first, then HTTP
            // 401 as a credential problem, else the connection error text. The cached certificate
            // approval is cleared in every case.
            if (connectionDetails == null || !connectionDetails.Connected)
            {
                _mainVM.IsPageLoadingVisible = false;

                _mainVM.IsDialogOverlayShown = true;

                if (MessageBoxHelper.ErrorOccurredWhileWaitingForCertificateApproval)
                {
                    VideoOSMessageBox.Show(Application.Current.MainWindow, Resources.Error, Resources.CertificateApprovalTimeout, Resources.CertificateApprovalTimeoutMessage + $"\r\n\r\n{Resources.Error}: {connectionDetails?.ConnectionError}",
                        VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK, new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.MessageboxError });
                }
                else if (connectionDetails?.HttpStatusCode == HttpStatusCode.Unauthorized)
                {
                    VideoOSMessageBox.Show(Application.Current.MainWindow, Resources.Error, Resources.UserNotFoundTitle, Resources.VerifyUsernameAndPassword + "\r\n\r\n" + Resources.MakeSureAllowedUser,
                        VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK, new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.MessageboxError });
                }
                else
                {
                    VideoOSMessageBox.Show(Application.Current.MainWindow, Resources.Error, Resources.InvalidAddress, connectionDetails?.ConnectionError,
                        VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK, new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.MessageboxError });
                }
                _mainVM.IsDialogOverlayShown = false;
                CertificateHelper.CleanCachedCertificateApproval();

                return;
            }

            try
            {
                // Constructing the client can throw even after a successful connection check; that
                // case is reported as an invalid address and leaves the page disconnected.
                MainViewModel.LocalService = new LocalServiceClient(connectionDetails, App.Logger, _loginType, Username, _password);
                _mainVM.BeginConnectionSession();
            }
            catch (Exception ex)
            {
                _mainVM.IsPageLoadingVisible = false;
                _mainVM.IsDialogOverlayShown = true;
                App.Logger.LogError($"Server connection failed. Error:{ex}");
                VideoOSMessageBox.Show(Application.Current.MainWindow, Resources.Error, Resources.InvalidAddress, ex.Message,
                    VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK, new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.MessageboxError });

                _mainVM.IsDialogOverlayShown = false;
                return;
            }

            App.Logger.LogInformation("Client successfully connected to {ServerAddress}.", ServerAddress);
            #region Connect

            // Button text, login type and IsDisconnected are updated before the background work
            // starts, so the page already shows the logged-in state while it runs.
            LoginButtonText = Resources.LogOut;

            SelectedLoginType = new VideoOSDropDownItem { Data = EnumHelper.GetDescription(_loginType) };

            IsDisconnected = false;

            // Waits for SignalR setup and the site-info refresh; the update refresh continues
            // unawaited.
            await StartConnectionTasksAsync();
            
            App.Logger.LogInformation("Connect to server completed.");
            #endregion
        }

        /// <summary>
        /// Runs when certificate approval times out. The flag it sets is read by ConnectToServer
        /// after each attempt and by HandleCertificateApproval after its wait. Returning true is
        /// the only outcome.
        /// </summary>
        private bool HandleCertificateApprovalTimeout()
        {
            MessageBoxHelper.ErrorOccurredWhileWaitingForCertificateApproval = true;
            // The message box was displayed from another thread. It needs to be closed to be able to display a new one with the information about the approval timeout.
            MessageBoxHelper.CloseLastMessageBox(Resources.ServerCertificateWarning);
            return true;
        }

        /// <summary>
        /// Blocks its caller on waiter until the dialog posted to the UI dispatcher signals, so it
        /// depends on being called from a thread other than the dispatcher's. A certificate already
        /// approved for the entered ServerAddress (not the resolved variant) with the same
        /// thumbprint is accepted without a dialog.
        /// </summary>
        private bool HandleCertificateApproval(ManualResetEvent waiter, X509Certificate2 certificate)
        {
            bool certificateResult = false;
            lock (CertificateHelper.CertificateSyncLock)
            {
                var clientSettings = SettingsHelper.LoadSettings() ?? new ClientSettings();

                // Address and thumbprint are both compared case-insensitively, so "LOCALHOST"
                // matches a stored "localhost".
                if (clientSettings.ApprovedServerCertificates.Any(x => string.Equals(x.ServerAddress, ServerAddress, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.CertificateThumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase)))
                {
                    certificateResult = true;
                    // Set followed by Reset releases any thread already waiting and closes the
                    // event again, so a later wait blocks once more.
                    waiter.Set();
                    waiter.Reset();
                    
                    return certificateResult;
                }

                // Show approve dialog
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    var vm = new ValidateCertificateInitialLoginDialogViewModel(certificate, clientSettings, ServerAddress);
                    var view = new ValidateCertificateInitialLoginDialog
                    {
                        DataContext = vm
                    };

                    certificateResult = view.ShowDialog().GetValueOrDefault();
                    // reset flag before resuming wait
                    MessageBoxHelper.ErrorOccurredWhileWaitingForCertificateApproval = false;
                    waiter.Set();
                    waiter.Reset();
                }));
            }

            // If the timeout flag is set when the wait ends, the certificate is rejected whatever
            // the dialog returned.
            waiter.WaitOne();
            if (MessageBoxHelper.ErrorOccurredWhileWaitingForCertificateApproval)
            {
                certificateResult = false;
            }
            return certificateResult;
        }

        private async Task StartConnectionTasksAsync()
        {
            // Both tasks run in parallel on the thread pool, and the method waits until both
            // finish.
            await Task.WhenAll(new List<Task>
            {
                Task.Run(async () => 
                    await _mainVM.InitializeSignalRClientsAsync()),

                // refresh site info
                Task.Run(async () => 
                    await _mainVM.RefreshSiteInfoFromHostsAsync())
            });

            // Fire-and-forget: no caller observes this task, so its exceptions are caught and
            // logged here.
            _ = Task.Run(async () =>
            {
                try
                {
                    await MainViewModel.LocalService.RefreshUpdates();
                }
                catch (Exception ex)
                {
                    App.Logger.LogError(ex, "Exception refreshing updates");
                }
            });
        }

        private async Task DisconnectFromServer()
        {
            // The overlay is raised around the confirmation box and lowered before any teardown.
            _mainVM.IsDialogOverlayShown = true;

            // This message box pops up when pressing the login button in edit mode.
            var result = VideoOSMessageBox.Show(Application.Current.MainWindow, "", Resources.LogOutConfirmTitle + " '" + ServerAddress + "'?", Resources.LogOutConfirmMessage,
                VideoOSMessageBox.Buttons.YesNo, VideoOSMessageBox.ResultButtons.No, new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.MessageboxQuestion });

            _mainVM.IsDialogOverlayShown = false;

            // No is the default passed to Show, so an
            // accidental confirm keeps the session.
            if (result.Button == VideoOSMessageBox.ResultButtons.Yes)
            {
                // BeginManualLogout and EndManualLogout bracket the whole teardown, including the
                // certificate-cache cleanup.
                _mainVM.BeginManualLogout();
                
                await _mainVM.ReleaseSignalRClientsAsync();
                MainViewModel.LocalService.Disconnect();

                App.Logger.LogInformation("Client was disconnected from server \"{server}\".", ServerAddress);

                // The views are reset only if the service reports it is no longer connected;
                // otherwise the page stays in the connected state, but the certificate cache is
                // still cleared.
                if (!MainViewModel.LocalService.IsConnected)
                {
                    _mainVM.OverviewViewModel.ClearView();
                    _mainVM.ComponentsViewModel.ClearView();
                    // Selected tab and active view both return to index 0 along with the cleared
                    // overview and components views.
                    _mainVM.SelectedTabIndex = 0;

                    IsDisconnected = true;
                    LoginButtonText = Resources.LoginButton;
                    _mainVM.ActiveViewIndex = 0;
                }

                CertificateHelper.CleanCachedCertificateApproval();
                _mainVM.EndManualLogout();
            }
        }
        #endregion
    }
}
