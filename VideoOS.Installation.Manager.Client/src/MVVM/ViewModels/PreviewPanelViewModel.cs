/*
 * Drives a preview panel that shows the hosts of the component selected on one of three sources
 * (available patches, available versions, up to date), and starts update, uninstall, patch-removal
 * and release-notes actions for that component. The constructor that takes a ComponentsViewModel
 * builds the hosts table columns and listens to PropertyChanged on whichever of its two child view
 * models exist. When they report a new selection, or the selected ComponentItem reports new hosts,
 * UpdateAllBindings re-raises the host collections and the three table flags. SpinnerItems holds
 * one placeholder while the selected component is updating and is empty otherwise. Update and
 * removal show the main overlay and a modal dialog, run the work once it is confirmed, and then
 * clear the host selection and the overlay in a finally block.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.Views;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.Common;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels;

/// <summary>
/// View model for the PreviewPanel
/// </summary>
public class PreviewPanelViewModel : ViewModelBase
{
    /// <summary>
    /// Source of the panel content
    /// </summary>
    private PreviewPanelSource _source = PreviewPanelSource.AvailablePatches;
    /// <summary>
    /// Only a real change stores the value and raises notifications. The three Show...Table flags
    /// are computed from Source, so UpdateTableVisibility re-raises them; because each flag
    /// compares Source with a different value, at most one of them is true.
    /// </summary>
    public PreviewPanelSource Source
    {
        get => _source;
        set
        {
            if (_source != value)
            {
                _source = value;
                NotifyPropertyChanged(nameof(Source));
                UpdateTableVisibility();
            }
        }
    }
    
    /// <summary>
    /// Null only when the parameterless constructor is used. The host collection properties reach
    /// their data through it with ?., so they then yield null.
    /// </summary>
    private readonly ComponentsViewModel? _componentsVM;
    
    /// <summary>
    /// Holds zero or one placeholder object. UpdateSpinnerItems and the IsSelectedComponentUpdating
    /// setter keep one item while updating and none otherwise.
    /// </summary>
    public ObservableCollection<object> SpinnerItems { get; } = new();
    
    /// <summary>
    /// Replaced as a whole by InitializeTableColumns, which the second constructor calls. The
    /// setter raises no change notification.
    /// </summary>
    public ObservableCollection<VideoOSTableColumnBase> HostsTableColumns { get; set; } = [];

    /// <summary>
    /// Empty constructor needed for VideoOSPreviewPane
    /// </summary>
    public PreviewPanelViewModel()
    {
        // Leaves the column list empty and subscribes to nothing.
        _componentsVM = null;
    }

    public PreviewPanelViewModel(ComponentsViewModel componentsVM, PreviewPanelSource source = PreviewPanelSource.AvailablePatches)
    {
        _componentsVM = componentsVM;
        _source = source;
        
        // InitializeTableColumns looks up cell templates by key, so the shared resource holder
        // must already hold them at construction time.
        InitializeTableColumns();
        SubscribeToViewModelChanges();
    }

    
    // Hosts data for different sources
    public ObservableCollection<HostItem>? AvailablePatchesHostItems => 
        _componentsVM?.AvailableUpdatesViewModel?.SelectedPatchComponent?.HostItems;

    /// <summary>
    /// Like the patches collection above, these properties read the child view model's current
    /// selection on every access and keep no copy. Listeners learn of a new selection only through
    /// UpdateAllBindings.
    /// </summary>
    public ObservableCollection<HostItem>? AvailableVersionsHostItems =>
        _componentsVM?.AvailableUpdatesViewModel?.SelectedVersionComponent?.HostItems;
    
    public ObservableCollection<HostItem>? UpToDateHostItems =>
        _componentsVM?.UpToDateComponentsViewModel?.SelectedComponent?.HostItems;

    
    // Visibility properties for different component types
    public bool ShowAvailablePatchesTable => 
        Source == PreviewPanelSource.AvailablePatches && HasSelectedComponent;
    
    public bool ShowAvailableVersionsTable =>
        Source == PreviewPanelSource.AvailableVersions && HasSelectedComponent;
    
    public bool ShowUpToDateTable => 
        Source == PreviewPanelSource.UpToDate && HasSelectedComponent;

    // Method to trigger visibility updates
    private void UpdateTableVisibility()
    {
        // Trigger all visibility properties to re-evaluate
        NotifyPropertyChanged(nameof(ShowAvailablePatchesTable));
        NotifyPropertyChanged(nameof(ShowAvailableVersionsTable));
        NotifyPropertyChanged(nameof(ShowUpToDateTable));
    }
    
    private ComponentItem? _selectedComponent = null;

    public ComponentItem? SelectedComponent
    {
        get => _selectedComponent;
        set
        {
            // Assigning the same reference exits without notifications, which also keeps the
            // PropertyChanged handler from being attached twice.
            if (_selectedComponent == value)
                return;

            // Detaching from the old item before the swap stops a previously selected component
            // from still pushing IsUpdating and HostItems changes into this panel.
            if (_selectedComponent != null)
                _selectedComponent.PropertyChanged -= SelectedComponent_PropertyChanged;
            
            _selectedComponent = value;
            
            if (_selectedComponent != null)
                _selectedComponent.PropertyChanged += SelectedComponent_PropertyChanged;
            
            // HasLatestVersion and IsSelectedComponentUpdating are computed from
            // SelectedComponent, so they are raised together with it.
            NotifyPropertyChanged(nameof(SelectedComponent));
            NotifyPropertyChanged(nameof(HasSelectedComponent));
            NotifyPropertyChanged(nameof(HasLatestVersion));
            NotifyPropertyChanged(nameof(IsSelectedComponentUpdating));
            
            // Update all bindings when component changes
            UpdateAllBindings();
            // Brings SpinnerItems in line with the new item; for example, switching from an
            // updating component to one that is not updating clears the placeholder.
            UpdateSpinnerItems();
        }
    }
    
    /// <summary>
    /// Called on a local selection change, on a selection change in a child view model, and when
    /// the selected item's HostItems is replaced.
    /// </summary>
    private void UpdateAllBindings()
    {
        NotifyPropertyChanged(nameof(AvailablePatchesHostItems));
        NotifyPropertyChanged(nameof(AvailableVersionsHostItems));
        NotifyPropertyChanged(nameof(UpToDateHostItems));
        UpdateTableVisibility();
    }
    
    /// <summary>
    /// Each child view model is checked on its own, and only those present at call time get the
    /// handler. A second call attaches it again, so each change would then be handled twice.
    /// </summary>
    public void SubscribeToViewModelChanges()
    {
        if (_componentsVM.AvailableUpdatesViewModel != null)
        {
            _componentsVM.AvailableUpdatesViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    
        if (_componentsVM.UpToDateComponentsViewModel != null)
        {
            _componentsVM.UpToDateComponentsViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }
    
    /// <summary>
    /// Removes one attachment per child view model. After that, the child view models no longer
    /// reach this panel through the handler.
    /// </summary>
    public void UnsubscribeFromViewModelChanges()
    {
        if (_componentsVM.AvailableUpdatesViewModel != null)
        {
            _componentsVM.AvailableUpdatesViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
    
        if (_componentsVM.UpToDateComponentsViewModel != null)
        {
            _componentsVM.UpToDateComponentsViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Matching is by property name only, since nameof yields the bare member name. A change
        // named SelectedComponent from either child view model therefore triggers a refresh, as do
        // SelectedPatchComponent and SelectedVersionComponent.
        if (e.PropertyName == nameof(AvailableUpdatesViewModel.SelectedPatchComponent) ||
            e.PropertyName == nameof(AvailableUpdatesViewModel.SelectedVersionComponent) ||
            e.PropertyName == nameof(UpToDateComponentsViewModel.SelectedComponent))
        {
            UpdateAllBindings();
        }
    }
    
    private void SelectedComponent_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An IsUpdating change touches only the updating flag and the spinner, while a replaced
        // HostItems refreshes the host collections and table flags. Other property names are
        // ignored.
        if (e.PropertyName == nameof(ComponentItem.IsUpdating))
        {
            NotifyPropertyChanged(nameof(IsSelectedComponentUpdating));
            UpdateSpinnerItems();
        }
        else if (e.PropertyName == nameof(ComponentItem.HostItems))
        {
            UpdateAllBindings();
        }
    }

    private void UpdateSpinnerItems()
    {
        if (IsSelectedComponentUpdating)
        {
            // The Count check caps the collection at one placeholder, so repeated IsUpdating
            // notifications do not pile up items.
            if (SpinnerItems.Count == 0)
            {
                SpinnerItems.Add(new object());
            }
        }
        else
        {
            SpinnerItems.Clear();
        }
    }
    
    /// <summary>
    /// Gets a value indicating whether the selected component has a newer version available.
    /// </summary>
    public bool HasLatestVersion
    {
        get
        {
            if (SelectedComponent == null)
                return false;
            // Equal versions give false. This value is re-raised only when SelectedComponent
            // changes, not when the item's own versions change.
            return SelectedComponent.LatestVersion > SelectedComponent.CurrentVersion;
        }
    }

    private RelayCommand<object>? _updateComponentCommand = null;

    public RelayCommand<object>? UpdateComponentCommand
    {
        get
        {
            // Created on first read and cached, so every binding gets the same command instance.
            return _updateComponentCommand ?? (_updateComponentCommand = new RelayCommand<object>(async _ =>
            {
                await UpdateSelectedComponent();
            }));
        }
    }

    private async Task UpdateSelectedComponent()
    {
        try
        {
            // The overlay goes up before the dialog and comes down in finally, so a cancelled
            // dialog or a failed install still removes it.
            _componentsVM.MainViewModel.IsDialogOverlayShown = true;
            
            // Host selection is set on the component before it is handed to the dialog, and
            // ClearHostSelection in finally resets it however this method ends.
            SelectedComponent!.UpdateHostsSelection();
            var viewModel = new ComponentManagementDialogViewModel(
                new ObservableCollection<ComponentItem>{SelectedComponent},
                selectedTabIndex: 0,
                action: ComponentManagementAction.Update);
            var dialog = new ComponentManagementDialog(viewModel);
            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, and both null and false count as a cancel.
            if (result != true)
                return; // Operation cancelled
            
            // The item to install comes from the dialog's view model, not from SelectedComponent.
            await ComponentsViewModel.InstallUpdatesWithPrerequisitesAsync(viewModel.SelectedComponentItem!);
            
            // The available-updates selection is cleared only after a confirmed install; a cancel
            // returns above and leaves it as it was.
            _componentsVM.AvailableUpdatesViewModel!.ClearSelection();
        }
        finally
        {
            // The ?. handles the case where SelectedComponent has become null by the time this
            // runs.
            SelectedComponent?.ClearHostSelection();
            _componentsVM.MainViewModel.IsDialogOverlayShown = false;
        }
    }
    
    /// <summary>
    /// Gets a value indicating whether a component is currently selected.
    /// </summary>
    public bool HasSelectedComponent => SelectedComponent != null;
    
    /// <summary>
    /// Gets a value indicating whether the currently selected component is being updated.
    /// </summary>
    public bool IsSelectedComponentUpdating
    {
        get
        {
            if (SelectedComponent == null)
                return false;
            
            return SelectedComponent.IsUpdating;
        }
        // Writing changes SpinnerItems directly and raises the notification, but it does not
        // change the component's IsUpdating. The next read therefore still returns the component's
        // own value.
        set
        {
            if (value)
            {
                if (SpinnerItems.Count == 0)
                {
                    SpinnerItems.Add(new object());
                }
            }
            else
            {
                SpinnerItems.Clear();
            }

            NotifyPropertyChanged(nameof(IsSelectedComponentUpdating));
        }
    }
    
    /// <summary>
    /// Static, and it builds a new icon source on each read.
    /// </summary>
    public static VideoOSIconSourceBase RemovePatchesIcon => new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.UpdateExclude};
    
    /// <summary>
    /// Builds a sortable host-name column and an auto-width, right-aligned status column.
    /// FindResource throws if either template key is missing.
    /// </summary>
    public void InitializeTableColumns()
    {
        HostsTableColumns =
        [
            new VideoOSTableTemplateColumn()
            {
                Header = Resources.Host,
                ItemDataPropertyName = "HostName",
                IsSortable = true,
                CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("PreviewPanelCellTemplate")
            },

            new VideoOSTableTemplateColumn()
            {
                Header = Resources.Status,
                ItemDataPropertyName = "Status",
                Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
                HorizontalAlignment = HorizontalAlignment.Right,
                CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("HostStatusCellTemplateWithoutUpdatesAvailableSmall")
            }
        ];
    }
    
    private RelayCommand<object>? _uninstallComponentCommand = null;
    public RelayCommand<object>? UninstallComponentCommand
    {
        get
        {
            // Uninstall and patch removal share RemoveSelectedComponent and differ only in the
            // action passed to the dialog.
            return _uninstallComponentCommand ?? (_uninstallComponentCommand = new RelayCommand<object>(async param =>
            {
                await RemoveSelectedComponent(ComponentManagementAction.Uninstall);
            }));
        }
    }
    
    private RelayCommand<object>? _removePatchesCommand = null;
    public RelayCommand<object>? RemovePatchesCommand
    {
        get
        {
            return _removePatchesCommand ?? (_removePatchesCommand = new RelayCommand<object>(async param =>
            {
                await RemoveSelectedComponent(ComponentManagementAction.RemovePatches);
            }));
        }
    }
    
    /// <summary>
    /// Follows the same overlay, host-selection and dialog flow as UpdateSelectedComponent. For
    /// either action, the confirmed item goes to UninstallComponentBulk, and no list selection is
    /// cleared afterwards.
    /// </summary>
    private async Task RemoveSelectedComponent(ComponentManagementAction action)
    {
        try
        {
            _componentsVM.MainViewModel.IsDialogOverlayShown = true;
            
            SelectedComponent!.UpdateHostsSelection();
            var viewModel = new ComponentManagementDialogViewModel(
                new ObservableCollection<ComponentItem>{SelectedComponent},
                selectedTabIndex: 0,
                action: action);
            var dialog = new ComponentManagementDialog(viewModel);
            var result = dialog.ShowDialog();
            if (result != true)
                return; // Operation cancelled
            
            await ComponentsViewModel.UninstallComponentBulk(viewModel.SelectedComponentItem!);
        }
        finally
        {
            SelectedComponent?.ClearHostSelection();
            _componentsVM.MainViewModel.IsDialogOverlayShown = false;
        }
    }
    
    private RelayCommand<object>? _openReleaseNotesCommand = null;
    public RelayCommand<object> OpenReleaseNotesCommand
    {
        get
        {
            return _openReleaseNotesCommand ?? (_openReleaseNotesCommand = new RelayCommand<object>(async param =>
            {
                await OpenReleaseNotes();
            }));
        }
    }
    
    private async Task OpenReleaseNotes()
    {
        // Captured in a local so the later await cannot see a different selection.
        var component = SelectedComponent;
        if (component == null)
        {
            App.Logger.LogError("No component to uninstall.");
            return;
        }

        // Find latest version & matching package/version metadata
        var latestVersion = component.LatestVersion;
        // Fetches the package list from the local service on every call; nothing is cached here.
        var packages = await MainViewModel.LocalService!.GetLatestPackages();

        // Picks the first package whose component type matches, whose version equals the
        // component's latest version, and whose release notes are non-empty. If only an older
        // version's package carries notes, nothing matches and the error below is logged.
        var package = packages
            .FirstOrDefault(p => p.ComponentType == component.ComponentType &&
                                 p.Version == latestVersion &&
                                 !string.IsNullOrEmpty(p.ReleaseNotes));

        if (package == null)
        {
            App.Logger.LogError("No package for component type '{componentType}' with release notes URL found for {name} version {version}.",component.ComponentType,component.ComponentName,component.LatestVersion);
            return;
        }

        // Open the URL in the default browser
        var psi = new ProcessStartInfo
        {
            FileName = package.ReleaseNotes,
            UseShellExecute = true
        };
        // With UseShellExecute set to true, the ReleaseNotes string goes to the shell, which opens
        // it with the default handler for its kind, such as a browser for a web address.
        Process.Start(psi);
    }
}
