using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Platform.UI.Controls;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.Common;
using VideoOS.Installation.Manager.MVVM;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels
{
    /// <summary>
    /// Base class for tabs with search, filters, table, preview and polling logic
    /// </summary>
    public abstract class ComponentsTabViewModelBase
        : ViewModelBase
    {
        // Search
        private string _searchText = string.Empty;
        /// <summary>
        /// Gets or sets the search text used to filter components.
        /// Updating this value also clears the filter if the same text is provided again.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                NotifyPropertyChanged(nameof(SearchText));

                // If the user enters the same value as the already filtered text, clearing the filter
                FilteredText = (FilteredText is not null && FilteredText.Equals(value))
                    ? string.Empty
                    : value;
            }
        }

        // Filters
        /// <summary>
        /// Gets the icon shown on the "Filter" button.
        /// </summary>
        public static VideoOSIconSourceBase FilterIcon => new VideoOSIconBuiltInSource{Icon =  VideoOSIconBuiltInSource.Icons.Filter_Small, Appearance = VideoOSIconBuiltInSource.Appearances.Normal};
        private string _filteredText = string.Empty;
        /// <summary>
        /// Gets or sets the text that is currently applied as a filter.
        /// Updating this value triggers a refreshes the collection view.
        /// </summary>
        public string FilteredText
        {
            get => _filteredText;
            set
            {
                if (_filteredText != value)
                {
                    _filteredText = value;
                    NotifyPropertyChanged(nameof(FilteredText));
                    RefreshCollectionViews();
                }
            }
        }

        /// <summary>
        /// Gets the items shown in the "Component" dropdown.
        /// </summary>
        public ObservableCollection<VideoOSDropDownItem> ComponentTypeDropDownMenuItems { get; set; } = [];
        private VideoOSDropDownItem _selectedComponentType;
        /// <summary>
        /// Gets or sets the selected item in the Component dropdown.
        /// The value null is used for "All components".
        /// Updating this value refreshes the collection view.
        /// </summary>
        public VideoOSDropDownItem SelectedComponentType
        {
            get => _selectedComponentType;
            set
            {
                // Compared by reference: a new dropdown item with the same Data still counts as a
                // change and refreshes the views.
                if (!ReferenceEquals(_selectedComponentType, value))
                {
                    _selectedComponentType = value;
                    NotifyPropertyChanged(nameof(SelectedComponentType));
                    RefreshCollectionViews();
                    // The count follows the refresh, so the button text is updated with each
                    // change of filter.
                    UpdateFilterCount();
                }
            }
        }
        /// <summary>
        /// Gets the items shown in the "Installed version" dropdown.
        /// </summary>
        public ObservableCollection<VideoOSDropDownItem> InstalledVersionDropDownMenuItems { get; set; } = [];
        private VideoOSDropDownItem _selectedInstalledVersion;
        /// <summary>
        /// Gets or sets the selected item in the Installed version dropdown.
        /// The value null is used for "All versions".
        /// Updating this value refreshes the collection view.
        /// </summary>
        public VideoOSDropDownItem SelectedInstalledVersion
        {
            get => _selectedInstalledVersion;
            set
            {
                if (!ReferenceEquals(_selectedInstalledVersion, value))
                {
                    _selectedInstalledVersion = value;
                    NotifyPropertyChanged(nameof(SelectedInstalledVersion));
                    RefreshCollectionViews();
                    UpdateFilterCount();
                }
            }
        }

        /// <summary>
        /// Gets the text displayed on the "Filter" button.
        /// Shows the number of active filters.
        /// </summary>
        public string FilterButtonContent
        {
            get
            {
                // A count of zero or less shows the plain label with no number.
                if (_filterCount <= 0)
                {
                    return Resources.Filter;
                }
                return $"{Resources.Filter} ({_filterCount})";
            }
        }

        private int _filterCount = 0;
        /// <summary>
        /// Gets or sets the number of active filters.
        /// Automatically updates button content and filter state.
        /// </summary>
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
                    NotifyPropertyChanged(nameof(HasActiveFilters));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether any filters are currently active.
        /// </summary>
        public bool HasActiveFilters => FilterCount > 0;

        /// <summary>
        /// Gets the icon used in the UI to clear selection.
        /// </summary>
        public static VideoOSIconSourceBase ClearIcon => new VideoOSIconBuiltInSource { Icon = VideoOSIconBuiltInSource.Icons.Clear_Single_field, Appearance = VideoOSIconBuiltInSource.Appearances.Normal };

        private RelayCommand<object> _clearFiltersCommand;
        /// <summary>
        /// Gets the command that clears all selected filters.
        /// </summary>
        public RelayCommand<object> ClearFiltersCommand => _clearFiltersCommand ??= new RelayCommand<object>((param) => ClearSelection());

        /// <summary>
        /// Initializes table columns for this tab.
        /// </summary>
        public abstract void InitializeTableColumns();

        /// <summary>
        /// Initializes filter options (e.g. component types and versions).
        /// </summary>
        public abstract void SetFilters();

        private readonly ComponentsViewModel _componentsVM;
        /// <summary>
        /// Gets the parent ComponentsViewModel that owns this tab.
        /// </summary>
        public ComponentsViewModel ComponentsViewModel => _componentsVM;

        private PreviewPanelViewModel _previewVM;
        /// <summary>
        /// Gets or sets the preview panel view model associated with this tab.
        /// </summary>
        public PreviewPanelViewModel PreviewPanelViewModel
        {
            get => _previewVM;
            protected set
            {
                _previewVM = value;
                NotifyPropertyChanged(nameof(PreviewPanelViewModel));
            }
        }

        private ComponentItem _selectedComponent;
        /// <summary>
        /// Gets or sets the component currently selected in the table.
        /// Updates the preview panel view model when changed.
        /// </summary>
        public ComponentItem SelectedComponent
        {
            get => _selectedComponent;
            set
            {
                // The preview gets the selection only while a preview exists; a preview set later
                // does not receive the current selection.
                if (!ReferenceEquals(_selectedComponent, value))
                {
                    _selectedComponent = value;
                    NotifyPropertyChanged(nameof(SelectedComponent));

                    if (PreviewPanelViewModel != null)
                    {
                        PreviewPanelViewModel.SelectedComponent = value;
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes any <see cref="System.Windows.Data.ICollectionView"/> instances 
        /// used by this view model. Implementations should re-evaluate filters and 
        /// sorting so the UI reflects the latest data and filter state.
        /// </summary>
        public abstract void RefreshCollectionViews();

        /// <summary>
        /// Determines whether the specified item passes the currently selected filters.
        /// </summary>
        public abstract bool Filter(object item);

        /// <summary>
        /// Selects the given component and updates preview information.
        /// </summary>
        public abstract void SelectComponent(ComponentItem component);

        /// <summary>
        /// Clears the items shown in the tables of this tab.
        /// </summary>
        public abstract void ClearTableItems();

        /// <summary>
        /// Selects the component of the given collection that equals the given component
        /// </summary>
        /// <param name="collection">The collection to search in</param>
        /// <param name="component">The component to select</param>
        public void SelectComponent(ObservableCollection<ComponentItem> collection, ComponentItem component)
        {
            if (collection is null)
                return;

            // If the component is not found, or is null, the selection is cleared to null.
            SelectedComponent = collection.FirstOrDefault(c => c.Equals(component));
        }

        /// <summary>
        /// Checks if the selected component type should be added to the list of available dropdown items
        /// </summary>
        /// <param name="item">The component to be checked</param>
        public abstract void CheckToAddVersions(ComponentItem item);

        // Parameterless constructor is required for xaml ui editing to work
        public ComponentsTabViewModelBase()
        {
            _componentsVM = null;
            _previewVM = null;
        }

        /// <summary>
        /// Creates a new base view model for component lists.
        /// </summary>
        public ComponentsTabViewModelBase(ComponentsViewModel componentsVM)
        {
            // These virtual calls run before the derived constructor body and before _componentsVM
            // is set, so overrides must not rely on derived fields or on ComponentsViewModel.
            InitializeTableColumns();
            SetFilters();
            _componentsVM = componentsVM;
        }

        public virtual void UpdateFilterCount()
        {
            var count = 0;
            // A dropdown item whose Data is null counts as "all" and is not an active filter.
            if (SelectedComponentType is not null && SelectedComponentType.Data != null)
                count++;

            if (SelectedInstalledVersion is not null && SelectedInstalledVersion.Data != null)
                count++;

            FilterCount = count;
        }
        /// <summary>
        /// Clears any selected filters and updates the UI.
        /// </summary>
        public virtual void ClearSelection()
        {
            // Each setter refreshes the views and recounts, so clearing both filters refreshes
            // twice.
            SelectedComponentType = null;
            SelectedInstalledVersion = null;
        }

        /// <summary>
        /// Checks if the selected component type is the same as the one of the components
        /// </summary>
        /// <param name="component">The component to be checked</param>
        /// <returns>True if the selected component type matches the component component, otherwise false</returns>
        protected bool HasSelectedComponentType(ComponentItem component)
        {
            // A null item or null Data means "All components", so every component passes.
            if (SelectedComponentType?.Data is null)
                return true;

            // Names are compared exactly and with case; the cast assumes that the Data of a
            // component item is a string.
            return component.ComponentName == (string)SelectedComponentType.Data;
        }

        /// <summary>
        /// Checks if the selected version is the same as the one of the component
        /// </summary>
        /// <param name="componentVersion">The version to be checked</param>
        /// <param name="selectedItem">The selected dropdown item</param>
        /// <returns>True if the selected version matches the component version, otherwise false</returns>
        protected static bool HasSelectedVersion(Version componentVersion, VideoOSDropDownItem selectedItem)
        {
            if (selectedItem?.Data is null)
                return true;

            // The cast assumes that every non-null Data in a version dropdown is a Version.
            // CheckToAddVersion only ever stores Version values there.
            var version = (Version)selectedItem.Data;
            // With a version filter active, components with no installed version are hidden.
            if (componentVersion == null)
                return false;

            // Compares the component version after it is shortened with FormatVersion. Dropdown
            // entries already hold shortened versions, so the entry 23.2 matches any installed
            // build that starts with 23.2.
            return FormatVersion(componentVersion).Equals(version);
        }

        /// <summary>
        /// Checks if the selected version is the same as the installed version of the component
        /// </summary>
        /// <param name="component">The component to check</param>
        /// <returns>True if the selected installed version is the same as the one of the component, otherwise false</returns>
        protected bool HasSelectedInstalledVersion(ComponentItem component)
            => HasSelectedVersion(component.CurrentVersion, SelectedInstalledVersion);

        /// <summary>
        /// Checks if the specified installed version should be added to the list of dropdown items 
        /// </summary>
        /// <param name="itemVersion">The version to be checked</param>
        /// <param name="items">The currect list of dropdown items</param>
        protected static void CheckToAddVersion(Version itemVersion, ObservableCollection<VideoOSDropDownItem> items)
        {
            // Assumes every Data is a Version. An item with Data of another type throws here, and
            // an item with null Data becomes a null entry, which later makes the sort throw.
            var versions = items.Select(item => (Version)item.Data).ToList();

            if (itemVersion != null)
            {
                itemVersion = FormatVersion(itemVersion);
                // If the shortened version is already listed, nothing changes, so the existing
                // dropdown item instances stay the same. SelectedInstalledVersion is compared by
                // reference and therefore stays valid.
                if (!versions.Contains(itemVersion))
                {
                    versions.Add(itemVersion);
                    // The list is sorted in ascending order. Version.CompareTo puts 9.1 before
                    // 23.1, because it compares numbers, not text.
                    versions.Sort((v1, v2) => v1.CompareTo(v2));

                    // When a new version is added, the list is rebuilt with new item instances.
                    // The currently selected item is then no longer one of the entries, although
                    // its Data still filters as before.
                    items.Clear();
                    foreach (var v in versions)
                    {
                        items.Add(new VideoOSDropDownItem() { Data = v });
                    }
                }
            }
        }

        protected void CheckToAddInstalledVersion(ComponentItem item)
            => CheckToAddVersion(item.CurrentVersion, InstalledVersionDropDownMenuItems);

        /// <summary>
        /// Rebuilds component type dropdown items based on the current component list
        /// </summary>
        /// <param name="components">The list of components</param>
        protected void RebuildComponentTypeDropDownItems(IEnumerable<ComponentItem> components)
        {            
            // Empty and null names get no entry. Names are sorted with the current culture's
            // ordering.
            var distinctComponentNames = components
                .Select(c => c.ComponentName)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            // Update the existing ComponentTypeDropDownMenuItems in place
            int i = 0;
            // Remove excess items
            while (ComponentTypeDropDownMenuItems.Count > distinctComponentNames.Count)
            {
                ComponentTypeDropDownMenuItems.RemoveAt(ComponentTypeDropDownMenuItems.Count - 1);
            }
            // Update or add items as needed
            for (; i < distinctComponentNames.Count; i++)
            {
                if (i < ComponentTypeDropDownMenuItems.Count)
                {
                    // Only update if different
                    if (ComponentTypeDropDownMenuItems[i].Data as string != distinctComponentNames[i])
                    {
                        ComponentTypeDropDownMenuItems[i] = new VideoOSDropDownItem() { Data = distinctComponentNames[i] };                        
                    }
                }
                else
                {
                    ComponentTypeDropDownMenuItems.Add(new VideoOSDropDownItem() { Data = distinctComponentNames[i] });   
                }
            }

            // Clear the selection if it is no longer available
            var selectedComponentName = SelectedComponentType?.Data as string;
            // Only a selection whose name has disappeared is reset. Setting it to null refreshes
            // the views and the filter count.
            if (selectedComponentName != null && !distinctComponentNames.Contains(selectedComponentName))
            {
                SelectedComponentType = null;
            }
        }

        /// <summary>
        /// Merges new component data into an existing component collection for a given state.
        /// 
        /// The method updates the provided <paramref name="components"/> collection <b>in‑place</b> and is intended to be
        /// called by view models that need to keep a UI list in sync with backend state.
        /// 
        /// Behaviour:
        /// <list type="bullet">
        ///   <item>
        ///     <description>
        ///       Items of another state remove their hosts from the matching component, unless those hosts are active
        ///       for <paramref name="state"/>. A component without hosts left is removed.
        ///     </description>
        ///   </item>
        ///   <item>
        ///     <description>
        ///       Items of <paramref name="state"/> update the component with the same name, type and versions, or are added.
        ///       Entries of the same type that are no longer active lose the incoming hosts and are removed when they
        ///       have no hosts left or share the item's name.
        ///     </description>
        ///   </item>
        ///   <item>
        ///     <description>
        ///       Finally orphaned components are removed.
        ///     </description>
        ///   </item>
        /// </list>
        /// </summary>
        /// <param name="components">
        /// The existing UI collection of components. This collection is modified in place to reflect the latest state.
        /// </param>
        /// <param name="items">
        /// The new data from the backend (eg. one poll result) from which the target collection should be updated.
        /// </param>
        /// <param name="state">The state the collection shows.</param>
        protected void UpdateComponents(
            ObservableCollection<ComponentItem> components,
            List<ComponentItem> items,
            ProductState state)
        {
            // An empty poll changes nothing; components are not cleared when the backend reports
            // no items.
            if (items is null || items.Count == 0)
                return;

            // Incoming items are processed sorted by type, so all entries of one type are handled
            // together. OrderBy is stable, so items of the same type keep the order the backend
            // sent them in.
            var incomingItems = items
                .OrderBy(item => item.ComponentType)
                .ToList();

            // Index for O(1) exact-match lookups: key = (name, type, build, latest)
            var existingByVersionKey = components.ToDictionary(c => (c.ComponentName, c.ComponentType, c.CurrentVersion, c.LatestVersion));

            // Set of all version keys the backend says are currently active for the given state.
            // Removal of stale entries is confirmed against this set, not just name+type,
            // so that two versions of the same component can coexist independently.
            var activeKeys = new HashSet<(string, ProductComponentType, Version, Version)>(
                incomingItems
                    .Where(i => i.State == state)
                    .Select(i => (i.ComponentName, i.ComponentType, i.CurrentVersion, i.LatestVersion)));

            // Precompute which hosts are actively represented in the incoming data.
            // Key: (componentName, componentType) → set of hosts with matching state.
            var activeHostsByNameType = incomingItems
                .Where(i => i.State == state)
                .GroupBy(i => (i.ComponentName, i.ComponentType))
                .ToDictionary(g => g.Key, g => new HashSet<Guid>(g.SelectMany(i => i.HostItems.Select(h => h.Id))));

            // This loop adds, updates and removes components. It must keep existingByVersionKey in
            // step with components: every Remove and Add below also updates the dictionary.
            // Otherwise a later item with the same key would find a component that is no longer in
            // the list.
            foreach (var item in incomingItems)
            {
                // Find the existing component whose (name, type, build, latest) matches this incoming item.
                // This allows two versions of the same component to coexist without overwriting each other.
                var exactKey = (item.ComponentName, item.ComponentType, item.CurrentVersion, item.LatestVersion);
                existingByVersionKey.TryGetValue(exactKey, out var existingComponent);

                // The item belongs to another state: its hosts are stale for this state
                // unless they are active for the same name and type.
                if (item.State != state)
                {
                    // If no item of the active state has this name and type,
                    // activeHostsForComponent stays null, and every host of the item counts as
                    // stale.
                    activeHostsByNameType.TryGetValue((item.ComponentName, item.ComponentType), out var activeHostsForComponent);

                    var hostIdsToRemove = item.HostItems
                        .Select(h => h.Id)
                        .Where(id => activeHostsForComponent is null || !activeHostsForComponent.Contains(id))
                        .ToHashSet();

                    // When every host of the item is also active for this state under the same
                    // name and type, nothing is removed. The host has moved between versions, not
                    // out of the state.
                    if (hostIdsToRemove.Count > 0)
                    {
                        // When no component has the exact key, fall back to a component with
                        // the same type and name that holds one of the stale hosts.
                        if (existingComponent is null)
                        {
                            // The exact key can miss when the versions have changed since the last
                            // poll. In that case the fallback picks the first component with the
                            // same name and type that still holds one of the stale hosts.
                            existingComponent = components.FirstOrDefault(c =>
                                c.ComponentType == item.ComponentType &&
                                c.ComponentName == item.ComponentName &&
                                c.HostItems.Any(h => hostIdsToRemove.Contains(h.Id)));

                            // Nothing to remove
                            if (existingComponent is null)
                                continue;
                        }

                        // Remove the stale hosts from the component
                        var staleHosts = existingComponent.HostItems.Where(h => hostIdsToRemove.Contains(h.Id)).ToList();
                        foreach (HostItem host in staleHosts)
                        {
                            existingComponent.RemoveHost(host.Id);
                        }

                        // The emptied component is removed from both the list and the index, so
                        // later items cannot update a component that is no longer shown.
                        if (existingComponent.HostItems.Count == 0)
                        {
                            components.Remove(existingComponent);
                            existingByVersionKey.Remove((existingComponent.ComponentName, existingComponent.ComponentType, existingComponent.CurrentVersion, existingComponent.LatestVersion));
                        }
                        else if (!HasHostInProgress(existingComponent))
                        {
                            // Only update the component-level status when none of its hosts are in progress.
                            existingComponent.Status = item.Status;
                        }
                    }

                    continue;
                }

                // A new version key for this state. Before the item itself is added, its hosts are
                // taken away from other entries of the same type that are not active in this poll.
                if (existingComponent is null)
                {
                    // Before adding the new component, remove the incoming hosts from entries
                    // of the same type that are no longer active
                    var incomingHostIds = item.HostItems
                        .Select(h => h.Id)
                        .ToHashSet();

                    var staleNameType = components.Where(c =>
                            c.ComponentType == item.ComponentType
                            && !activeKeys.Contains((c.ComponentName, c.ComponentType, c.CurrentVersion, c.LatestVersion))
                            && c.HostItems.Any(h => incomingHostIds.Contains(h.Id)))
                        .ToList();

                    foreach (var staleComponent in staleNameType)
                    {
                        foreach (var staleHost in staleComponent.HostItems.Where(h => incomingHostIds.Contains(h.Id)).ToList())
                        {
                            staleComponent.RemoveHost(staleHost.Id);
                        }

                        // A stale entry with the same name is removed even if other hosts remain
                        // on it. The added item replaces it, so one component name does not show
                        // two inactive versions.
                        if (staleComponent.HostItems.Count == 0 || staleComponent.ComponentName == item.ComponentName)
                        {
                            components.Remove(staleComponent);
                            existingByVersionKey.Remove((staleComponent.ComponentName, staleComponent.ComponentType, staleComponent.CurrentVersion, staleComponent.LatestVersion));
                        }
                    }

                    // Add the entire component if it doesn't exist
                    components.Add(item);
                    // Add, unlike the indexer, throws on a duplicate. Two incoming items of this
                    // state with the same key would throw on the second one, because the first is
                    // already indexed.
                    existingByVersionKey.Add(exactKey, item);
                }
                else
                {
                    // Update existing component's host items
                    if (!HasMoreHostsInProgress(existingComponent, item) || IsComponentStatusInProgress(item.Status))
                    {
                        // ...only update status if no other hosts are in progress
                        existingComponent.Status = item.Status;
                    }

                    // Hosts are merged, not replaced. Hosts missing from the item stay on the
                    // component; only new ones are added and changed statuses copied.
                    UpdateHostItems(existingComponent, item.HostItems);
                    existingComponent.CurrentVersion = item.CurrentVersion;
                    existingComponent.LatestVersion = item.LatestVersion;
                    existingComponent.IsLatestVersionOnline = item.IsLatestVersionOnline;

                    // Remove the incoming hosts from other entries of the same type that are no longer active
                    var incomingHostIds = item.HostItems.Select(h => h.Id).ToHashSet();
                    // Same cleanup as for a new component, but the component being updated is
                    // skipped, because it shares the incoming hosts and would otherwise remove
                    // them from itself.
                    var staleComponents = components.Where(
                            c => c != existingComponent
                            && c.ComponentType == item.ComponentType
                            && !activeKeys.Contains((c.ComponentName, c.ComponentType, c.CurrentVersion, c.LatestVersion))
                            && c.HostItems.Any(h => incomingHostIds.Contains(h.Id)))
                        .ToList();

                    foreach (var staleComponent in staleComponents)
                    {
                        // remove stale hosts
                        foreach (var staleHost in staleComponent.HostItems.Where(h => incomingHostIds.Contains(h.Id)).ToList())
                        {
                            staleComponent.RemoveHost(staleHost.Id);
                        }

                        // remove the component if no hosts remain or it has the item's name
                        if (staleComponent.HostItems.Count == 0 || staleComponent.ComponentName == item.ComponentName)
                        {
                            components.Remove(staleComponent);
                            existingByVersionKey.Remove((staleComponent.ComponentName, staleComponent.ComponentType, staleComponent.CurrentVersion, staleComponent.LatestVersion));
                        }
                    }
                }

                // Runs for items of this state only; items of other states reach continue earlier.
                CheckToAddVersions(item);
            }

            // Remove entries whose hosts are all covered by the incoming items, but not under their name
            RemoveOrphanedComponents(components, incomingItems);
        }

        /// <summary>
        /// Removes components from <paramref name="components"/> whose hosts are all represented in
        /// <paramref name="incomingItems"/>, but none of them under the component's name.
        /// </summary>
        private static void RemoveOrphanedComponents(
            ObservableCollection<ComponentItem> components,
            List<ComponentItem> incomingItems)
        {
            // Set of all host IDs that the incoming poll covers, regardless of which component entry they appear under.
            var representedHostIds = new HashSet<Guid>(
                incomingItems.SelectMany(i => i.HostItems.Select(h => h.Id)));

            // Dictionary mapping each component Name to the set of host IDs observed under that name in this poll cycle.
            var backendCoveredHostsByName = new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in incomingItems)
            {
                if (string.IsNullOrEmpty(item.ComponentName)) continue;
                if (!backendCoveredHostsByName.TryGetValue(item.ComponentName, out var ids))
                {
                    ids = [];
                    backendCoveredHostsByName[item.ComponentName] = ids;
                }
                foreach (var h in item.HostItems)
                    ids.Add(h.Id);
            }

            // Iterates over a copy because components are removed while looping.
            foreach (var component in components.ToList())
            {
                if (string.IsNullOrEmpty(component.ComponentName)) continue;

                // Step 1: only components whose hosts are all covered by the incoming data.
                if (!component.HostItems.All(h => representedHostIds.Contains(h.Id)))
                    continue;

                // Step 2: remove the component when none of its hosts is reported under its name.
                if (!backendCoveredHostsByName.TryGetValue(component.ComponentName, out var backendCoveredHosts)
                    || !component.HostItems.Any(h => backendCoveredHosts.Contains(h.Id)))
                {
                    components.Remove(component);
                }
            }
        }

        private static void UpdateHostItems(ComponentItem componentItem, ObservableCollection<HostItem> source)
        {
            // Assumes that host ids are unique inside one component; a duplicate id throws.
            var existingHosts = componentItem.HostItems.ToDictionary(h => h.Id);

            foreach (var newHost in source)
            {
                if (!existingHosts.TryGetValue(newHost.Id, out var existingHost))
                {
                    componentItem.AddHost(newHost);
                }
                else if (existingHost.Status != newHost.Status)
                {
                    existingHost.Status = newHost.Status;
                }
            }
        }


        protected static void RemoveDeletedHosts(ObservableCollection<ComponentItem> components, string[] hostIds)
        {
            foreach (var component in components.ToList())
            {
                var hostsById = component.HostItems.ToDictionary(h => h.Id);
                foreach (var hostId in hostIds)
                {
                    // Each id must be a Guid string; any other text makes new Guid throw, and the
                    // components handled so far stay changed.
                    if (hostsById.TryGetValue(new Guid(hostId), out var hostItem))
                    {
                        component.RemoveHost(hostItem.Id);
                    }
                }

                // Remove components that no longer have any hosts
                if (!component.HostItems.Any())
                {
                    components.Remove(component);
                }
            }
        }

        protected static void RemoveDeletedPackage(ObservableCollection<ComponentItem> components, string packageName, ProductComponentType componentType)
        {
            foreach (var component in components.ToList())
            {
                // Match by ComponentType if known (non-backup scenario)
                if (componentType != ProductComponentType.NotSpecified && component.ComponentType == componentType)
                {
                    components.Remove(component);
                    continue;
                }

                // Fallback for backup: the file name starts with the component type
                if (packageName.StartsWith(component.ComponentType.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    components.Remove(component);
                    continue;
                }

                // Components without a type: the file name starts with the component display name with spaces removed
                if (component.ComponentType == ProductComponentType.NotSpecified
                    && !string.IsNullOrEmpty(component.ComponentName)
                    && packageName.StartsWith(component.ComponentName.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                {
                    components.Remove(component);
                }
            }
        }

        protected static bool IsComponentStatusInProgress(ComponentStatus status)
        {
            return status == ComponentStatus.Queued || 
                   status == ComponentStatus.Installing || 
                   status == ComponentStatus.Updating ||
                   status == ComponentStatus.Uninstalling;
        }

        private static bool HasMoreHostsInProgress(ComponentItem existingComponent, ComponentItem item)
        {
            var hostsById = item.HostItems.ToDictionary(h => h.Id);
            // Only hosts absent from the incoming item count. A host that the item reports is
            // about to get the item's own status.
            foreach (var existingHost in existingComponent.HostItems)
            {
                if (IsHostInProgress(existingHost) && !hostsById.ContainsKey(existingHost.Id))
                { 
                    return true;
                }
            }
            return false;
        }

        private static bool HasHostInProgress(ComponentItem component)
        {
            foreach (var host in component.HostItems)
            {
                if (IsHostInProgress(host))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsHostInProgress(HostItem host)
        {
            return host.Status == HostStatus.RemovingPatch || 
                   host.Status == HostStatus.Uninstalling || 
                   host.Status == HostStatus.Updating ||
                   host.Status == HostStatus.Installing;
        }

        private static Version FormatVersion(Version version)
        {
            // Major and first minor number
            return new Version(version.Major.ToString() + "." + version.Minor.ToString().Substring(0, 1));
        }
    }
}
