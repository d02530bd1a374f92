/*
 * Drives a multi-host product install dialog, first through an optional package download and then
 * through the install itself, ending in a summary that can be exported as PDF or CSV. Updates
 * arrive as events from the SignalR hub messenger: download messages for one package file,
 * per-operation progress once an operation id is set, and connection state changes that arm a
 * five-minute timeout. Each handler changes host items and the shared download and install flags
 * through UiInvoker, then recomputes the average progress. The completion paths end in
 * CompleteInstallation, which tallies outcomes, raises the summary notifications and refreshes the
 * main window. Unsubscribe detaches the handlers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.Client.SignalR;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels.Calbevia;

/// <summary>
/// Starts in the installing state unless a download package file name is supplied; in that case it
/// starts downloading and waits for TransitionToInstalling, a progress message or a download error.
/// </summary>
internal class InstallProcessViewModel : CalbeviaDialogViewModelBase {
    /// <summary>
    /// Source of download, operation-progress and connection events; the handlers attached in the
    /// constructor and in SetOperationId are detached in Unsubscribe.
    /// </summary>
    private readonly SignalRHubMessenger _messenger;
    /// <summary>
    /// Set once, either by the constructor or by the first SetOperationId call with a non-empty
    /// value; later ids are ignored.
    /// </summary>
    private string? _operationId;
    private VideoOSTabControlPrimaryItem? _selectedTab;
    /// <summary>
    /// Cancels the pending reconnect timeout; it is replaced on each StartReconnectTimeout and
    /// cancelled on completion, on reconnect and in Unsubscribe.
    /// </summary>
    private CancellationTokenSource? _timeoutCts;

    private static readonly TimeSpan _reconnectTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Package whose download messages are tracked; when it is null or empty there is no download
    /// phase and download messages are ignored.
    /// </summary>
    private readonly string? _downloadPackageFileName;
    private bool _isDownloading;
    private double _overallProgress;
    private string _progressText = "";
    private bool _isDetailsVisible = true;
    private bool _hasErrors;

    /// <summary>
    /// Runs UI mutations on the application dispatcher so bound collections and properties change
    /// on the UI thread; with no running Application the action runs inline on the caller's thread.
    /// Settable so the marshalling can be replaced.
    /// </summary>
    internal Action<Action> UiInvoker { get; set; } = action => {
        var application = Application.Current;
        if (application is not null)
            application.Dispatcher.Invoke(action);
        else
            action();
    };

    public InstallProcessViewModel(string productName, IEnumerable<HostInstallStatusItem> hosts, SignalRHubMessenger messenger, string? downloadPackageFileName = null, string? operationId = null) {
        WizardStepIndex = 5;
        ProductName = productName;
        _messenger = messenger;

        // Copies the given hosts into an observable collection; TotalHostCount is fixed from this
        // initial count and never changes.
        AllHosts = new ObservableCollection<HostInstallStatusItem>(hosts);
        TotalHostCount = AllHosts.Count;
        _downloadPackageFileName = downloadPackageFileName;

        // Summary view over the same items that shows only completed hosts, ordered by
        // OutcomeSortOrder and grouped by DetailsGroupName. ListCollectionView does not re-run its
        // filter when an item's properties change, so CompleteInstallation calls Refresh once the
        // outcomes are final.
        var summaryView = new ListCollectionView(AllHosts);
        summaryView.Filter = item => item is HostInstallStatusItem { IsComplete: true };
        DetailsSummaryView = summaryView;
        DetailsSummaryView.SortDescriptions.Add(new SortDescription(nameof(HostInstallStatusItem.OutcomeSortOrder), ListSortDirection.Ascending));
        DetailsSummaryView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(HostInstallStatusItem.DetailsGroupName)));

        // With a package to download, the dialog starts in the downloading state. _isInstalling
        // defaults to true, so it must be cleared here, otherwise IsShowingProgress and
        // StatusTitle would also report installing.
        if (!string.IsNullOrEmpty(downloadPackageFileName)) {
            IsDownloading = true;
            IsInstalling = false;
            ProgressText = string.Format(Resources.DownloadingProduct, productName);
        }
        else {
            ProgressText = string.Format(Resources.InstallingProduct, productName);
        }

        TabItems = [
            new VideoOSTabControlPrimaryItem { Text = Resources.Overview },
            new VideoOSTabControlPrimaryItem { Text = Resources.Details },
        ];
        // Assigned to the field directly so no change notifications fire during construction; the
        // Overview tab is selected first.
        _selectedTab = TabItems[0];

        ExportPdfCommand = new RelayCommand<object>(_ => ExportPdf());
        ExportCsvCommand = new RelayCommand<object>(_ => ExportCsv());

        ToggleDetailsCommand = new RelayCommand<object>(_ => IsDetailsVisible = !IsDetailsVisible);

        // These two handlers stay attached for the object's lifetime; the operation progress
        // handler is attached only in SetOperationId.
        _messenger.DownloadPackageMessageEvent += OnDownloadPackageMessage;
        _messenger.HubConnectionStatusChangedEvent += OnHubConnectionStatusChanged;

        // Storing the id here makes SetOperationId return early; attaching the progress handler
        // and subscribing to the operation happen only in SetOperationId.
        _operationId = operationId;
    }

    public string ProductName { get; }
    public ObservableCollection<HostInstallStatusItem> AllHosts { get; }
    public ICollectionView DetailsSummaryView { get; }

    /// <summary>
    /// The private setter also raises change notices for StatusTitle and IsShowingProgress, because
    /// both are derived from this flag.
    /// </summary>
    public bool IsDownloading {
        get => _isDownloading;
        private set {
            if (_isDownloading != value) {
                _isDownloading = value;
                NotifyPropertyChanged(nameof(IsDownloading));
                NotifyPropertyChanged(nameof(StatusTitle));
                NotifyPropertyChanged(nameof(IsShowingProgress));
            }
        }
    }

    public ObservableCollection<VideoOSTabControlPrimaryItem> TabItems { get; }
    public RelayCommand<object> ExportPdfCommand { get; }
    public RelayCommand<object> ExportCsvCommand { get; }
    public ICommand ToggleDetailsCommand { get; }

    /// <summary>
    /// Switches to the second tab when there is one; a new command instance is built each time the
    /// property is read.
    /// </summary>
    public ICommand GoToDetailsCommand => new RelayCommand<object>(_ => {
        if (TabItems.Count > 1)
            SelectedTab = TabItems[1];
    });

    public int TotalHostCount { get; }

    /// <summary>
    /// Changing the tab also re-raises StatusTitle, because after completion the title reads
    /// InstallationSummary while the second tab is shown.
    /// </summary>
    public VideoOSTabControlPrimaryItem? SelectedTab {
        get => _selectedTab;
        set {
            if (_selectedTab != value) {
                _selectedTab = value;
                NotifyPropertyChanged(nameof(SelectedTab));
                NotifyPropertyChanged(nameof(SelectedTabIndex));
                NotifyPropertyChanged(nameof(StatusTitle));
            }
        }
    }

    /// <summary>
    /// IndexOf returns -1 for a tab that is not in TabItems; a null selection maps to 0, the
    /// Overview tab.
    /// </summary>
    public int SelectedTabIndex => SelectedTab is not null ? TabItems.IndexOf(SelectedTab) : 0;

    private bool _isInstalling = true;

    /// <summary>
    /// Starts true. It is cleared by the constructor when downloading, by CompleteInstallation, by
    /// a download error and by progress messages whose overall state is neither Running nor Queued.
    /// TransitionToInstalling or a Running or Queued message sets it again.
    /// </summary>
    public bool IsInstalling {
        get => _isInstalling;
        private set {
            if (_isInstalling != value) {
                _isInstalling = value;
                NotifyPropertyChanged(nameof(IsInstalling));
                NotifyPropertyChanged(nameof(IsShowingProgress));
                NotifyPropertyChanged(nameof(IsComplete));
                NotifyPropertyChanged(nameof(StatusTitle));
                NotifyPropertyChanged(nameof(StatusMessage));
            }
        }
    }

    /// <summary>
    /// True once neither the download nor the install is in progress, so it also becomes true after
    /// a download error.
    /// </summary>
    public bool IsComplete => !IsShowingProgress;

    /// <summary>
    /// The setter notifies even when the value is unchanged and also refreshes the percent text.
    /// </summary>
    public double OverallProgress {
        get => _overallProgress;
        set {
            _overallProgress = value;
            NotifyPropertyChanged(nameof(OverallProgress));
            NotifyPropertyChanged(nameof(OverallProgressPercent));
        }
    }

    /// <summary>
    /// The cast truncates toward zero rather than rounding, so 66.7 shows as 66%.
    /// </summary>
    public string OverallProgressPercent => $"{(int)OverallProgress}%";

    public string ProgressText {
        get => _progressText;
        set {
            _progressText = value;
            NotifyPropertyChanged(nameof(ProgressText));
        }
    }

    public bool IsDetailsVisible {
        get => _isDetailsVisible;
        set {
            _isDetailsVisible = value;
            NotifyPropertyChanged(nameof(IsDetailsVisible));
            NotifyPropertyChanged(nameof(DetailsToggleText));
        }
    }

    public string DetailsToggleText => IsDetailsVisible ? Resources.HideDetails : Resources.ShowDetails;

    /// <summary>
    /// Set only by CompleteInstallation and by a download error. It re-raises the status texts and
    /// the two issue flags that depend on the counts.
    /// </summary>
    public bool HasErrors {
        get => _hasErrors;
        private set {
            if (_hasErrors != value) {
                _hasErrors = value;
                NotifyPropertyChanged(nameof(HasErrors));
                NotifyPropertyChanged(nameof(StatusTitle));
                NotifyPropertyChanged(nameof(StatusMessage));
                NotifyPropertyChanged(nameof(HasErrorsToFix));
                NotifyPropertyChanged(nameof(HasOnlyDidNotStartIssues));
            }
        }
    }

    /// <summary>
    /// Both flags read counts that are computed in CompleteInstallation, so they stay false until
    /// it runs. For example, ToFix 0 and DidNotStart 2 make HasOnlyDidNotStartIssues true.
    /// </summary>
    public bool HasErrorsToFix => ToFixCount > 0;
    public bool HasOnlyDidNotStartIssues => DidNotStartCount > 0 && ToFixCount == 0;

    /// <summary>
    /// These private setters raise no notification; CompleteInstallation sets all three counts and
    /// then raises the notices itself.
    /// </summary>
    public int ToFixCount { get; private set; }
    public int SuccessCount { get; private set; }
    public int DidNotStartCount { get; private set; }

    public string HostsTotalSuffix => string.Format(Resources.HostsTotalSuffixFormat, TotalHostCount);

    public bool IsShowingProgress => IsDownloading || IsInstalling;

    /// <summary>
    /// Checked in priority order: downloading, installing, then the Summary title whenever the
    /// second tab is selected, then failed, incomplete or complete according to the counts. With
    /// one failed and two skipped hosts on the Overview tab, the title is
    /// InstallationFailedOnSomeMachines.
    /// </summary>
    public string StatusTitle {
        get {
            if (IsDownloading)
                return string.Format(Resources.DownloadingProduct, ProductName);
            if (IsInstalling)
                return string.Format(Resources.InstallingProduct, ProductName);

            if (SelectedTabIndex == 1)
                return Resources.InstallationSummary;

            if (HasErrorsToFix)
                return Resources.InstallationFailedOnSomeMachines;
            if (HasOnlyDidNotStartIssues)
                return Resources.InstallationIncomplete;
            return Resources.InstallationComplete;
        }
    }

    /// <summary>
    /// Empty while installing or when nothing needs attention. When the only issues are hosts that
    /// did not start, it separates zero successes from partial success. Unlike StatusTitle, it does
    /// not look at IsDownloading.
    /// </summary>
    public string StatusMessage {
        get {
            if (IsInstalling)
                return string.Empty;

            if (HasErrorsToFix)
                return Resources.PleaseResolveIssues;
            if (HasOnlyDidNotStartIssues) {
                if (SuccessCount <= 0)
                    return Resources.NoInstallationsStarted;
                return Resources.SomeInstallationsDidNotStart;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Each read is evaluated against the current outcomes; CompleteInstallation raises their
    /// change notices so bound lists query them again.
    /// </summary>
    public IEnumerable<HostInstallStatusItem> ToFixHosts => AllHosts.Where(h => h.Outcome == InstallOutcome.Error);
    public IEnumerable<HostInstallStatusItem> DidNotStartHosts => AllHosts.Where(h => h.Outcome == InstallOutcome.DidNotStart);
    public IEnumerable<HostInstallStatusItem> SuccessfulHosts => AllHosts.Where(h => h.Outcome == InstallOutcome.Success);

    public bool HasPassedHosts => SuccessCount > 0;
    public bool HasToFixHosts => ToFixCount > 0;
    public bool HasDidNotStartHosts => DidNotStartCount > 0;

    /// <summary>
    /// Completes only when every host reports IsComplete; an empty host list satisfies All and
    /// completes as well.
    /// </summary>
    private void CheckIfAllComplete() {
        if (AllHosts.All(h => h.IsComplete))
            CompleteInstallation();
    }

    /// <summary>
    /// Averages per-host progress: three hosts at 100, 50 and 0 give 50. The early return for no
    /// hosts avoids dividing by zero. ProgressText is reset only while some host is still
    /// installing.
    /// </summary>
    private void RecalculateProgress() {
        if (AllHosts.Count == 0)
            return;

        var totalProgress = AllHosts.Sum(h => h.Progress);
        OverallProgress = totalProgress / AllHosts.Count;

        if (AllHosts.FirstOrDefault(h => h.IsInstalling) is not null)
            ProgressText = $"{string.Format(Resources.InstallingProduct, ProductName)}...";
    }

    /// <summary>
    /// Order matters here. The counts are computed before HasErrors is set, so the notices it
    /// raises read the new values. IsInstalling is cleared last, so StatusTitle and StatusMessage
    /// switch to the summary texts with the final counts. Progress is forced to 100 whatever the
    /// hosts report, and the reconnect timeout is cancelled first so its pending delay ends without
    /// marking hosts.
    /// </summary>
    private void CompleteInstallation() {
        _timeoutCts?.Cancel();

        OverallProgress = 100;

        ToFixCount = AllHosts.Count(h => h.Outcome == InstallOutcome.Error);
        SuccessCount = AllHosts.Count(h => h.Outcome == InstallOutcome.Success);
        DidNotStartCount = AllHosts.Count(h => h.Outcome == InstallOutcome.DidNotStart);
        HasErrors = ToFixCount > 0 || DidNotStartCount > 0;
        NotifyPropertyChanged(nameof(ToFixCount));
        NotifyPropertyChanged(nameof(SuccessCount));
        NotifyPropertyChanged(nameof(DidNotStartCount));
        NotifyPropertyChanged(nameof(ToFixHosts));
        NotifyPropertyChanged(nameof(DidNotStartHosts));
        NotifyPropertyChanged(nameof(SuccessfulHosts));
        NotifyPropertyChanged(nameof(HasPassedHosts));
        NotifyPropertyChanged(nameof(HasToFixHosts));
        NotifyPropertyChanged(nameof(HasDidNotStartHosts));
        NotifyPropertyChanged(nameof(HasErrorsToFix));
        NotifyPropertyChanged(nameof(HasOnlyDidNotStartIssues));

        DetailsSummaryView.Refresh();

        IsInstalling = false;

        // Refresh Installed Components only when the update operation finishes.
        _ = RefreshComponentsViewAsync();
    }

    /// <summary>
    /// Reads the main window's DataContext through the dispatcher, since window objects may only be
    /// touched on the UI thread. CompleteInstallation starts it with a discard, so completion does
    /// not wait for the refresh.
    /// </summary>
    private async Task RefreshComponentsViewAsync() {
        try {
            var mainViewModel = Application.Current.Dispatcher.Invoke(() =>
                (Application.Current.MainWindow?.DataContext as MainViewModel));

            if (mainViewModel is null)
                return;

            await mainViewModel.RefreshViewsAsync();
        }
        catch (Exception) {
            // Ignore refresh failures; they shouldn't block completing installation UI.
        }
    }

    /// <summary>
    /// Marks hosts whose server errors indicate they did not start, so they can be moved to the "didn't start" group without showing them as installing.
    /// </summary>
    public void MarkHostsWithServerErrors(List<BulkInstallRequest> requests, List<string> serverErrors) {
        // Hosts that are already installing or have succeeded are left alone. For each other host,
        // every server error whose text contains the host name (ignoring case) is joined into its
        // message, and the host moves to DidNotStart. For example, host "cam1" with errors "cam1:
        // unreachable" and "cam2: denied" keeps only the first error.
        foreach (var host in AllHosts) {
            if (host.IsInstalling || host.Outcome == InstallOutcome.Success)
                continue;

            var matchingErrors = serverErrors
                .Where(e => !string.IsNullOrEmpty(host.HostName) && e.Contains(host.HostName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (matchingErrors.Count > 0) {
                host.IsInstalling = false;
                host.Outcome = InstallOutcome.DidNotStart;
                host.ErrorMessage = string.Join(Environment.NewLine, matchingErrors);

                // Only the components' installing flag is cleared, so the host no longer appears
                // to be installing anything.
                foreach (var component in host.Components) {
                    component.IsInstalling = false;
                    // Keep component outcomes as they are - we don't know their status
                }
            }
        }

        // Progress is recomputed and completion is checked in case marking these hosts leaves
        // every host complete.
        RecalculateProgress();
        CheckIfAllComplete();
    }

    /// <summary>
    /// Hands over from the download phase to installation: progress resets to 0 for the install
    /// phase, with the flags changed through UiInvoker like the event handlers.
    /// </summary>
    public void TransitionToInstalling() {
        UiInvoker(() => {
            IsDownloading = false;
            IsInstalling = true;
            OverallProgress = 0;
            ProgressText = string.Format(Resources.InstallingProduct, ProductName);
        });
    }

    /// <summary>
    /// Ignores messages once the download phase is over, when no package is tracked, or when they
    /// are for another package (names are compared ignoring case).
    /// </summary>
    private void OnDownloadPackageMessage(object? sender, TaskProperties task) {
        if (!IsDownloading) return;
        if (string.IsNullOrEmpty(_downloadPackageFileName)) return;
        if (!string.Equals(task.PackageFileName, _downloadPackageFileName, StringComparison.OrdinalIgnoreCase))
            return;

        UiInvoker(() => {
            // Running mirrors the task's progress. Done only sets 100 and leaves the downloading
            // state to TransitionToInstalling. Error ends the dialog: every host is marked
            // DidNotStart with the task's error text, then the normal completion runs so the
            // counts and summary are filled in. Other states are ignored.
            switch (task.State) {
                case TaskState.Running:
                    OverallProgress = task.Progress;
                    ProgressText = $"{string.Format(Resources.DownloadingProduct, ProductName)}...";
                    break;
                case TaskState.Done:
                    OverallProgress = 100;
                    break;
                case TaskState.Error:
                    IsDownloading = false;
                    IsInstalling = false;
                    HasErrors = true;
                    ProgressText = task.Error?.ErrorText ?? Resources.Error;
                    foreach (var host in AllHosts) {
                        host.Outcome = InstallOutcome.DidNotStart;
                        host.ErrorMessage = task.Error?.ErrorText ?? Resources.Error;
                    }
                    CompleteInstallation();
                    break;
            }
        });
    }

    /// <summary>
    /// Cancels any pending timeout and detaches the handlers; the operation handler and the hub
    /// subscription are released only when an operation id is set. The hub unsubscribe call is not
    /// awaited.
    /// </summary>
    public void Unsubscribe() {
        _timeoutCts?.Cancel();
        _messenger.DownloadPackageMessageEvent -= OnDownloadPackageMessage;
        _messenger.HubConnectionStatusChangedEvent -= OnHubConnectionStatusChanged;

        if (string.IsNullOrEmpty(_operationId))
            return;

        _messenger.InstallOperationProgressEvent -= OnInstallOperationProgressMessage;
        _messenger.UnsubscribeFromOperationAsync(_operationId);
    }

    /// <summary>
    /// Accepts only the first non-empty id. The handler is attached before subscribing, so messages
    /// that arrive as soon as the subscription is active are handled.
    /// </summary>
    public void SetOperationId(string operationId) {
        if (string.IsNullOrEmpty(operationId))
            return;
        if (!string.IsNullOrEmpty(_operationId))
            return;

        _operationId = operationId;
        _messenger.InstallOperationProgressEvent += OnInstallOperationProgressMessage;
        _messenger.SubscribeToOperationAsync(_operationId);
    }

    /// <summary>
    /// Internal, so progress can be pushed in directly as well as through the messenger event. A
    /// null message is dropped.
    /// </summary>
    internal void OnInstallOperationProgressMessage(object? sender, InstallOperationProgress? progress) {
        if (progress is null)
            return;

        UiInvoker(() => {
            foreach (var hostProgress in progress.Hosts) {
                // Hosts are matched by name ignoring case. Entries for unknown hosts are skipped,
                // and if names repeat, the first match wins.
                var host = AllHosts.FirstOrDefault(h => string.Equals(h.HostName, hostProgress.HostName, StringComparison.OrdinalIgnoreCase));
                if (host is null)
                    continue;

                host.HasReceivedTaskUpdate = true;
                host.Progress = hostProgress.Progress;
                // Shows the error message when one is sent and clears the text otherwise, so an
                // earlier message does not linger.
                host.ProgressText = string.IsNullOrEmpty(hostProgress.ErrorMessage)
                    ? string.Empty
                    : hostProgress.ErrorMessage;

                // Queued leaves the outcome unchanged. Running marks the host and all its
                // components as installing and Pending. Completed forces 100 and Success.
                // CompletedWithErrors and Failed are both treated as Error. ErrorMessage falls
                // back to the generic error only when the message is null, so an empty string is
                // stored as empty.
                switch (hostProgress.State) {
                    case InstallOperationState.Queued:
                        break;
                    case InstallOperationState.Running:
                        host.IsInstalling = true;
                        host.Outcome = InstallOutcome.Pending;
                        foreach (var component in host.Components) {
                            component.IsInstalling = true;
                        }
                        break;
                    case InstallOperationState.Completed:
                        host.IsInstalling = false;
                        host.Outcome = InstallOutcome.Success;
                        host.Progress = 100;
                        foreach (var component in host.Components) {
                            component.IsInstalling = false;
                        }
                        break;
                    case InstallOperationState.CompletedWithErrors:
                        host.IsInstalling = false;
                        host.Outcome = InstallOutcome.Error;
                        host.ErrorMessage = hostProgress.ErrorMessage ?? Resources.Error;
                        foreach (var component in host.Components) {
                            component.IsInstalling = false;
                        }
                        break;
                    case InstallOperationState.Failed:
                        host.IsInstalling = false;
                        host.Outcome = InstallOutcome.Error;
                        host.ErrorMessage = hostProgress.ErrorMessage ?? Resources.Error;
                        foreach (var component in host.Components) {
                            component.IsInstalling = false;
                        }
                        break;
                }
            }

            // Keeps the previous text unless the operation as a whole is running.
            ProgressText = progress.OverallState == InstallOperationState.Running
                ? string.Format(Resources.InstallingProduct, ProductName)
                : ProgressText;

            // Any progress message ends the download phase; the install stays active only for a
            // Running or Queued overall state.
            IsDownloading = false;
            IsInstalling = progress.OverallState is InstallOperationState.Running or InstallOperationState.Queued;

            // The operation counts as finished when a completion time is present or the overall
            // state is terminal. Hosts still Pending are then settled: Success at 100 when the
            // operation Completed, otherwise DidNotStart. CompleteInstallation is called directly
            // rather than through CheckIfAllComplete, so the dialog completes even if some host is
            // not IsComplete.
            if (progress.CompletedAtUtc is not null
                || progress.OverallState == InstallOperationState.Completed
                || progress.OverallState == InstallOperationState.CompletedWithErrors
                || progress.OverallState == InstallOperationState.Failed) {
                foreach (var host in AllHosts.Where(h => !h.IsComplete)) {
                    if (host.Outcome == InstallOutcome.Pending) {
                        host.IsInstalling = false;
                        if (progress.OverallState == InstallOperationState.Completed) {
                            host.Outcome = InstallOutcome.Success;
                            host.Progress = 100;
                        }
                        else {
                            host.Outcome = InstallOutcome.DidNotStart;
                        }
                    }
                }

                RecalculateProgress();
                CompleteInstallation();
                return;
            }

            // Not finished yet, so only the average progress is updated.
            RecalculateProgress();
        });
    }

    /// <summary>
    /// Each call replaces the previous timer, so repeated Disconnected or Reconnecting events
    /// restart the five-minute window. When it expires, every incomplete host is marked as a
    /// timed-out Error and completion is checked. Cancelling before expiry makes Task.Delay throw
    /// TaskCanceledException, which is swallowed; the extra token check covers a cancellation that
    /// lands just as the delay ends.
    /// </summary>
    private void StartReconnectTimeout() {
        _timeoutCts?.Cancel();
        _timeoutCts = new CancellationTokenSource();
        var token = _timeoutCts.Token;

        _ = Task.Run(async () => {
            try {
                await Task.Delay(_reconnectTimeout, token);
                if (token.IsCancellationRequested)
                    return;

                UiInvoker(() => {
                    foreach (var host in AllHosts.Where(h => !h.IsComplete)) {
                        host.IsInstalling = false;
                        host.Outcome = InstallOutcome.Error;
                        host.ErrorMessage = Resources.InstallationTimedOut;
                        foreach (var component in host.Components) {
                            component.IsInstalling = false;
                        }
                    }

                    RecalculateProgress();
                    CheckIfAllComplete();
                });
            }
            catch (TaskCanceledException) {
            }
        }, token);
    }

    /// <summary>
    /// Reacts only while installing, so connection changes during the download phase or after
    /// completion are ignored. A restored connection cancels the timeout, and states other than the
    /// three listed are ignored.
    /// </summary>
    private void OnHubConnectionStatusChanged(object? sender, HubConnectionState state) {
        if (!IsInstalling)
            return;

        switch (state) {
            case HubConnectionState.Disconnected:
            case HubConnectionState.Reconnecting:
                StartReconnectTimeout();
                break;
            case HubConnectionState.Connected:
                _timeoutCts?.Cancel();
                break;
        }
    }

    /// <summary>
    /// The default file name carries a yyyyMMdd_HHmmss local timestamp. ShowDialog returns a
    /// nullable bool, so only an explicit confirmation writes the file. Failures are shown in a
    /// message box and not rethrown.
    /// </summary>
    private void ExportPdf() {
        var saveDialog = new SaveFileDialog {
            Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
            DefaultExt = ".pdf",
            FileName = $"InstallationReport_{DateTime.Now:yyyyMMdd_HHmmss}"
        };

        if (saveDialog.ShowDialog() == true) {
            try {
                GeneratePdfReport(saveDialog.FileName);
            }
            catch (Exception ex) {
                MessageBox.Show($"Failed to export PDF report: {ex.Message}", "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Writes a minimal single-page PDF by hand: five objects (catalog, page tree, page, content
    /// stream and Helvetica font), then a cross-reference table and a trailer. AutoFlush keeps
    /// stream.Position equal to the bytes written so far. The offsets recorded before each object
    /// and the xref position depend on that.
    /// </summary>
    private void GeneratePdfReport(string filePath) {
        using var stream = new FileStream(filePath, FileMode.Create);
        using var writer = new StreamWriter(stream);
        writer.AutoFlush = true;

        var objects = new List<string>();
        var objectOffsets = new List<long>();

        // PDF header
        writer.Write("%PDF-1.4\n");

        // Catalog
        objectOffsets.Add(stream.Position);
        objects.Add("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        writer.Write(objects[^1]);

        // Pages
        objectOffsets.Add(stream.Position);
        objects.Add("2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
        writer.Write(objects[^1]);

        // Page
        var pageContent = new StringBuilder();
        // BT and ET bracket the text, Tf selects font F1 and its size, and Td moves relative to
        // the previous line start. The title sits at (50, 750) on a 612 by 792 point page, the
        // date 30 points lower, and the totals 20 below that.
        pageContent.AppendLine("BT");
        pageContent.AppendLine("/F1 16 Tf");
        pageContent.AppendLine("50 750 Td");
        pageContent.AppendLine($"(Installation Report - {ProductName}) Tj");
        pageContent.AppendLine("/F1 10 Tf");
        pageContent.AppendLine("0 -30 Td");
        pageContent.AppendLine($"(Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}) Tj");
        pageContent.AppendLine("0 -20 Td");
        pageContent.AppendLine($"(Total Hosts: {AllHosts.Count}, Successful: {SuccessCount}, To Fix: {ToFixCount}, Did Not Start: {DidNotStartCount}) Tj");

        var yPos = -30;
        foreach (var host in AllHosts.Take(20)) // Limit to first 20 hosts to fit in one page
        {
            string outcomeText = host.Outcome switch {
                InstallOutcome.Success => "Successful",
                InstallOutcome.Error => "Failed",
                InstallOutcome.DidNotStart => "Did not start",
                _ => "Pending"
            };
            pageContent.AppendLine($"0 {yPos} Td");
            pageContent.AppendLine($"({host.HostName} - {host.IpAddress} - {outcomeText}) Tj");
            yPos = -15;
        }

        pageContent.AppendLine("ET");

        var content = pageContent.ToString();
        // The stream's /Length must equal its byte count, and ASCII counting gives one byte per
        // character.
        var contentLength = Encoding.ASCII.GetByteCount(content);

        objectOffsets.Add(stream.Position);
        objects.Add($"3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>\nendobj\n");
        writer.Write(objects[^1]);

        // Content
        objectOffsets.Add(stream.Position);
        // The content ends with a newline from AppendLine, so endstream starts on its own line.
        objects.Add($"4 0 obj\n<< /Length {contentLength} >>\nstream\n{content}endstream\nendobj\n");
        writer.Write(objects[^1]);

        // Font
        objectOffsets.Add(stream.Position);
        objects.Add("5 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>\nendobj\n");
        writer.Write(objects[^1]);

        // Xref table
        var xrefPosition = stream.Position;
        writer.Write("xref\n");
        // The subsection starts at object 0 and holds objects.Count + 1 entries, here 6, because
        // entry 0 is the free-list head written next.
        writer.Write($"0 {objects.Count + 1}\n");
        writer.Write("0000000000 65535 f \n");
        // Each entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, n for in use,
        // then space and newline. The entries follow object number order.
        foreach (var offset in objectOffsets)
            writer.Write($"{offset:D10} 00000 n \n");

        // Trailer
        writer.Write("trailer\n");
        // Size matches the number of xref entries, and Root names catalog object 1.
        writer.Write($"<< /Size {objects.Count + 1} /Root 1 0 R >>\n");
        writer.Write("startxref\n");
        writer.Write($"{xrefPosition}\n");
        writer.Write("%%EOF\n");
    }

    private void ExportCsv() {
        var saveDialog = new SaveFileDialog {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
            FileName = $"InstallationReport_{DateTime.Now:yyyyMMdd_HHmmss}"
        };

        if (saveDialog.ShowDialog() == true) {
            try {
                // Writes one row per component, or a single row with an empty component column for
                // hosts without components. Outcome and error message are host-level, so they
                // repeat on each component row. Every field is wrapped in double quotes.
                var lines = new List<string> { "Host,IP Address,Component,Status,Error Message" };
                foreach (var host in AllHosts) {
                    string outcomeText = host.Outcome switch {
                        InstallOutcome.Success => "Successful",
                        InstallOutcome.Error => "Failed",
                        InstallOutcome.DidNotStart => "Did not start",
                        _ => "Pending"
                    };
                    if (host.Components.Count > 0) {
                        foreach (var component in host.Components)
                            lines.Add($"\"{host.HostName}\",\"{host.IpAddress}\",\"{component.ComponentName}\",\"{outcomeText}\",\"{host.ErrorMessage}\"");
                    }
                    else {
                        lines.Add($"\"{host.HostName}\",\"{host.IpAddress}\",\"\",\"{outcomeText}\",\"{host.ErrorMessage}\"");
                    }
                }
                // Creates the chosen file or overwrites it.
                File.WriteAllLines(saveDialog.FileName, lines);
            }
            catch (Exception ex) {
                MessageBox.Show($"Failed to export report: {ex.Message}", "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
