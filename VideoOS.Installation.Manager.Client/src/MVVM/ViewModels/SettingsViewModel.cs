/*
 * Backs the server settings page. It copies the server's ServerOptions into bindable properties,
 * tracks whether the user's edits differ from them, and sends the edited values back to the
 * server. Three segmented choices (online check interval, offline timeout and host batch size) are
 * built from fixed value arrays, and LoadServerOptions selects the segment whose Value equals the
 * server's number. Every edit runs OnSettingsChanged, which compares the current selections with
 * the last loaded options and raises SettingChangedEvent when the changed state flips. Saving goes
 * through SaveSettings and then SetOptions. When the packages folder changes, the loading overlay
 * stays up until a sites-info message from the SignalR messenger clears it.
 */
using Microsoft.Extensions.Logging;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.Client.SignalR;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Used to drive the loading overlay's visibility and its message text.
    /// </summary>
    private readonly MainViewModel _mainVM;
    private readonly SignalRHubMessenger _signalRHubMessenger;

    public ObservableCollection<SegmentItem> OnlineUpdateSegments { get; set; }
    public ObservableCollection<SegmentItem> OfflineTimeoutIntervalSegments { get; set; }
    public ObservableCollection<SegmentItem> UpdateHostBatchSizeSegments { get; set; }

    /// <summary>
    /// Values are in seconds, and SecondsToText turns 43200 into 12 hours. LoadServerOptions
    /// matches these numbers exactly against the server's interval, so a server value not listed
    /// here leaves no segment selected.
    /// </summary>
    private readonly int[] _onlineUpdateIntervalValues = [12 * 60 * 60, 24 * 60 * 60, 2 * 24 * 60 * 60]; // 1/2 day, 1 day, 2 days
    private readonly int[] _offlineTimeoutIntervalValues = [10 * 60, 60 * 60, 6 * 60 * 60]; // 10 minutes, 1 hour, 6 hour
    private readonly int[] _updateHostBatchSizeValues = [25, 50, 75];

    /// <summary>
    /// Set when a save changes the packages folder. While it is true, the loading overlay stays
    /// visible and the SignalR handlers stay attached until SitesHub_OnUpdateSitesInfo sees the
    /// next sites-info message.
    /// </summary>
    private bool _waitServerScanningChangedFolder;

    private string _windowTitle = string.Empty;
    public string WindowTitle
    {
        get => _windowTitle;
        set
        {
            _windowTitle = value;
            NotifyPropertyChanged(nameof(WindowTitle));
        }
    }

    /// <summary>
    /// Baseline for change detection, since OnSettingsChanged compares the bound properties with
    /// it. It is replaced only through LoadServerOptions, including via OptionsChangeEvent, and not
    /// by a successful save.
    /// </summary>
    private ServerOptions _serverOptions;

    private SegmentItem _selectedOnlineUpdate;
    public SegmentItem SelectedOnlineUpdate
    {
        get => _selectedOnlineUpdate;
        set
        {
            // Assigning the same segment again skips both the notification and change detection.
            if (_selectedOnlineUpdate != value)
            {
                _selectedOnlineUpdate = value;
                NotifyPropertyChanged(nameof(SelectedOnlineUpdate));
                OnSettingsChanged();
            }
        }
    }

    private SegmentItem _selectedOfflineTimeoutInterval;
    public SegmentItem SelectedOfflineTimeoutInterval
    {
        get => _selectedOfflineTimeoutInterval;
        set
        {
            if (_selectedOfflineTimeoutInterval != value)
            {
                _selectedOfflineTimeoutInterval = value;
                NotifyPropertyChanged(nameof(SelectedOfflineTimeoutInterval));
                OnSettingsChanged();
            }
        }
    }

    private SegmentItem _selectedUpdateHostBatchSize;
    public SegmentItem SelectedUpdateHostBatchSize
    {
        get => _selectedUpdateHostBatchSize;
        set
        {
            if (_selectedUpdateHostBatchSize != value)
            {
                _selectedUpdateHostBatchSize = value;
                NotifyPropertyChanged(nameof(SelectedUpdateHostBatchSize));
                OnSettingsChanged();
            }
        }
    }

    private string _packagesFolder = string.Empty;
    public string PackagesFolder
    {
        get => _packagesFolder;
        set
        {
            // There is no equality check here, so every assignment reruns change detection,
            // including the one from LoadServerOptions.
            _packagesFolder = value;
            NotifyPropertyChanged(nameof(PackagesFolder));
            OnSettingsChanged();
        }
    }

    private bool _onlineCheckEnabled;
    public bool OnlineCheckEnabled
    {
        get => _onlineCheckEnabled;
        set
        {
            _onlineCheckEnabled = value;
            NotifyPropertyChanged(nameof(OnlineCheckEnabled));
            NotifyPropertyChanged(nameof(OnlineCheckEnabledText));
            OnSettingsChanged();
        }
    }

    /// <summary>
    /// Has no setter of its own, so the OnlineCheckEnabled setter raises its change notification.
    /// </summary>
    public string OnlineCheckEnabledText => _onlineCheckEnabled ? Resources.On : Resources.Off;

    private bool _isLocalhost;
    public bool IsLocalhost
    {
        get => _isLocalhost;
        set
        {
            _isLocalhost = value;
            NotifyPropertyChanged(nameof(IsLocalhost));
        }
    }

    /// <summary>
    /// Raised with the new IsSettingsChanged value only when that value actually flips, so
    /// listeners get one event per transition.
    /// </summary>
    public event EventHandler<bool>? SettingChangedEvent;
    public void FireSettingChangedEvent(bool value) => SettingChangedEvent?.Invoke(this, value);
    
    private bool _isSettingsChanged;
    public bool IsSettingsChanged
    {
        get => _isSettingsChanged;
        set
        {
            if (_isSettingsChanged != value)
            {
                _isSettingsChanged = value;
                NotifyPropertyChanged(nameof(IsSettingsChanged));
                FireSettingChangedEvent(_isSettingsChanged);
            }
        }
    }

    private RelayCommand<object>? _selectPackagesFolderCommand;
    /// <summary>
    /// Commands are created on first access and then reused.
    /// </summary>
    public RelayCommand<object> SelectSourcePackagesFolderCommand => _selectPackagesFolderCommand ??= new RelayCommand<object>((param) => SelectPackagesFolder());

    private RelayCommand<object>? _saveSettingsCommand;
    /// <summary>
    /// The bool returned by SaveSettings is awaited inside the lambda and not passed on.
    /// </summary>
    public RelayCommand<object> SaveSettingsCommand => _saveSettingsCommand ??= new RelayCommand<object>(async (param) => await SaveSettings());

    public SettingsViewModel(MainViewModel mainVM, ServerOptions options, SignalRHubMessenger messenger)
    {
        _mainVM = mainVM;
        WindowTitle = MainViewModel.MainWindowTitle;

        _serverOptions = options;

        // The segments of each group are typed Left, Default and Right, following the order of the
        // value arrays.
        OnlineUpdateSegments = new ObservableCollection<SegmentItem>()
        {
            new SegmentItem{ Type = SegmentType.Left, Text = SecondsToText(_onlineUpdateIntervalValues[0]), Value = _onlineUpdateIntervalValues[0] },
            new SegmentItem{ Type = SegmentType.Default, Text = SecondsToText(_onlineUpdateIntervalValues[1]), Value = _onlineUpdateIntervalValues[1] },
            new SegmentItem{ Type = SegmentType.Right, Text = SecondsToText(_onlineUpdateIntervalValues[2]), Value = _onlineUpdateIntervalValues[2] }
        };

        OfflineTimeoutIntervalSegments = new ObservableCollection<SegmentItem>()
        {
            new SegmentItem{ Type = SegmentType.Left, Text = SecondsToText(_offlineTimeoutIntervalValues[0]), Value = _offlineTimeoutIntervalValues[0] },
            new SegmentItem{ Type = SegmentType.Default, Text = SecondsToText(_offlineTimeoutIntervalValues[1]), Value = _offlineTimeoutIntervalValues[1] },
            new SegmentItem{ Type = SegmentType.Right, Text = SecondsToText(_offlineTimeoutIntervalValues[2]), Value = _offlineTimeoutIntervalValues[2] }
        };

        // Batch sizes are plain counts, so their text is the number itself rather than a
        // SecondsToText duration.
        UpdateHostBatchSizeSegments = new ObservableCollection<SegmentItem>()
        {
            new SegmentItem{ Type = SegmentType.Left, Text = $"{_updateHostBatchSizeValues[0]}", Value = _updateHostBatchSizeValues[0] },
            new SegmentItem{ Type = SegmentType.Default, Text = $"{_updateHostBatchSizeValues[1]}", Value = _updateHostBatchSizeValues[1] },
            new SegmentItem{ Type = SegmentType.Right, Text = $"{_updateHostBatchSizeValues[2]}", Value = _updateHostBatchSizeValues[2] }
        };

        // Must run after the segment collections exist, because it selects items from them.
        LoadServerOptions(options);

        // Handlers are attached after the initial load. From then on, OptionsChangeEvent reloads
        // every field and UpdateSitesInfoMessageEvent ends a pending folder scan.
        _signalRHubMessenger = messenger;
        _signalRHubMessenger.UpdateSitesInfoMessageEvent += SitesHub_OnUpdateSitesInfo;
        _signalRHubMessenger.OptionsChangeEvent += OptionsHub_OnOptionsChangedMessage;
    }

    /// <summary>
    /// Each setter reruns change detection as it is assigned, so the state can change midway. Once
    /// all assignments finish with values found in the segments, every field equals the new options
    /// and IsSettingsChanged ends false.
    /// </summary>
    public void LoadServerOptions(ServerOptions serverOptions)
    {
        _serverOptions = serverOptions;

        PackagesFolder = _serverOptions.PackagesLocalPath;
        OnlineCheckEnabled = _serverOptions.PackagesOnlineCheckEnabled;
        // FirstOrDefault yields null when the server's number is not one of the listed values.
        SelectedOnlineUpdate = OnlineUpdateSegments.FirstOrDefault(s => s.Value == _serverOptions.PackagesOnlineCheckInterval);
        SelectedOfflineTimeoutInterval = OfflineTimeoutIntervalSegments.FirstOrDefault(s => s.Value == _serverOptions.OfflineTimeoutInterval);
        SelectedUpdateHostBatchSize = UpdateHostBatchSizeSegments.FirstOrDefault(s => s.Value == _serverOptions.RemoteSitesUpdateBatchSize);

        IsLocalhost = MainViewModel.LocalService.IsLocalhost;
    }

    /// <summary>
    /// Ranges are checked hours first, then days, then minutes. For example, 600 gives 10 minutes,
    /// 3600 gives 1 hour, 21600 gives 6 hours, 86400 gives 1 day and 172800 gives 2 days. Integer
    /// division truncates, so 5400 shows as 1 hour.
    /// </summary>
    private string SecondsToText(int seconds)
    {
        // The upper bound keeps whole days out of this branch so they reach the day case below.
        if (seconds >= 3600 && seconds < 86400)
        {
            return $"{seconds / 3600} {(seconds / 3600 == 1 ? Resources.Hour : Resources.Hours)}";
        }
        if (seconds >= 86400)
        {
            return $"{seconds / 86400} {(seconds / 86400 == 1 ? Resources.Day : Resources.Days)}";
        }

        if (seconds >= 60)
        {
            return $"{seconds / 60} {(seconds / 60 == 1 ? Resources.Minute : Resources.Minutes)}";
        }

        // Below 60 seconds, the plural seconds text is used for every count.
        return $"{seconds} {Resources.Seconds}";

    }

    private void SelectPackagesFolder()
    {
        var folderBrowserDialog = new VistaFolderBrowserDialog();
        // ShowDialog returns a nullable bool, and only an explicit true updates the path.
        // Cancelling keeps the current folder.
        if (folderBrowserDialog.ShowDialog() == true)
        {
            PackagesFolder = folderBrowserDialog.SelectedPath;
        }
    }

    private void OnSettingsChanged()
    {
        // Until all three segments are selected there is nothing complete to compare, so the
        // current IsSettingsChanged value is left as it is.
        if (SelectedOnlineUpdate == null || SelectedOfflineTimeoutInterval == null || SelectedUpdateHostBatchSize == null) return;
        // True if any one of the five edited fields differs from the loaded options. Reverting
        // every edit brings it back to false.
        IsSettingsChanged = _serverOptions.PackagesLocalPath != PackagesFolder ||
			                _serverOptions.PackagesOnlineCheckEnabled != OnlineCheckEnabled ||
                            _serverOptions.PackagesOnlineCheckInterval != SelectedOnlineUpdate.Value ||
			                _serverOptions.OfflineTimeoutInterval != SelectedOfflineTimeoutInterval.Value ||
                            _serverOptions.RemoteSitesUpdateBatchSize != SelectedUpdateHostBatchSize.Value;
    }

    /// <summary>
    /// Hides the loading overlay that SaveSettings shows. It does this either right after the
    /// server call or, for a folder change, later from SitesHub_OnUpdateSitesInfo.
    /// </summary>
    private async Task<bool> SetOptions(Dictionary<string, string> serverOptions)
    {
        bool optionsApplied;

        try
        {
            App.Logger.LogInformation("Changing server settings...");

            // The folder comparison is against the still-unchanged baseline. A change keeps the
            // overlay up with the scanning sub-message until the next sites-info update.
            if (_serverOptions.PackagesLocalPath != PackagesFolder)
            {
                _waitServerScanningChangedFolder = true;
                App.Logger.LogInformation("Server is scanning local packages after folder change to {folder}...", PackagesFolder);
                _mainVM.LoadingPageSubMessage = Resources.ServerScanningAfterChange;
            }

            // Delay for waiting finishing ScanLocalPackages method in the server
            await Task.Delay(TimeSpan.FromSeconds(1));

            optionsApplied = await MainViewModel.LocalService.SetServerOptions(serverOptions);
        }
        finally
        {
            // Runs even if the call throws. When a folder change is pending, hiding the overlay is
            // left to the sites-info handler.
            if (!_waitServerScanningChangedFolder)
            {
                _mainVM.IsPageLoadingVisible = false;
            }
        }

        // SetServerOptions returns true on success.
        if (!optionsApplied)
        {
            App.Logger.LogError("Failed to set server settings");
            // On failure the folder-change wait is abandoned: the flag is cleared, the overlay
            // hidden, and the service's LastError is shown to the user.
            _waitServerScanningChangedFolder = false;
            _mainVM.IsPageLoadingVisible = false;
            VideoOSMessageBox.Show(Application.Current.MainWindow, Resources.Error, Resources.CannotApplyChanges, MainViewModel.LocalService.LastError, VideoOSMessageBox.Buttons.OK,
                primaryResultButton: VideoOSMessageBox.ResultButtons.OK, icon: new VideoOSIconBuiltInSource { Icon = VideoOSIconBuiltInSource.Icons.Error });
        }
        else
        {
            App.Logger.LogInformation("New server settings applied successfully");
        }

        return optionsApplied;
    }

    /// <summary>
    /// Skipped while a folder scan is pending, so the sites-info handler stays attached to end the
    /// wait. That handler calls this method again after clearing the flag.
    /// </summary>
    internal void UnsubscribeFromSignalREvents()
    {
        if (!_waitServerScanningChangedFolder)
        {
            _signalRHubMessenger.UpdateSitesInfoMessageEvent -= SitesHub_OnUpdateSitesInfo;
            _signalRHubMessenger.OptionsChangeEvent -= OptionsHub_OnOptionsChangedMessage;
        }
    }

    private void OptionsHub_OnOptionsChangedMessage(object? sender, ServerOptions serverOptions)
    {
        // The reload sets bound properties, so it runs synchronously on the UI dispatcher.
        Application.Current.Dispatcher.Invoke(() =>
        {
            _serverOptions = serverOptions;
            LoadServerOptions(_serverOptions);
        });
    }

    private async Task<bool> SaveSettings()
    {
        // The overlay is shown before the request and hidden later, either by SetOptions or, after
        // a folder change, by SitesHub_OnUpdateSitesInfo.
        _mainVM.IsPageLoadingVisible = true;
        _mainVM.LoadingPageMessage = Resources.ApplyingNewSettings;
        _mainVM.LoadingPageSubMessage = string.Empty;

        // All five settings are sent on each save, changed or not, as strings keyed by the
        // ServerOptions name constants. The bool becomes "True" or "False" via bool.ToString, and
        // intervals are sent in seconds.
        Dictionary<string, string> settings =
            new()
            {
                { ServerOptions.PACKAGES_LOCAL_PATH, PackagesFolder },
                { ServerOptions.PACKAGES_ONLINE_CHECK_ENABLED, OnlineCheckEnabled.ToString() },
                { ServerOptions.PACKAGES_ONLINE_CHECK_INTERVAL, $"{SelectedOnlineUpdate.Value}" },
                { ServerOptions.OFFLINE_TIMEOUT_INTERVAL, $"{SelectedOfflineTimeoutInterval.Value}" },
                { ServerOptions.REMOTE_SITES_UPDATE_BATCH_SIZE, $"{SelectedUpdateHostBatchSize.Value}" },
            };

        return await SetOptions(settings);
    }

    /// <summary>
    /// Ignores sites-info messages unless a folder change is pending; the first one that arrives
    /// afterwards ends the wait.
    /// </summary>
    private void SitesHub_OnUpdateSitesInfo(object? sender, List<SiteInfoDTO> e)
    {
        if (_waitServerScanningChangedFolder)
        {
            _waitServerScanningChangedFolder = false;
            App.Logger.LogInformation("Update sites info message after packages folder change.");

            Application.Current.Dispatcher.Invoke(() =>
            {
                _mainVM.IsPageLoadingVisible = false;
            });
            // The flag is already false here, so this call detaches both handlers. Later option
            // changes from the server then no longer reload this view model.
            UnsubscribeFromSignalREvents();
        }
    }
}
