/*
 * Keeps a shared list of hosts built from site records, shows them in a filtered table view and
 * runs authorize, restart and remove actions on the hosts marked in that table. Site records come
 * from the local service through RefreshSitesInfo or from hub events, and UpdateHosts merges them
 * into the static HostItems on the UI thread before re-running the view filter. Search text
 * reaches the filter after a 300 ms debounce, while the status and component drop-downs refresh
 * the view at once and recount the active filters. HostSelectionChangedCommand snapshots the
 * marked rows into SelectedHosts and enables the buttons, and each confirmed action ends by
 * clearing that selection. Only the constructor taking a MainViewModel installs the filter and
 * columns, and the event subscription and every service call need that MainViewModel.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.Common;
using VideoOS.Installation.Manager.Client.MVVM.Views;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.Common;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Core.LocalServiceClient;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels;

/// <summary>
/// A view model that represents an overview of hosts.
/// </summary>
public class OverviewViewModel : ViewModelBase
{
    #region Private fields

    /// <summary>
    /// Supplies the local service, the hub messenger and the window title; the parameterless
    /// constructor leaves it null, so any member that reads it throws on such an instance.
    /// </summary>
    private readonly MainViewModel _mainVM;
    /// <summary>
    /// Handed by reference to the debounce helper in FilteredText, which owns its lifetime; nothing
    /// else here reads it.
    /// </summary>
    private CancellationTokenSource? _filterCts;
    /// <summary>
    /// Number of active drop-down filters, from 0 to 2, written only through FilterCount by
    /// UpdateFilterCount.
    /// </summary>
    private int _filterCount;
    private VideoOSDropDownItem? _selectedStatus;
    /// <summary>
    /// Enum form of the selected status, parsed once in the SelectedStatus setter so Filter
    /// compares enums per row instead of parsing text; null means no status filter.
    /// </summary>
    private HostStatus? _resolvedSelectedStatus;
    private VideoOSDropDownItem? _selectedComponent;
    private RelayCommand<object>? _clearFiltersCommand;
    private bool _authorizeButtonEnabled;
    private RelayCommand<object>? _authorizeCommand;
    private string _searchText = string.Empty;
    private RelayCommand<object>? _hostSelectionChangedCommand;
    private string _filteredText = string.Empty;
    /// <summary>
    /// Last table passed to HostSelectionChangedCommand, kept so ClearHostSelection can clear its
    /// marks; null until the first selection change.
    /// </summary>
    private VideoOSTable? _hostsTable;
    private bool _actionsButtonEnabled;
    private RelayCommand<object>? _restartHostsCommand;
    private RelayCommand<object>? _removeHostsCommand;

    #endregion Private fields

    /// <summary>
    /// GetDefaultView returns one view per collection, and HostItems is static, so every instance
    /// shares this view and the last constructor to set Filter decides the filtering.
    /// </summary>
    public ICollectionView HostsView { get; set; } = CollectionViewSource.GetDefaultView(HostItems);
    public ObservableCollection<VideoOSTableColumnBase> HostsTableColumns { get; set; } = [];
    /// <summary>
    /// Replaced with a new collection on each selection change rather than edited, and the setter
    /// raises no change notification.
    /// </summary>
    public ObservableCollection<HostItem> SelectedHosts { get; set; } = [];
    /// <summary>
    /// Data holds each status's enum description, which SelectedStatus turns back into a
    /// HostStatus, so these descriptions must parse back to their values.
    /// </summary>
    public ObservableCollection<VideoOSDropDownItem> StatusDropDownMenuItems { get; set; } =
    [
        new VideoOSDropDownItem { Data = EnumHelper.GetDescription(HostStatus.Error) },
        new VideoOSDropDownItem { Data = EnumHelper.GetDescription(HostStatus.UpdatesAvailable) },
        new VideoOSDropDownItem { Data = EnumHelper.GetDescription(HostStatus.Updating) },
        new VideoOSDropDownItem { Data = EnumHelper.GetDescription(HostStatus.PendingReboot) },
        new VideoOSDropDownItem { Data = EnumHelper.GetDescription(HostStatus.Rebooting) },
        new VideoOSDropDownItem { Data = EnumHelper.GetDescription(HostStatus.NotResponding) },
        new VideoOSDropDownItem { Data = EnumHelper.GetDescription(HostStatus.Unauthorized) },
        new VideoOSDropDownItem { Data = EnumHelper.GetDescription(HostStatus.RemovingPatch) },
        new VideoOSDropDownItem { Data = EnumHelper.GetDescription(HostStatus.Uninstalling) },
        new VideoOSDropDownItem { Data = EnumHelper.GetDescription(HostStatus.Installing) },
    ];
    /// <summary>
    /// Data holds display strings that HostContainsSelectedComponent looks for inside a host's
    /// Components text, so they must match the text that host carries.
    /// </summary>
    public ObservableCollection<VideoOSDropDownItem> ComponentDropDownMenuItems { get; set; } =
    [
        new VideoOSDropDownItem { Data = "AXIS Optimizer" },
        new VideoOSDropDownItem { Data = InstalledComponentNamesHelper.GetComponentFromInstalled(ProductComponentType.RecordingServer) },
        new VideoOSDropDownItem { Data = InstalledComponentNamesHelper.GetComponentFromInstalled(ProductComponentType.ManagementServer) },
        new VideoOSDropDownItem { Data = InstalledComponentNamesHelper.GetComponentFromInstalled(ProductComponentType.SmartClientX64) },
        new VideoOSDropDownItem { Data = InstalledComponentNamesHelper.GetComponentFromInstalled(ProductComponentType.ManagementClient) },
        new VideoOSDropDownItem { Data = InstalledComponentNamesHelper.GetComponentFromInstalled(ProductComponentType.FailoverRecordingServer) },
        new VideoOSDropDownItem { Data = InstalledComponentNamesHelper.GetComponentFromInstalled(ProductComponentType.LogServer) },
        new VideoOSDropDownItem { Data = InstalledComponentNamesHelper.GetComponentFromInstalled(ProductComponentType.EventServer) },
        new VideoOSDropDownItem { Data = InstalledComponentNamesHelper.GetComponentFromInstalled(ProductComponentType.DevicePack) },
        new VideoOSDropDownItem { Data = InstalledComponentNamesHelper.GetComponentFromInstalled(ProductComponentType.MobileServer) },
        new VideoOSDropDownItem { Data = InstalledComponentNamesHelper.GetComponentFromInstalled(ProductComponentType.DlnaServer) },
        new VideoOSDropDownItem { Data = InstalledComponentNamesHelper.GetComponentFromInstalled(ProductComponentType.DataCollector) },
    ];
    /// <summary>
    /// Static, so every instance reads and edits the same hosts; this code changes it only inside
    /// Dispatcher.Invoke.
    /// </summary>
    public static ObservableCollection<HostItem> HostItems { get; set; } = new();

    #region Constructors

    /// <summary>
    /// Leaves the columns empty and HostsView without a filter, and sets _mainVM to null.
    /// </summary>
    public OverviewViewModel()
    {
        _mainVM = null!;
    }

    public OverviewViewModel(MainViewModel mainVM)
    {
        _mainVM = mainVM;
        InitializeTableColumns();

        // Runs after the columns are built; the method group becomes the view's predicate, and the
        // null-forgiving operator only silences the nullability mismatch of its parameter.
        HostsView.Filter = Filter!;
    }

    #endregion Constructors

    #region Properties

    public MainViewModel MainViewModel => _mainVM;

    public string SearchText
    {
        get => _searchText;
        set
        {
            _searchText = value;
            NotifyPropertyChanged(nameof(SearchText));
            FilteredText = FilteredText != null && FilteredText.Equals(value) ? string.Empty : value;
        }
    }

    public string FilteredText
    {
        get { return _filteredText; }
        set
        {
            // The check stops repeated identical assignments from notifying and scheduling a
            // refresh.
            if (_filteredText != value)
            {
                _filteredText = value;
                NotifyPropertyChanged(nameof(FilteredText));
                // Waits 300 ms so fast typing causes one refresh; IsEmptyStateVisible is raised in
                // the same callback because it reads HostsView.IsEmpty, which changes only after
                // Refresh.
                VideoOS.Installation.Manager.Client.MVVM.Common.DebounceDispatcher.Debounce(() =>
                {
                    HostsView.Refresh();
                    NotifyPropertyChanged(nameof(IsEmptyStateVisible));
                }, 300, ref _filterCts);
            }
        }
    }

    /// <summary>
    /// With two drop-down filters set this yields the Filter resource text followed by " (2)"; with
    /// none, the bare resource text.
    /// </summary>
    public string FilterButtonContent =>
        _filterCount > 0
            ? $"{Resources.Filter} ({_filterCount})"
            : Resources.Filter;

    public int FilterCount
    {
        get => _filterCount;
        set
        {
            if (_filterCount != value)
            {
                _filterCount = value;
                NotifyPropertyChanged(nameof(FilterCount));
                NotifyPropertyChanged(nameof(FilterButtonContent));
                NotifyPropertyChanged(nameof(HasFilters));
            }
            // Raised even when the count is unchanged, because switching from one status to
            // another keeps the count at 1 but can still empty or fill the view.
            NotifyPropertyChanged(nameof(IsEmptyStateVisible));
        }
    }

    public bool HasFilters => FilterCount > 0;

    /// <summary>
    /// Each read builds a new icon object.
    /// </summary>
    public static VideoOSIconSourceBase FilterIcon => new VideoOSIconBuiltInSource
    {
        Icon = VideoOSIconBuiltInSource.Icons.Group,
        Appearance = VideoOSIconBuiltInSource.Appearances.Enabled
    };
    
    public VideoOSDropDownItem? SelectedStatus
    {
        get => _selectedStatus;
        set
        {
            _selectedStatus = value;
            // Resolved before Refresh because Filter reads _resolvedSelectedStatus; a null item or
            // null Data clears the status filter.
            _resolvedSelectedStatus = value?.Data != null
                ? EnumHelper.GetValueFromDescription<HostStatus>(value.Data.ToString()!)
                : null;
            NotifyPropertyChanged("SelectedStatus");
            HostsView.Refresh();
            // Runs after Refresh so the IsEmptyStateVisible notice raised through FilterCount sees
            // the refreshed view.
            UpdateFilterCount();
        }
    }

    /// <summary>
    /// No cached form is kept here; the filter reads SelectedComponent.Data on every row.
    /// </summary>
    public VideoOSDropDownItem? SelectedComponent
    {
        get => _selectedComponent;
        set
        {
            _selectedComponent = value;
            NotifyPropertyChanged("SelectedComponent");
            HostsView.Refresh();
            UpdateFilterCount();
        }
    }

    /// <summary>
    /// Each assignment goes through its setter, so the view refreshes twice and FilterCount ends at
    /// 0; the search text is left as it is.
    /// </summary>
    public RelayCommand<object> ClearFiltersCommand => _clearFiltersCommand ??= new RelayCommand<object>(param =>
    {
        SelectedStatus = null;
        SelectedComponent = null;
    });

    public static VideoOSIconSourceBase ClearIcon => new VideoOSIconBuiltInSource
    {
        Icon = VideoOSIconBuiltInSource.Icons.Eraser2,
        Appearance = VideoOSIconBuiltInSource.Appearances.Enabled
    };

    public bool AuthorizeButtonEnabled
    {
        get => _authorizeButtonEnabled;
        set
        {
            _authorizeButtonEnabled = value;
            NotifyPropertyChanged(nameof(AuthorizeButtonEnabled));
        }
    }

    /// <summary>
    /// AuthorizeHosts catches its own exceptions and clears the selection in its finally block.
    /// </summary>
    public RelayCommand<object> AuthorizeCommand => _authorizeCommand ??= new RelayCommand<object>(async p =>
    {
        await AuthorizeHosts(p);
    });
    
    public RelayCommand<object> HostSelectionChangedCommand => _hostSelectionChangedCommand ??= new RelayCommand<object>(param =>
    {
        // Any other parameter keeps the previous SelectedHosts, but the button states below are
        // still worked out again from it.
        if (param is VideoOSTable hostsTable)
        {
            _hostsTable = hostsTable;
            SelectedHosts = new ObservableCollection<HostItem>(hostsTable.MarkedItems.OfType<HostItem>());
        }

        // Authorize is offered only when at least one marked host is Unauthorized; the other
        // actions need any marked host.
        AuthorizeButtonEnabled = SelectedHosts.Any(hostInfo => hostInfo.Status == HostStatus.Unauthorized);
        ActionsButtonEnabled = SelectedHosts.Any();
    });

    /// <summary>
    /// Invoke runs the block synchronously on the UI thread from whichever thread calls it, after
    /// the awaited service calls of the actions.
    /// </summary>
    private void ClearHostSelection()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            _hostsTable?.MarkedItems.Clear();
            SelectedHosts = [];
            AuthorizeButtonEnabled = false;
            ActionsButtonEnabled = false;
        });
    }

    public bool ActionsButtonEnabled
    {
        get => _actionsButtonEnabled;
        set
        {
            _actionsButtonEnabled = value;
            NotifyPropertyChanged(nameof(ActionsButtonEnabled));
        }
    }

    public static VideoOSIconSourceBase ActionsIcon => new VideoOSIconBuiltInSource
    {
        Icon = VideoOSIconBuiltInSource.Icons.PipeMenu,
        Appearance = VideoOSIconBuiltInSource.Appearances.Enabled
    };

    /// <summary>
    /// The command does not check for selected hosts; RestartHosts returns early when none are
    /// selected.
    /// </summary>
    public RelayCommand<object> RestartHostsCommand => _restartHostsCommand ??= new RelayCommand<object>(async p =>
    {
        await RestartHosts();
    });

    public RelayCommand<object> RemoveHostsCommand => _removeHostsCommand ??= new RelayCommand<object>(async p =>
    {
        await RemoveHosts();
    });

    /// <summary>
    /// True only while a search text or drop-down filter is active and no row passes; an empty host
    /// list with no filters gives false.
    /// </summary>
    public bool IsEmptyStateVisible => (SearchText != string.Empty || FilterCount > 0) && HostsView.IsEmpty;

    #endregion Properties

    #region Methods

    /// <summary>
    /// Each call adds another set of handlers, so calls must be paired with
    /// UnsubscribeFromSignalREvents to avoid handling each message twice.
    /// </summary>
    public void SubscribeToSignalREvents()
    {
        _mainVM.SignalRHubMessenger.DeleteHostsMessageEvent += SitesHub_OnDeleteHostsMessage;
        _mainVM.SignalRHubMessenger.UpdateSitesInfoMessageEvent += SitesHub_OnUpdateSitesInfoMessage;
        _mainVM.SignalRHubMessenger.ConfigurationUpdateEvent += SitesHub_OnConfigurationUpdate!;        
    }

    public void UnsubscribeFromSignalREvents()
    {
        _mainVM.SignalRHubMessenger.DeleteHostsMessageEvent -= SitesHub_OnDeleteHostsMessage;
        _mainVM.SignalRHubMessenger.UpdateSitesInfoMessageEvent -= SitesHub_OnUpdateSitesInfoMessage;
        _mainVM.SignalRHubMessenger.ConfigurationUpdateEvent -= SitesHub_OnConfigurationUpdate!;        
    }

    /// <summary>
    /// A given list is used as it is; only a null argument makes it fetch the current records from
    /// the local service.
    /// </summary>
    public async Task RefreshSitesInfo(List<SiteInfoDTO>? sitesInfo = null)
    {
        sitesInfo ??= await MainViewModel.LocalService.GetSitesInfo();
        UpdateHosts(sitesInfo);
    }

    /// <summary>
    /// Goes through the null branch of UpdateHosts, which empties HostItems.
    /// </summary>
    public void ClearView()
    {
        UpdateHosts(null);
    }

    /// <summary>
    /// Merges by host name and never removes hosts missing from a non-empty list: with HostItems
    /// {A, B} and records {B, C}, B is updated, C is added and A stays.
    /// </summary>
    private void UpdateHosts(List<SiteInfoDTO>? sitesInfo)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // A null or empty list clears every host, and the early return skips the view refresh.
            if (sitesInfo is null || sitesInfo.Count == 0)
            {
                HostItems.Clear();
                NotifyPropertyChanged(nameof(IsEmptyStateVisible));
                return;
            }

            foreach (var siteInfo in sitesInfo)
            {
                // Converts the record's status to HostStatus by its name; Enum.Parse throws for a
                // name that is not a member, and the exception leaves Invoke.
                HostStatus hostStatus = (HostStatus)Enum.Parse(typeof(HostStatus), siteInfo.Status.ToString());
                // Host names are compared with case-sensitive string equality, so "SRV1" and
                // "srv1" become two rows.
                if (HostItems.Any(c => c.HostName.Equals(siteInfo.Hostname))) //Edit existing host
                {
                    // If several rows share a host name, only the first is updated.
                    var hostItem = HostItems.First(c => c.HostName.Equals(siteInfo.Hostname));
                    hostItem.Id = siteInfo.Id;
                    hostItem.Status = hostStatus;
                    // The tooltip is set only when an existing row is updated; a newly added row
                    // gets none until a later update.
                    hostItem.StatusTooltip = siteInfo.Status == HostStatus.PendingReboot ? Resources.PendingRestart : string.Empty;
                    hostItem.Address = siteInfo.IpAddresses;
                    hostItem.ComponentNames = ListComponents(siteInfo);
                }
                else //Add new host to collection
                {
                    HostItems.Add(new()
                    {
                        Id = siteInfo.Id,
                        HostName = siteInfo.Hostname,
                        Address = siteInfo.IpAddresses,
                        Status = hostStatus,
                        ComponentNames = ListComponents(siteInfo)
                    });
                }
            }

            // Refresh the collection view so filters are re-evaluated against the final state of every item.
            HostsView.Refresh();
            NotifyPropertyChanged(nameof(IsEmptyStateVisible));
        });
    }

    /// <summary>
    /// Returns the display name of each product component; a null or empty component list gives an
    /// empty list.
    /// </summary>
    private static List<string> ListComponents(SiteInfoDTO siteInfo)
    {
        if (siteInfo.ProductComponents == null || siteInfo.ProductComponents.Count == 0)
        {
            return new List<string>();
        }

        return siteInfo.ProductComponents
            .Select(pc => pc.DisplayName)
            .ToList();
    }

    /// <summary>
    /// An async void handler; a non-null list is passed straight through, and a null one makes
    /// RefreshSitesInfo fetch from the service.
    /// </summary>
    private async void SitesHub_OnConfigurationUpdate(object sender, List<SiteInfoDTO> siteInfo)
    {
        await RefreshSitesInfo(siteInfo);
    }

    private void SitesHub_OnUpdateSitesInfoMessage(object sender, List<SiteInfoDTO> siteInfo)
    {
        // UpdateHosts moves its own work onto the UI thread, so no dispatching is needed here.
        UpdateHosts(siteInfo);
    }

    /// <summary>
    /// Matches each id against the string form of a row's Id; ids with no row are skipped, and each
    /// match is removed in its own Invoke after a second lookup.
    /// </summary>
    private void SitesHub_OnDeleteHostsMessage(object sender, string[] hostIds)
    {
        foreach (var hostId in hostIds)
        {
            var host = HostItems.FirstOrDefault(i => i.Id.ToString().Equals(hostId));
            if (host != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    HostItems.Remove(HostItems.First(i => i.Id.ToString().Equals(hostId)));
                });
            }
        }
    }

    /// <summary>
    /// The mark column supplies the check boxes behind MarkedItems; each ItemDataPropertyName names
    /// a HostItem property, and FindResource throws if a template key is missing.
    /// </summary>
    private void InitializeTableColumns()
    {
        HostsTableColumns =
        [
            new VideoOSTableMarkColumn(),

            new VideoOSTableTemplateColumn
            {
                Header = Resources.Host,
                ItemDataPropertyName = "HostName",
                CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("SearchTextBlockCellTemplate"),
                IsSortable = true
            },
            new VideoOSTableTemplateColumn
            {
                Header = Resources.IPAddress,
                ItemDataPropertyName = "Address",
                CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("SearchTextBlockCellTemplate"),
            },
            new VideoOSTableTemplateColumn
            {
                Header = Resources.Status,
                ItemDataPropertyName = "Status",
                CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("HostStatusCellTemplate"),
            },
            new VideoOSTableTemplateColumn
            {
                Header = Resources.Components,
                ItemDataPropertyName = "ComponentCount",
                CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("ComponentsWithTooltipCellTemplate"),
            },
        ];
    }

    /// <summary>
    /// Failures here are only logged, with no dialog shown; the selection is cleared in every case
    /// through the finally block.
    /// </summary>
    private async Task AuthorizeHosts(object o)
    {
        try
        {
            // Disabled first so the button cannot start a second request while this one is
            // running.
            AuthorizeButtonEnabled = false;
            // Only Unauthorized hosts are sent. The service answers one text per site naming its
            // id (unknown ids come last), so each host's result is found by its id.
            var unauthorizedHosts = SelectedHosts.Where(h => h.Status == HostStatus.Unauthorized).ToList();
            var selectedHostIds = unauthorizedHosts.Select(h => h.Id).ToArray();
            // The inner catch covers the service call and JSON parsing, and the outer catch covers
            // the selection and id steps before it.
            try
            {
                var (item, success) = await MainViewModel.LocalService.AuthorizeSites(selectedHostIds);
                if (success)
                {
                    // Deserialize throws on malformed text, which the inner catch logs; the
                    // literal JSON null gives null and skips the per-host checks.
                    var requestResult = JsonSerializer.Deserialize<List<string>>(item);
                    if (requestResult is not null)
                    {
                        for (int i = 0; i < unauthorizedHosts.Count; i++)
                        {
                            var hostItem = unauthorizedHosts[i];
                            // Ids are searched case-insensitively inside each result text, and the
                            // first text containing the id is used.
                            var result = requestResult.FirstOrDefault(r => r.Contains(hostItem.Id.ToString(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
                            // A host counts as authorized only when its result text says it "is
                            // authorized"; "could not be authorized", "no site" or no text is a failure.
                            if (!result.Contains("is authorized"))
                            {
                                App.Logger.LogError("Failed to authorize host {name}, with ID {id}. Result: {result}", hostItem.HostName, hostItem.Id, result);
                            }
                        }
                    }
                }
                else
                {
                    // item is logged as the response text when the service reports failure.
                    App.Logger.LogError("Failed to authorize hosts. Response: {item}", item);
                }
            }
            catch (Exception ex)
            {
                App.Logger.LogError("Failed to authorize hosts. Error: {ex}", ex);
                Trace.WriteLine(ex);
            }
        }
        catch (Exception ex)
        {
            App.Logger.LogError("Failed to authorize hosts. Error: {ex}", ex);
            Trace.WriteLine(ex);
        }
        finally
        {
            ClearHostSelection();
        }
    }

    private async Task RemoveHosts()
    {
        // Copied before the modal dialog so later selection changes do not alter which hosts are
        // sent.
        var hostsToBeDeleted = SelectedHosts.ToList();
        if (hostsToBeDeleted.Count == 0)
        {
            return;
        }

        var hostNames = ListHostNames(hostsToBeDeleted);
        var hostNamesWithLineBreaks = ListHostNamesWithLineBreaks(hostsToBeDeleted);

        bool? result = new RemoveRestartHostsConfirmDialog(Application.Current.MainWindow,
            MainViewModel.MainWindowTitle,
            Resources.ConfirmRemoveHosts,
            Resources.WontSeeHostUntilRestart,
            Resources.AffectedHostsBold + Environment.NewLine + hostNamesWithLineBreaks,
            Resources.Cancel,
            Resources.Remove,
            true,
            false,
            false).ShowDialog();

        // On cancel or close the selection stays as it was, since ClearHostSelection runs only
        // inside this branch.
        if (result == true)
        {
            var selectedHostIds = hostsToBeDeleted.Select(h => h.Id).ToArray();
            var deleteResultResponse = await MainViewModel.LocalService.DeleteHosts(selectedHostIds);

            // A null response or a false success flag both lead to the error branch below.
            var deleteResult = deleteResultResponse != null && deleteResultResponse.Item2 ? deleteResultResponse.Item1 : null;
            // The log and dialog list every selected host name even when SuccessfullyDeleted holds
            // only some of the ids.
            if (deleteResult?.SuccessfullyDeleted is { Count: > 0 })
            {
                App.Logger.LogInformation("Hosts '{names}' were removed from the configuration.", hostNames);
                new RemoveRestartHostsConfirmDialog(Application.Current.MainWindow,
                    MainViewModel.MainWindowTitle,
                    Resources.HostsRemoved,
                    Resources.ToDeleteHost,
                    Resources.AffectedHostsBold + Environment.NewLine + hostNamesWithLineBreaks,
                    Resources.Cancel,
                    Resources.OK,
                    false,
                    false,
                    true).ShowDialog();
            }
            else
            {
                App.Logger.LogError("Failed to remove hosts('{names}') from configuration", hostNames);
                // LastError from the local service is shown as the detail text.
                VideoOSMessageBox.Show(Application.Current.MainWindow, Resources.Error,
                    Resources.CantRemoveHost,
                    MainViewModel.LocalService.LastError,
                    VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK,
                    new VideoOSIconBuiltInSource
                    {
                        Icon = VideoOSIconBuiltInSource.Icons.Warning,
                    });
            }

            // HostItems is not changed here; rows leave the table through the delete-hosts handler
            // or a refresh with an empty list.
            ClearHostSelection();
        }
    }

    private async Task RestartHosts()
    {
        // Copied before the modal dialog, as in RemoveHosts.
        var hostsToBeRestarted = SelectedHosts.ToList();
        if (hostsToBeRestarted.Count == 0)
        {
            return;
        }

        var hostNames = ListHostNames(hostsToBeRestarted);
        var hostNamesWithLineBreaks = ListHostNamesWithLineBreaks(hostsToBeRestarted);

        bool? result = new RemoveRestartHostsConfirmDialog(Application.Current.MainWindow,
            MainViewModel.MainWindowTitle,
            Resources.ConfirmRestartHosts,
            Resources.WontSeeHostUntilRestart,
            Resources.AffectedHostsBold + Environment.NewLine + hostNamesWithLineBreaks,
            Resources.Cancel,
            Resources.Restart,
            false,
            false,
            false).ShowDialog();

        if (result == true)
        {
            var selectedHostIds = hostsToBeRestarted.Select(h => h.Id).ToArray();
            var restartResult = await MainViewModel.LocalService.RestartHosts(selectedHostIds);
            // Success is judged by the returned flag alone.
            if (!restartResult.Item2)
            {
                App.Logger.LogError("Failed to reboot remote host(s).");
                VideoOSMessageBox.Show(Application.Current.MainWindow, Resources.Error,
                    Resources.CantRestartHost,
                    MainViewModel.LocalService.LastError,
                    VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK,
                    new VideoOSIconBuiltInSource
                    {
                        Icon = VideoOSIconBuiltInSource.Icons.Warning,
                    });
            }
            else
            {
                App.Logger.LogInformation("Hosts '{names}' were restarted.", hostNames);
            }

            ClearHostSelection();
        }
    }

    /// <summary>
    /// For hosts A and B this gives "A, B", used in log messages.
    /// </summary>
    private static string ListHostNames(List<HostItem> hosts)
    {
        if (hosts is null || hosts.Count == 0)
        {
            return string.Empty;
        }
        return string.Join(", ", hosts.Select(h => h.HostName));
    }

    /// <summary>
    /// For hosts A and B this gives A and B on separate lines, used in the dialog body.
    /// </summary>
    private static string ListHostNamesWithLineBreaks(List<HostItem> hosts)
    {
        if (hosts is null || hosts.Count == 0)
        {
            return string.Empty;
        }
        return string.Join(Environment.NewLine, hosts.Select(h => h.HostName));
    }

    /// <summary>
    /// A row passes only if it is a HostItem and meets all three filters; "srv" matches "SRV-01",
    /// because the ordinal ignore-case option decides the comparison regardless of the current
    /// culture.
    /// </summary>
    private bool Filter(object item)
    {
        return item is HostItem host
               && (string.IsNullOrEmpty(FilteredText)
                   || (CultureInfo.CurrentCulture.CompareInfo
                       .IndexOf(host.HostName, FilteredText, CompareOptions.OrdinalIgnoreCase)
                       >= 0))
               && HostHasSelectedStatus(host)
               && HostContainsSelectedComponent(host.Components);
    }

    /// <summary>
    /// With no resolved status every row passes; otherwise the enum values must be equal.
    /// </summary>
    private bool HostHasSelectedStatus(HostItem host)
    {
        if (!_resolvedSelectedStatus.HasValue)
            return true;

        return host.Status == _resolvedSelectedStatus.Value;
    }

    /// <summary>
    /// A case-sensitive substring test on the host's Components text, so a selected name also
    /// matches when it appears inside a longer component name.
    /// </summary>
    private bool HostContainsSelectedComponent(string components)
    {
        if (SelectedComponent == null || SelectedComponent.Data == null)
            return true;

        string selectedComponent = SelectedComponent.Data.ToString()!;
        return components.Contains(selectedComponent, StringComparison.CurrentCulture);
    }

    /// <summary>
    /// Counts the status and component selections that carry Data, giving 0, 1 or 2.
    /// </summary>
    private void UpdateFilterCount()
    {
        int count = 0;
        if (SelectedStatus?.Data != null) count++;
        if (SelectedComponent?.Data != null) count++;
        FilterCount = count;
    }

    #endregion Methods
}
