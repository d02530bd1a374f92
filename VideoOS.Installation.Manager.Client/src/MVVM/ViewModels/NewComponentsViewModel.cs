/*
 * Drives a two-step flow for installing a new component: the user radio-picks one component from
 * the static NewComponents list, then marks hosts for it in a hosts table and installs.
 * ContinueCommand copies the radio choice into SelectedComponentItem, which rebuilds the filtered
 * HostItemsView, and then switches IsOnHostsStep. Mark changes in the table flow through the
 * commands into each HostItem's IsSelected flag and InstallButtonEnabled. A suppression flag stops
 * table events caused by the view model's own mark rewrites from feeding back. After a successful
 * install, the installed hosts are removed, the component is dropped once it has no hosts left,
 * and the flow hands back to ComponentsViewModel.
 */
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.Views;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Platform.UI.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using HostItem = VideoOS.Installation.Manager.Common.HostItem;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels
{
    public class NewComponentsViewModel : ComponentsTabViewModelBase
    {
        /// <summary>
        /// Static, so every instance and the static RemoveDeletedHosts/RemoveDeletedPackage helpers
        /// work on the same collection; ClearTableItems empties it for all of them.
        /// </summary>
        public static ObservableCollection<ComponentItem> NewComponents { get; set; } = new ObservableCollection<ComponentItem>();

        private bool _isOnHostsStep;

        /// <summary>
        /// <c>true</c> while the parent view should show the hosts table for a selected components;
        /// standard components table is shown while this is <c>false</c>.
        /// </summary>
        public bool IsOnHostsStep
        {
            get => _isOnHostsStep;
            set
            {
                if (_isOnHostsStep != value)
                {
                    _isOnHostsStep = value;
                    NotifyPropertyChanged(nameof(IsOnHostsStep));
                    // IsOnComponentsStep is derived from this flag, so bindings to it must be told
                    // too.
                    NotifyPropertyChanged(nameof(IsOnComponentsStep));
                }
            }
        }

        public bool IsOnComponentsStep => !IsOnHostsStep;

        private ComponentItem _radioSelectedComponent;

        /// <summary>
        /// Radio-selected component while on the components step.
        /// </summary>
        public ComponentItem RadioSelectedComponent
        {
            get => _radioSelectedComponent;
            set
            {
                if (!Equals(_radioSelectedComponent, value))
                {
                    _radioSelectedComponent = value;
                    NotifyPropertyChanged(nameof(RadioSelectedComponent));
                    // ContinueButtonEnabled is derived from this selection and would otherwise go
                    // stale.
                    NotifyPropertyChanged(nameof(ContinueButtonEnabled));
                }
            }
        }

        public bool ContinueButtonEnabled => RadioSelectedComponent != null;

        private ObservableCollection<ComponentItem> _selectedComponents = new ObservableCollection<ComponentItem>();

        public ObservableCollection<ComponentItem> SelectedComponents
        {
            get => _selectedComponents;
            set
            {
                _selectedComponents = value;
                NotifyPropertyChanged(nameof(SelectedComponents));
            }
        }

        public ICollectionView HostItemsView { get; set; }

        public IReadOnlyList<HostItem> SelectedHosts
            => SelectedComponentItem?.HostItems.Where(h => h.IsSelected).ToList() ?? new List<HostItem>();

        /// <summary>
        /// Raised while the view model itself changes the selected component or rewrites the
        /// table's marks, so OnHostSelectionChanged ignores the events those changes fire instead
        /// of overwriting IsSelected from a half-updated mark set.
        /// </summary>
        private bool _suppressHostSelectionChanged;

        private ComponentItem _selectedComponentItem;

        /// <summary>
        /// Component whose hosts are shown in the hosts table. Only meaningful while <see cref="IsOnHostsStep"/> is <c>true</c>.
        /// </summary>
        public ComponentItem SelectedComponentItem
        {
            get => _selectedComponentItem;
            set
            {
                if (!Equals(value, _selectedComponentItem))
                {
                    // Set before the swap; the finally block clears it even if building the view
                    // throws.
                    _suppressHostSelectionChanged = true;
                    try
                    {
                        _selectedComponentItem = value;
                        _selectedComponentItem?.UpdateHostsSelection();
                        // When value is null there is no source, and the null check below skips
                        // the filter setup; both notifications still fire so the table rebinds.
                        HostItemsView = CollectionViewSource.GetDefaultView(_selectedComponentItem?.HostItems);
                        if (HostItemsView != null)
                        {
                            // Hosts are filtered by SearchText through Filter; Refresh applies it
                            // at once to the new view.
                            HostItemsView.Filter = Filter;
                            HostItemsView.Refresh();
                        }

                        NotifyPropertyChanged(nameof(HostItemsView));
                        NotifyPropertyChanged(nameof(SelectedComponentItem));
                    }
                    finally
                    {
                        _suppressHostSelectionChanged = false;
                    }
                }
            }
        }

        private bool _installButtonEnabled;

        /// <summary>
        /// <c>true</c> when at least one host is selected; drives the view's Install button enabled state.
        /// </summary>
        public bool InstallButtonEnabled
        {
            get => _installButtonEnabled;
            private set
            {
                if (_installButtonEnabled != value)
                {
                    _installButtonEnabled = value;
                    NotifyPropertyChanged(nameof(InstallButtonEnabled));
                }
            }
        }

        private RelayCommand<object> _closeCommand;
        public RelayCommand<object> CloseCommand
        {
            get
            {
                return _closeCommand ?? (_closeCommand = new RelayCommand<object>(_ =>
                {
                    CommonConfirmDialog confirmationDialog = new CommonConfirmDialog(Application.Current.MainWindow,
                        MainViewModel.MainWindowTitle,
                        Resources.CloseInstallationFlow, Resources.HostSelectionLost,
                        Resources.ConfirmCloseInstallationFlow,
                        Resources.Cancel, Resources.CloseFlow, false, false);
                    // Short-circuits, so the confirmation dialog is only shown when hosts are
                    // selected; closing proceeds only if the user confirms or nothing would be
                    // lost.
                    if (SelectedHosts.Count == 0 || confirmationDialog.ShowDialog().Value)
                    {
                        ComponentsViewModel.ShowComponentUpdates = true;
                    }
                }));
            }
        }

        public NewComponentsViewModel(ComponentsViewModel componentsVm) : base(componentsVm)
        {
        }

        public NewComponentsViewModel() : this(null)
        {
        }

        public static VideoOSIconSourceBase CloseIcon
        {
            get
            {
                // Each read creates a new bitmap source from the packed application resource.
                return new VideoOSIconBitmapSource()
                {
                    BitmapSource = new BitmapImage(new
                        Uri("pack://application:,,,/Resources/Icons/close_icon.png",
                            UriKind.Absolute))
                };
            }
        }

        private RelayCommand<object> _componentSelectionChangedCommand;
        public RelayCommand<object> ComponentSelectionChangedCommand
        {
            get
            {
                return _componentSelectionChangedCommand ??
                       (_componentSelectionChangedCommand = new RelayCommand<object>(param =>
                       {
                           // Despite its name, this pushes the hosts' IsSelected flags into the
                           // table's marks, which is the opposite direction from
                           // HostSelectionChangedCommand.
                           if (param is VideoOSTable table)
                           {
                               SyncMarkedItemsWithIsSelected(table);
                           }
                       }));
            }
        }

        private RelayCommand<object> _hostSelectionChangedCommand;
        public RelayCommand<object> HostSelectionChangedCommand => _hostSelectionChangedCommand ??
                                                                   (_hostSelectionChangedCommand =
                                                                       new RelayCommand<object>(OnHostSelectionChanged));

        private RelayCommand<object> _installButtonCommand;

        public RelayCommand<object> InstallButtonCommand => _installButtonCommand ??
                                                            (_installButtonCommand =
                                                                new RelayCommand<object>(InstallComponent));

        private RelayCommand<object> _continueCommand;

        public RelayCommand<object> ContinueCommand => _continueCommand ??
                                                       (_continueCommand = new RelayCommand<object>(_ =>
                                                       {
                                                           // Does nothing without a radio choice, which matches
                                                           // ContinueButtonEnabled.
                                                           if (RadioSelectedComponent != null)
                                                           {
                                                               // SelectedComponentItem is set first so
                                                               // HostItemsView is built before the view switches to
                                                               // the hosts step at the end.
                                                               SelectedComponentItem = RadioSelectedComponent;
                                                               SelectedComponents = new ObservableCollection<ComponentItem> { RadioSelectedComponent };
                                                               IsOnHostsStep = true;
                                                           }
                                                       }));

        private async void InstallComponent(object o)
        {
            // Awaited inside an async void handler, so an exception from the install is not
            // returned to the command caller.
            var install = await ComponentsViewModel.InstallUpdatesWithPrerequisitesAsync(SelectedComponentItem);

            if (install)
            {
                // On success the installed hosts leave the table, the flow closes, and the status
                // tab at index 1 is selected.
                RemoveSelectedHosts();
                ComponentsViewModel.ShowComponentUpdates = true;
                ComponentsViewModel.SelectedComponentStatusTab = ComponentsViewModel.ComponentStatusTabItems[1];
            }
            else
            {
                // On failure the chosen component is cleared, which also empties the hosts view.
                SelectedComponentItem = null;
            }
        }

        private void RemoveSelectedHosts()
        {
            if (SelectedComponentItem == null) return;

            // ToList snapshots the selected hosts so RemoveHost can change HostItems while the
            // loop runs.
            foreach (var host in SelectedComponentItem.HostItems.Where(h => h.IsSelected).ToList())
            {
                SelectedComponentItem.RemoveHost(host.Id);
            }

            // If no hosts remain, remove the component.
            if (SelectedComponentItem.HostItems.Count == 0)
            {
                var componentToRemove = SelectedComponentItem;
                NewComponents.Remove(componentToRemove);
                // The table is pointed at an empty view so the removed component's hosts are no
                // longer shown.
                HostItemsView = CollectionViewSource.GetDefaultView(new List<HostItem>());
                NotifyPropertyChanged(nameof(HostItemsView));
                HostItemsView.Refresh();
            }
        }

        private void OnHostSelectionChanged(object parameter)
        {
            // Events raised by this class's own mark rewrites are ignored here.
            if (_suppressHostSelectionChanged)
                return;

            if (parameter is not VideoOSTable table)
                return;

            // A null MarkedItems counts as nothing marked, so every host is deselected.
            var markedHosts = table.MarkedItems?.OfType<HostItem>().ToList()
                              ?? new List<HostItem>();

            var allHosts = SelectedComponentItem?.HostItems
                           ?? Enumerable.Empty<HostItem>();

            // Every host of the component is rewritten; for example, with hosts A, B and C and
            // marks on A and C, A and C become selected and B is cleared.
            foreach (var host in allHosts)
            {
                host.IsSelected = markedHosts.Contains(host);
            }

            UpdateInstallButtonEnabled();
        }

        private void UpdateInstallButtonEnabled()
        {
            // Comparing with true turns the null from a missing component into false.
            InstallButtonEnabled = SelectedComponentItem?.HostItems.Any(host => host.IsSelected) == true;
        }

        /// <summary>
        /// Syncs the table's IsMarked state to IsSelected on HostItems.
        /// Call on table load to ensure correct initial selection state.
        /// Also called on every table selection change so <see cref="InstallButtonEnabled"/> stays current.
        /// </summary>
        public void SyncMarkedItemsWithIsSelected(VideoOSTable hostsTable)
        {
            // Returns before raising the flag, so an early exit leaves suppression untouched.
            if (hostsTable == null || SelectedComponentItem == null) return;

            _suppressHostSelectionChanged = true;
            try
            {
                // Clearing and re-adding marks would fire selection events that deselect hosts;
                // the flag set above makes OnHostSelectionChanged ignore them.
                hostsTable.MarkedItems.Clear();
                foreach (var host in SelectedComponentItem.HostItems.Where(h => h.IsSelected))
                {
                    hostsTable.MarkedItems.Add(host);
                }
            }
            finally
            {
                // Runs in finally so the button state is recomputed even if changing the marks
                // throws.
                UpdateInstallButtonEnabled();
                _suppressHostSelectionChanged = false;
            }
        }


        public override void CheckToAddVersions(ComponentItem item)
        {
        }

        public override bool Filter(object item)
        {
            // An empty search lets every item through, including items that are not hosts.
            if (string.IsNullOrEmpty(SearchText)) return true;

            if (item is not HostItem host) return false;

            return host.Address != null &&
                   (host.HostName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    host.Address.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        public ObservableCollection<VideoOSTableColumnBase> HostsTableColumns { get; set; } = new();

        public override void InitializeTableColumns()
        {
            // The mark column is what fills the table's MarkedItems, which the selection commands
            // read; the host and address cells share the search-highlighting template.
            var columns = new ObservableCollection<VideoOSTableColumnBase>
            {
                new VideoOSTableMarkColumn(),
                new VideoOSTableTemplateColumn
                {
                    Header = Resources.Host,
                    ItemDataPropertyName = nameof(HostItem.HostName),
                    CellTemplate =
                        (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("SearchTextBlockCellTemplate"),
                    Width = new DataGridLength(1.5, DataGridLengthUnitType.Star),
                    IsSortable = true
                },
                new VideoOSTableTemplateColumn
                {
                    Header = Resources.IPAddress,
                    ItemDataPropertyName = nameof(HostItem.Address),
                    CellTemplate =
                        (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("SearchTextBlockCellTemplate")
                },
                new VideoOSTableTemplateColumn
                {
                    Header = Resources.Status,
                    ItemDataPropertyName = nameof(HostItem.AvailabilityStatus),
                    CellTemplate =
                        (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("HostAvailabilityStatusCellTemplate")
                }
            };

            HostsTableColumns = columns;
        }

        public override void ClearTableItems()
        {
            NewComponents.Clear();
        }

        public override void RefreshCollectionViews()
        {
            // HostItemsView stays null until a component has been selected.
            HostItemsView?.Refresh();
        }

        public override void SelectComponent(ComponentItem component)
        {
            SelectComponent(NewComponents, component);
        }

        public override void SetFilters()
        {
        }

        /// <summary>
        /// Keeps the user's place across a refresh that may replace the component instances: the
        /// earlier radio choice is found again by ComponentName.
        /// </summary>
        internal void UpdateComponents(List<ComponentItem> items)
        {
            var previousRadioSelection = RadioSelectedComponent;
            var stepIsHosts = IsOnHostsStep;

            UpdateComponents(NewComponents, items, ProductState.NewProduct);

            var matched = previousRadioSelection != null
                ? NewComponents.FirstOrDefault(c => c.ComponentName == previousRadioSelection.ComponentName)
                : null;

            if (matched != null)
            {
                // For example, if the user was on the hosts step for a component and a refreshed
                // item with the same name exists, it is reselected and the hosts step is kept.
                RadioSelectedComponent = matched;
                SelectedComponentItem = matched;
                IsOnHostsStep = stepIsHosts;
            }
            else
            {
                // With no match, the first component backs the hosts view, the radio choice is
                // cleared and the flow returns to the components step.
                SelectedComponentItem = NewComponents == null || NewComponents.Count == 0
                    ? null
                    : NewComponents[0];
                RadioSelectedComponent = null;
                IsOnHostsStep = false;
            }

            // Recomputed because the hosts' IsSelected flags may have changed during the refresh.
            UpdateInstallButtonEnabled();
        }

        internal static void RemoveDeletedHosts(string[] hostIds)
        {
            // Applies the base removal to the shared static list, so no instance is needed.
            RemoveDeletedHosts(NewComponents, hostIds);
        }

        internal static void RemoveDeletedPackage(string packageName, ProductComponentType componentType)
        {
            RemoveDeletedPackage(NewComponents, packageName, componentType);
        }
    }
}
