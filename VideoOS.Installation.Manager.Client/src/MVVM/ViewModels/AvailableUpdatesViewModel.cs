/*
 * Keeps the Patches and Versions tabs of the available-updates table in step with each other: two
 * static item collections, each with a filterable default view, plus filter drop-downs rebuilt
 * from whichever tab is visible. Changing SelectedTab saves the outgoing tab's filter choices as
 * strings, rebuilds the drop-downs from the incoming tab's items, then restores that tab's saved
 * choices by matching strings. Filter combines free text with the component type, installed
 * version and latest version drop-downs, and setting a drop-down refreshes both views. Marked
 * table rows become SelectedComponents, which UpdateCommand hands to a confirmation dialog and
 * then to the install call on ComponentsViewModel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.Controls.Tabs;
using VideoOS.Installation.Manager.Client.MVVM.Views;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels
{
    /// <summary>
    /// The AvailableUpdatesViewModel class is used in ComponentsView to show AvailableUpdates tab with SegmentedTab.
    /// It is inherited from ComponentsTabViewModelBase.
    /// </summary>
    public class AvailableUpdatesViewModel : ComponentsTabViewModelBase
    {
        //Members
        /// <summary>All versions available for installation</summary>
        public static ObservableCollection<ComponentItem> AvailableVersions { get; set; } = new ObservableCollection<ComponentItem>();

        /// <summary>All Patches available for installation</summary>
        public static ObservableCollection<ComponentItem> AvailablePatches { get; set; } = new ObservableCollection<ComponentItem>();

        /// <summary>
        /// Used only to show and hide the dialog overlay around UpdateCommand.
        /// </summary>
        private readonly MainViewModel _mainVM;

        /// <summary>
        /// Saved filter choices for the Patches tab, stored as the string form of each drop-down
        /// item's Data so they can be matched again after the drop-down items are rebuilt as new
        /// objects; null means no filter was chosen.
        /// </summary>
        private string _patchesSelectedComponentTypeKey;
        private string _patchesSelectedInstalledVersionKey;
        private string _patchesSelectedLatestVersionKey;

        /// <summary>
        /// Saved filter choices for the Versions tab, with the same string-key and null rules as
        /// the patch keys above.
        /// </summary>
        private string _versionsSelectedComponentTypeKey;
        private string _versionsSelectedInstalledVersionKey;
        private string _versionsSelectedLatestVersionKey;

        //Properties
        /// <summary>Properties for segmented tab control in Available updates tab</summary>
        public ObservableCollection<SegmentedTabItem> TabItems { get; } = new ObservableCollection<SegmentedTabItem> {
                new SegmentedTabItem
                {
                    // Order matters: index 0 is Patches and index 1 is Versions, and
                    // SelectedTabIndex, UpdateBadgeVisibility, SelectComponent and the per-tab
                    // filter keys all depend on it.
                    Header = Properties.Resources.Patches,
                    IsBadgeVisible = false
                },
                new SegmentedTabItem
                {
                    Header = Properties.Resources.Versions,
                    IsBadgeVisible = false
                }
            };

        /// <summary>
        /// Null only until the constructor assigns the first tab; the SelectedTab setter uses null
        /// to skip saving filters on that first assignment.
        /// </summary>
        private SegmentedTabItem _selectedTab;

        /// <summary>List to list selected components, when you choose the components from available updates datagrid.</summary>
        public ObservableCollection<ComponentItem> SelectedComponents { get; set; } = new ObservableCollection<ComponentItem>();

        /// <summary>List of items for latest version drop down menu</summary>
        public ObservableCollection<VideoOSDropDownItem> LatestVersionDropDownMenuItems { get; set; } = new ObservableCollection<VideoOSDropDownItem>();

        /// <summary>
        /// A null value, or an item whose Data is null, means no latest-version filter;
        /// UpdateFilterCount counts only a non-null Data.
        /// </summary>
        private VideoOSDropDownItem _selectedLatestVersion;

        /// <summary>
        /// CollectionView for Version items for filtering them.
        /// CollectionView is a view on collection, and doesn't cache anything.
        /// </summary>
        public ICollectionView AvailableVersionsView { get; set; } = CollectionViewSource.GetDefaultView(AvailableVersions);

        /// <summary>
        /// CollectionView for available patches items for filtering them.
        /// CollectionView is a view on collection, and doesn't cache anything.
        /// </summary>
        public ICollectionView AvailablePatchesView { get; set; } = CollectionViewSource.GetDefaultView(AvailablePatches);

        /// <summary>List of <see cref="VideoOSTableColumnBase"/> that serves as column data for the table in AvailableUpdatesViewModel</summary>
        public Collection<VideoOSTableColumnBase> AvailableComponentsColumns { get; set; } = new Collection<VideoOSTableColumnBase>();

        /// <summary>AvailableUpdates view model constructor, sets ComponentsViewModel.</summary>
        /// <param name="componentsVM"></param>
        /// <param name="mainViewModel"></param>
        public AvailableUpdatesViewModel(ComponentsViewModel componentsVM, MainViewModel mainViewModel)
            : base(componentsVM)
        {
            _mainVM = mainViewModel;

            // Runs before PreviewPanelViewModel is created, so the setter skips its preview-panel
            // branch; because _selectedTab is still null, nothing is saved, and the restore step
            // finds null patch keys and clears all three drop-down selections.
            SelectedTab = TabItems[0];
            // The starting source matches tab 0, which the line above has just selected.
            PreviewPanelViewModel = new PreviewPanelViewModel(componentsVM, PreviewPanelSource.AvailablePatches);

            // The collections are static, so badges can already be on if another instance loaded
            // items.
            UpdateBadgeVisibility();
        }

        /// <summary>Gets/sets SelectedTab. Tab can be updates or versions.</summary>
        public SegmentedTabItem SelectedTab
        {
            get => _selectedTab;
            set
            {
                // Re-assigning the current tab does nothing, so filters are not saved over or
                // restored needlessly.
                if (value != _selectedTab)
                {
                    if (_selectedTab != null)
                    {
                        // Must run before _selectedTab changes, because SelectedTabIndex still
                        // gives the outgoing tab here.
                        SaveFiltersForTab(SelectedTabIndex);
                    }
                    _selectedTab = value;
                    NotifyPropertyChanged(nameof(SelectedTab));
                    NotifyPropertyChanged(nameof(SelectedTabIndex));
                    if (PreviewPanelViewModel != null)
                        PreviewPanelViewModel.Source = (SelectedTabIndex == 0)
                            ? PreviewPanelSource.AvailablePatches
                            : PreviewPanelSource.AvailableVersions;
                    // Rebuild comes before restore so FindByKey searches the drop-down items of
                    // the incoming tab; a saved value that is absent from that tab's items comes
                    // back as null and its filter is dropped.
                    RebuildAllDropDownMenus();
                    RestoreFiltersForTab(SelectedTabIndex);
                    // Each tab keeps its own selected component, and the one belonging to the
                    // newly shown tab is selected again.
                    var component = SelectedTabIndex == 0 ? SelectedPatchComponent : SelectedVersionComponent;
                    SelectComponent(component);
                }
            }
        }

        /// <summary>Gets selected tab index</summary>
        public int SelectedTabIndex => SelectedTab == null ? 0 : TabItems.IndexOf(SelectedTab);

        /// <summary>Gets/sets drop down menu item for latest version of a component</summary>
        public VideoOSDropDownItem SelectedLatestVersion
        {
            get => _selectedLatestVersion;
            set
            {
                // There is no equality check, so every assignment, including a null one from
                // ClearSelection, refreshes both views and recounts filters.
                _selectedLatestVersion = value;
                NotifyPropertyChanged(nameof(SelectedLatestVersion));
                RefreshCollectionViews();
                UpdateFilterCount();
            }
        }

        private ComponentItem _selectedVersionComponent;
        /// <summary>Gets/sets selected component from Selected Updates list</summary>
        public ComponentItem SelectedVersionComponent
        {
            get => _selectedVersionComponent;
            set
            {
                // Only a real change goes on to the preview panel and to SelectComponent.
                if (_selectedVersionComponent != value)
                {
                    _selectedVersionComponent = value;
                    NotifyPropertyChanged(nameof(SelectedVersionComponent));
                    // The preview panel follows this component only while the Versions tab is
                    // shown; otherwise the value is just kept for when SelectedTab switches back.
                    if (PreviewPanelViewModel != null && SelectedTabIndex == 1)
                        PreviewPanelViewModel.SelectedComponent = value;
                    SelectComponent(value);
                }
            }
        }

        private ComponentItem _selectedPatchComponent;
        /// <summary>Gets/sets selected component from Selected Updates list</summary>
        public ComponentItem SelectedPatchComponent
        {
            get => _selectedPatchComponent;
            set
            {
                if (_selectedPatchComponent != value)
                {
                    _selectedPatchComponent = value;
                    NotifyPropertyChanged(nameof(SelectedPatchComponent));
                    // The preview panel follows this component only while the Patches tab is
                    // shown.
                    if (PreviewPanelViewModel != null && SelectedTabIndex == 0)
                        PreviewPanelViewModel.SelectedComponent = value;
                    SelectComponent(value);
                }
            }
        }

        private bool _updateButtonEnabled;
        /// <summary>Gets/sets Update Button enabled or disabled when no components selected</summary>
        public bool UpdateButtonEnabled
        {
            get => _updateButtonEnabled;
            set
            {
                // Raises the change notification on every assignment, even when the value is
                // unchanged.
                _updateButtonEnabled = value;
                NotifyPropertyChanged(nameof(UpdateButtonEnabled));
            }
        }

        /// <inheritdoc />
        public override void InitializeTableColumns()
        {
            // Columns appear in the order they are added, with the mark column first.
            var availableComponentsColumns = new ObservableCollection<VideoOSTableColumnBase> {
                new VideoOSTableMarkColumn()
            };

            availableComponentsColumns.Add(new VideoOSTableTemplateColumn
            {
                Header = VideoOS.Installation.Manager.Client.Properties.Resources.Component,
                ItemDataPropertyName = nameof(ComponentItem.ComponentName),
                CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("IconSearchTextBlockCellTemplate"),
                IsSortable = true,
                PrimarySortDirection = VideoOSTable.SortDirections.Ascending,
                Width = new DataGridLength(2, DataGridLengthUnitType.Star)
            });

            availableComponentsColumns.Add(new VideoOSTableTemplateColumn
            {
                Header = VideoOS.Installation.Manager.Client.Properties.Resources.InstalledVersion,
                ItemDataPropertyName = nameof(ComponentItem.CurrentVersion),
                CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("VersionCellTemplate"),
                IsSortable = true
            });

            availableComponentsColumns.Add(new VideoOSTableTemplateColumn
            {
                Header = VideoOS.Installation.Manager.Client.Properties.Resources.LatestVersion,
                ItemDataPropertyName = nameof(ComponentItem.LatestVersion),
                CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("VersionCellTemplate"),
                IsSortable = true
            });

            // The status column has no header and cannot be sorted.
            availableComponentsColumns.Add(new VideoOSTableTemplateColumn
            {
                CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("ComponentStatusWithSpinnerCellTemplate"),
                IsSortable = false
            });

            // Replaces the property with a new collection; no property-change notification is
            // raised here.
            AvailableComponentsColumns = availableComponentsColumns;
        }

        /// <inheritdoc />
        public override void ClearTableItems()
        {
            // These collections are static, so clearing them empties the table for every instance.
            AvailablePatches.Clear();
            AvailableVersions.Clear();
            UpdateBadgeVisibility();
            // Only the component-type drop-down is rebuilt here, from an empty set; the two
            // version drop-downs keep their items.
            RebuildComponentTypeDropDownItems(Array.Empty<ComponentItem>());
        }

        private RelayCommand<object> _availableComponentsSelectionChangedCommand;
        /// <summary>Relay command for SelectionChangedCommand of available components VideoOSTable defined in MainView.</summary>
        public RelayCommand<object> AvailableComponentsSelectionChangedCommand
        {
            get
            {
                return _availableComponentsSelectionChangedCommand ?? (_availableComponentsSelectionChangedCommand = new RelayCommand<object>(param =>
                {
                    // Any parameter that is not the table is ignored, and the current selection
                    // stays as it is.
                    if (param is not VideoOSTable table) return;

                    // Replaces the collection with a snapshot of the marked rows, skipping any row
                    // that is not a ComponentItem.
                    SelectedComponents = new ObservableCollection<ComponentItem>(table.MarkedItems.OfType<ComponentItem>());
                    // Example: three marked rows give Count 3, which enables the button; unmarking
                    // all of them disables it.
                    UpdateButtonEnabled = SelectedComponents.Count > 0;
                }));
            }
        }

        /// <summary>
        /// This field is per instance, so each instance creates its own command on first read. Its
        /// lambda captures that instance, and that instance's _mainVM and SelectedComponents are
        /// used from then on.
        /// </summary>
        private RelayCommand<object> _updateCommand;
        /// <summary>Relay command for UpdateCommand defined in MainView.</summary>
        public RelayCommand<object> UpdateCommand
        {
            get
            {
                return _updateCommand ?? (_updateCommand = new RelayCommand<object>(async _ =>
                {
                    try
                    {
                        // The overlay stays up for the dialog and the install; the finally block
                        // hides it on cancel, early return or exception.
                        _mainVM.IsDialogOverlayShown = true;
                        // Host selection is prepared on every component before the dialog receives
                        // them.
                        foreach (var component in SelectedComponents)
                            component.UpdateHostsSelection();

                        var dialog = new ComponentManagementDialog(
                            new ComponentManagementDialogViewModel(SelectedComponents, SelectedTabIndex, ComponentManagementAction.Update));
                        // ShowDialog returns a nullable bool, so both false and null count as
                        // cancel; the return still runs the finally block.
                        if (dialog.ShowDialog() != true) return;

                        // Skips the install call when nothing is marked.
                        if (SelectedComponents.Count > 0)
                            await ComponentsViewModel.InstallUpdatesWithPrerequisitesAsync(SelectedComponents);
                    }
                    finally
                    {
                        // Host selection is cleared after a confirmed install, a cancel or an
                        // exception alike.
                        foreach (var component in SelectedComponents)
                            component.ClearHostSelection();
                        _mainVM.IsDialogOverlayShown = false;
                    }
                }));
            }
        }

        /// <inheritdoc />
        public override void SetFilters()
        {
            // Both views share this instance's predicate. GetDefaultView returns one view per
            // source collection, and the sources are static, so the predicate set last applies for
            // every instance.
            AvailableVersionsView.Filter = Filter;
            AvailablePatchesView.Filter = Filter;
        }

        /// <inheritdoc />
        public override bool Filter(object item)
        {
            // The text match ignores case, so "cam" matches "Camera Driver"; an empty FilteredText
            // lets every item through, and the three drop-down checks must all pass as well.
            return item is ComponentItem component
                && (string.IsNullOrEmpty(FilteredText) || CultureInfo.CurrentCulture.CompareInfo.IndexOf(component.ComponentName, FilteredText, CompareOptions.OrdinalIgnoreCase) >= 0)
                && HasSelectedComponentType(component)
                && HasSelectedInstalledVersion(component)
                && HasSelectedLatestVersion(component);
        }

        /// <inheritdoc />
        public override void RefreshCollectionViews()
        {
            // Refreshing re-runs Filter on every item of both collections.
            AvailableVersionsView.Refresh();
            AvailablePatchesView.Refresh();
        }

        /// <summary>Updates filter count from drop down filters.</summary>
        public override void UpdateFilterCount()
        {
            // Counts only active drop-down filters, from 0 to 3; free text is not counted.
            // Example: a chosen type and a chosen latest version give 2.
            var filterCount = 0;
            if (SelectedComponentType?.Data != null) filterCount++;
            if (SelectedInstalledVersion?.Data != null) filterCount++;
            if (SelectedLatestVersion?.Data != null) filterCount++;
            FilterCount = filterCount;
        }

        /// <summary>Clears filter drop down menu from available updates items</summary>
        public override void ClearSelection()
        {
            // Going through the property refreshes the views and recounts before the base class
            // clears the remaining selections.
            SelectedLatestVersion = null;
            base.ClearSelection();
        }

        /// <inheritdoc />
        public override void SelectComponent(ComponentItem component)
        {
            // Compares references with the first tab item to decide between the patch and the
            // version collection.
            var collection = SelectedTab == TabItems[0]
                ? AvailablePatches
                : AvailableVersions;

            SelectComponent(collection, component);
        }

        /// <summary>Checks to add version to drop down menu item -lit.</summary>
        public override void CheckToAddVersions(ComponentItem item)
        {
            // Feeds the item's current version to the installed-version drop-down and its latest
            // version to the latest-version drop-down.
            CheckToAddInstalledVersion(item);
            CheckToAddLatestVersion(item);
        }

        /// <summary> Updates the provided component items list. </summary>
        internal void UpdateComponents(List<ComponentItem> items)
        {
            // Both collections receive the full list, each with a different ProductState.
            UpdateComponents(AvailableVersions, items, ProductState.AvailableVersion);
            UpdateComponents(AvailablePatches, items, ProductState.AvailablePatch);
            UpdateBadgeVisibility();
            // Drop-downs are rebuilt only after both collections are updated, and from the tab
            // that is visible.
            RebuildAllDropDownMenus();
        }

        private void SaveFiltersForTab(int tabIndex)
        {
            if (tabIndex == 0)
            {
                // Stores the string form of Data, not the item, because the rebuild can replace
                // the item objects.
                _patchesSelectedComponentTypeKey = SelectedComponentType?.Data?.ToString();
                _patchesSelectedInstalledVersionKey = SelectedInstalledVersion?.Data?.ToString();
                _patchesSelectedLatestVersionKey = SelectedLatestVersion?.Data?.ToString();
            }
            else
            {
                _versionsSelectedComponentTypeKey = SelectedComponentType?.Data?.ToString();
                _versionsSelectedInstalledVersionKey = SelectedInstalledVersion?.Data?.ToString();
                _versionsSelectedLatestVersionKey = SelectedLatestVersion?.Data?.ToString();
            }
        }

        private void RestoreFiltersForTab(int tabIndex)
        {
            if (tabIndex == 0)
            {
                // Each assignment goes through its property setter; the latest-version setter also
                // refreshes the views and recounts filters.
                SelectedComponentType = FindByKey(ComponentTypeDropDownMenuItems, _patchesSelectedComponentTypeKey);
                SelectedInstalledVersion = FindByKey(InstalledVersionDropDownMenuItems, _patchesSelectedInstalledVersionKey);
                SelectedLatestVersion = FindByKey(LatestVersionDropDownMenuItems, _patchesSelectedLatestVersionKey);
            }
            else
            {
                SelectedComponentType = FindByKey(ComponentTypeDropDownMenuItems, _versionsSelectedComponentTypeKey);
                SelectedInstalledVersion = FindByKey(InstalledVersionDropDownMenuItems, _versionsSelectedInstalledVersionKey);
                SelectedLatestVersion = FindByKey(LatestVersionDropDownMenuItems, _versionsSelectedLatestVersionKey);
            }
        }

        internal static VideoOSDropDownItem FindByKey(IEnumerable<VideoOSDropDownItem> items, string key)
        {
            // A null key means no saved filter, giving no selection.
            if (key == null) return null;
            // Returns the first item whose Data has the same string form; null items and null Data
            // never match a key.
            return items.FirstOrDefault(i => i?.Data?.ToString() == key);
        }

        private void RebuildAllDropDownMenus()
        {
            // Drop-downs list only values taken from the visible tab's components.
            var visibleComponents = SelectedTabIndex == 0 ? AvailablePatches : AvailableVersions;

            RebuildComponentTypeDropDownItems(visibleComponents);
            RebuildInstalledVersionDropDownMenuItems(visibleComponents);
            RebuildLatestVersionDropDownMenuItems(visibleComponents);
        }

        private static void RebuildVersionDropDownMenuItems(
            IEnumerable<ComponentItem> components,
            ObservableCollection<VideoOSDropDownItem> target,
            Func<ComponentItem, Version> selector)
        {
            //Calculate ui rebuild
            var dropDownItems = new ObservableCollection<VideoOSDropDownItem>();
            foreach (var component in components)
            {
                // Builds the new item list in a scratch collection through the base class helper
                // before the bound target is touched.
                CheckToAddVersion(selector(component), dropDownItems);
            }

            //update UI - insert and replace changes
            int i;
            // Extra entries are removed from the end first, so the loop below only has to replace
            // or append.
            while (target.Count > dropDownItems.Count)
            {
                target.RemoveAt(target.Count-1);
            }
            for (i = 0; i < dropDownItems.Count; i++)
            {
                if (i < target.Count)
                {
                    var currentData = target[i].Data?.ToString();
                    var newData = dropDownItems[i].Data?.ToString();
                    // Entries with the same Data string stay in place, so those existing objects
                    // and any selection pointing at them survive. Example: target [A, B, C] and
                    // new [A, D] remove C, keep A and replace B with D.
                    if (currentData == null || newData == null || !currentData.Equals(newData))
                    {
                        target[i] = dropDownItems[i];
                    }
                }
                else
                {
                    target.Add(dropDownItems[i]);
                }
            }
        }


        private void RebuildInstalledVersionDropDownMenuItems(IEnumerable<ComponentItem> components)
        {
            RebuildVersionDropDownMenuItems(
                components,
                InstalledVersionDropDownMenuItems,
                static c => c.CurrentVersion);
        }

        private void RebuildLatestVersionDropDownMenuItems(IEnumerable<ComponentItem> components)
        {
            RebuildVersionDropDownMenuItems(
                components,
                LatestVersionDropDownMenuItems,
                static c => c.LatestVersion);
        }

        /// <summary>
        /// Needs no instance, because it works only on the static collections shared by all
        /// instances.
        /// </summary>
        internal static void RemoveDeletedHosts(string[] hostIds)
        {
            RemoveDeletedHosts(AvailableVersions, hostIds);
            RemoveDeletedHosts(AvailablePatches, hostIds);
        }

        private void CheckToAddLatestVersion(ComponentItem item)
        {
            CheckToAddVersion(item.LatestVersion, LatestVersionDropDownMenuItems);
        }

        private bool HasSelectedLatestVersion(ComponentItem component)
        {
            return HasSelectedVersion(component.LatestVersion, SelectedLatestVersion);
        }

        private void UpdateBadgeVisibility()
        {
            // Guards the index accesses below.
            if (TabItems.Count < 2)
                return;

            // A tab shows its badge whenever its collection holds at least one item.
            TabItems[0].IsBadgeVisible = AvailablePatches.Count > 0;
            TabItems[1].IsBadgeVisible = AvailableVersions.Count > 0;
        }
    }
}
