/*
 * Drives a dialog that applies one action (update, install, uninstall or remove patches) to chosen
 * hosts of a set of components. The constructor picks the first component and builds a filtered,
 * searchable view over its host items, then sets the header and button text from the action. Table
 * selection flows into each host's IsSelected through HostSelectionChangedCommand, and
 * SyncMarkedItemsWithIsSelected pushes IsSelected back into the table after a component switch. A
 * shared suppression flag stops these two directions from feeding each other, and the action
 * button is enabled while any host of any component is selected.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.Common;
using VideoOS.Installation.Manager.Client.MVVM.Views;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Platform.UI.Controls;
using System.Windows.Data;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels
{
    public class ComponentManagementDialogViewModel : ViewModelBase
    {
        ComponentItem _selectedComponentItem;
        bool _isUpdateAction;
        private string _actionButtonText = Properties.Resources.Update;
        private bool _updateButtonEnabled;
        string _searchText = string.Empty;
        /// <summary>
        /// Passed by reference to every Debounce call from SearchText, so all keystrokes share this
        /// one field.
        /// </summary>
        private System.Threading.CancellationTokenSource? _filterCts;

        public string WindowTitle { get; } = MainViewModel.MainWindowTitle;

        public ObservableCollection<VideoOSTableColumnBase> HostsTableColumns { get; set; } =
            new ObservableCollection<VideoOSTableColumnBase>();

        public ComponentManagementDialogViewModel(
            ObservableCollection<ComponentItem> selectedComponents,
            int selectedTabIndex,
            ComponentManagementAction action)
        {
            SelectedComponents = selectedComponents;
            SelectedTabIndex = selectedTabIndex;
            InitializeTableColumns();
            // True only for Update; Install, Uninstall and RemovePatches all give false.
            IsUpdateAction = (action == ComponentManagementAction.Update);
            DialogHeader = GetDialogHeader(action, selectedTabIndex);
            // Requires a non-empty collection, since index 0 throws otherwise.
            SelectedComponentItem = SelectedComponents[0];
            HostItemsView = CollectionViewSource.GetDefaultView(SelectedComponentItem.HostItems);
            HostItemsView.Filter = Filter;
            // Any action not listed falls back to the Update text.
            ActionButtonText = action switch
            {
                ComponentManagementAction.Update => Properties.Resources.Update,
                ComponentManagementAction.Install => Properties.Resources.Install,
                ComponentManagementAction.Uninstall => Properties.Resources.Uninstall,
                ComponentManagementAction.RemovePatches => Properties.Resources.Remove,
                _ => Properties.Resources.Update
            };
            // Computed from IsSelected values the hosts already carry, so hosts selected before
            // the dialog opened enable the button at once.
            UpdateUpdateButtonEnabled();
        }
        public ICollectionView HostItemsView { get; set; }
    
        public ObservableCollection<ComponentItem> SelectedComponents { get; }
        public string DialogHeader { get; }
        public int SelectedTabIndex { get; }
        public bool IsUpdateAction
        {
            get => _isUpdateAction;
            set
            {
                if (_isUpdateAction != value)
                {
                    _isUpdateAction = value;
                    NotifyPropertyChanged(nameof(IsUpdateAction));
                }
            }
        }

        public ComponentItem SelectedComponentItem
        {
            get => _selectedComponentItem;
            set
            {
                // A null value or the current item is ignored, so the view is not rebuilt
                // needlessly.
                if (!ReferenceEquals(_selectedComponentItem, value) && value != null)
                {
                    // While set, OnHostSelectionChanged returns early, so selection events raised
                    // during the swap cannot reset IsSelected on the new component's hosts.
                    _suppressHostSelectionChanged = true;
                    try
                    {
                        _selectedComponentItem = value;
                        // GetDefaultView returns the shared default view of that collection, so
                        // the filter applies to every binding that uses it.
                        HostItemsView = CollectionViewSource.GetDefaultView(_selectedComponentItem.HostItems);
                        HostItemsView.Filter = Filter;
                        NotifyPropertyChanged(nameof(HostItemsView));
                        HostItemsView.Refresh();
                        NotifyPropertyChanged(nameof(SelectedComponentItem));
                    }
                    finally
                    {
                        _suppressHostSelectionChanged = false;
                    }
                }
            }
        }
        public string ActionButtonText
        {
            get => _actionButtonText;
            set
            {
                if (_actionButtonText != value)
                {
                    _actionButtonText = value;
                    NotifyPropertyChanged(nameof(ActionButtonText));
                    // IsDestructiveAction is derived from this text, so both must be raised
                    // together.
                    NotifyPropertyChanged(nameof(IsDestructiveAction));
                }
            }
        }

        public bool UpdateButtonEnabled
        {
            get => _updateButtonEnabled;
            private set
            {
                if (_updateButtonEnabled != value)
                {
                    _updateButtonEnabled = value;
                    NotifyPropertyChanged(nameof(UpdateButtonEnabled));
                }
            }
        }

        /// <summary>
        /// Compares against the localized Uninstall string, so only an Uninstall dialog counts as
        /// destructive.
        /// </summary>
        public bool IsDestructiveAction => ActionButtonText == Properties.Resources.Uninstall;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // No equality check, so even setting the same text schedules another refresh
                // through DebounceDispatcher with a 300 argument.
                _searchText = value;
                NotifyPropertyChanged(nameof(SearchText));
                DebounceDispatcher.Debounce(() => HostItemsView.Refresh(), 300, ref _filterCts);
            }
        }
        public bool Filter(object item)
        {
            if (string.IsNullOrEmpty(SearchText))
                return true;

            if (item is Installation.Manager.Common.HostItem hostItem)
            {
                return hostItem.Address != null
                    && (hostItem.HostName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                        hostItem.Address.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
            }

            // Items that are not HostItem never pass a non-empty search.
            return false;
        }
        
    #region "Command"
    private RelayCommand<object>? _hostSelectionChangedCommand;
    /// <summary>
    /// Shared by the SelectedComponentItem setter and SyncMarkedItemsWithIsSelected, and always
    /// reset in a finally block.
    /// </summary>
    private bool _suppressHostSelectionChanged;

        public RelayCommand<object> HostSelectionChangedCommand
        {
            get
            {
                // Created on first access and then reused.
                return _hostSelectionChangedCommand ?? (_hostSelectionChangedCommand =
                    new RelayCommand<object>(OnHostSelectionChanged));
            }
        }

        private void OnHostSelectionChanged(object? parameter)
        {
            if (_suppressHostSelectionChanged)
                return;

            if (parameter is not VideoOSTable hostsTable)
                return;

            // A null MarkedItems becomes an empty list, which deselects every host of the current
            // component.
            var selectedHosts = hostsTable.MarkedItems?
                .OfType<Installation.Manager.Common.HostItem>()
                .ToList() ?? [];

            // Reset IsSelected on all hosts, then mark only the currently selected ones.
            foreach (var host in SelectedComponentItem?.HostItems ?? Enumerable.Empty<Installation.Manager.Common.HostItem>())
                host.IsSelected = selectedHosts.Contains(host);

            // Rechecks all components, so hosts still selected under another component keep the
            // button enabled.
            UpdateUpdateButtonEnabled();
        }

        private void UpdateUpdateButtonEnabled()
        {
            // For example, with two components where only the second has one selected host, the
            // result is true; with no selected hosts anywhere it is false.
            UpdateButtonEnabled = SelectedComponents.Any(
                component => component.HostItems.Any(host => host.IsSelected));
        }

        public void SyncMarkedItemsWithIsSelected(VideoOSTable hostsTable)
        {
            if (hostsTable == null || SelectedComponentItem == null)
                return;

            _suppressHostSelectionChanged = true;
            try
            {
                // Clear and Add may raise selection changes. Suppression keeps
                // OnHostSelectionChanged from rewriting IsSelected from a half-filled table.
                hostsTable.MarkedItems.Clear();
                foreach (var host in SelectedComponentItem.HostItems.Where(h => h.IsSelected))
                    hostsTable.MarkedItems.Add(host);
            }
            finally
            {
                _suppressHostSelectionChanged = false;
            }
        }

        private RelayCommand<object>? _componentSelectionChangedCommand;
        /// <summary>
        /// Invoked with the hosts table to restore its marks from IsSelected after the component
        /// changes.
        /// </summary>
        public RelayCommand<object> ComponentSelectionChangedCommand =>
            _componentSelectionChangedCommand ?? (_componentSelectionChangedCommand = new RelayCommand<object>(param =>
            {
                if (param is not VideoOSTable hostsTable) return;
                SyncMarkedItemsWithIsSelected(hostsTable);
            }));
    #endregion

        /// <summary>
        /// The HostName and Address property names match what Filter searches. Those two columns
        /// share the search cell template, and only the host column is sortable.
        /// </summary>
        private void InitializeTableColumns()
        {
            HostsTableColumns = new ObservableCollection<VideoOSTableColumnBase>
            {
                new VideoOSTableMarkColumn(),
                new VideoOSTableTemplateColumn
                {
                    Header = Properties.Resources.Host,
                    ItemDataPropertyName = "HostName",
                    CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("SearchTextBlockCellTemplate_ParentWindow"),
                    Width = System.Windows.Controls.DataGridLength.Auto,
                    IsSortable = true
                },
                new VideoOSTableTemplateColumn
                {
                    Header = Properties.Resources.IPAddress,
                    ItemDataPropertyName = "Address",
                    CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("SearchTextBlockCellTemplate_ParentWindow"),
                    Width = System.Windows.Controls.DataGridLength.Auto
                },
                new VideoOSTableTemplateColumn
                {
                    Header = Properties.Resources.Status,
                    ItemDataPropertyName = "AvailabilityStatus",
                    CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("HostAvailabilityStatusCellTemplate"),
                    Width = System.Windows.Controls.DataGridLength.Auto
                }
            };
        }

        /// <summary>
        /// For Update, tab 0 gives ApplyPatches and any other tab gives ApplyUpdates. Unlisted
        /// actions fall back to ApplyPatches.
        /// </summary>
        private static string GetDialogHeader(ComponentManagementAction action, int selectedTabIndex)
        {
            return action switch
            {
                ComponentManagementAction.Update =>
                    selectedTabIndex == 0 ? Properties.Resources.ApplyPatches : Properties.Resources.ApplyUpdates,
                ComponentManagementAction.RemovePatches => Properties.Resources.RemovePatchesFromHosts,
                ComponentManagementAction.Uninstall => Properties.Resources.UninstallComponentFromHosts,
                ComponentManagementAction.Install => Properties.Resources.Install,
                _ => Properties.Resources.ApplyPatches
            };
        }
    }
}
