/*
 * Lists components whose state is up to date in a filterable, sortable table. The items live in a
 * static collection shared by every instance and are exposed through its default collection view.
 * The overrides pass that collection to base-class helpers for merging, selection, version and
 * component-type handling. UpdateComponents merges new items, pulls in-progress ones to the top
 * and rebuilds the component-type drop-down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels;

public class UpToDateComponentsViewModel : ComponentsTabViewModelBase
{
    /// <summary>
    /// Static, so RemoveDeletedHosts and GetComponentToSelect can reach it without an instance, and
    /// every instance sees the same items.
    /// </summary>
    public static ObservableCollection<ComponentItem> UpToDateComponents { get; set; } = [];

    /// <summary>
    /// GetDefaultView returns the same view for the same collection, so a filter set through one
    /// instance applies to all of them.
    /// </summary>
    public ICollectionView UpToDateComponentsView { get; set; } = CollectionViewSource.GetDefaultView(UpToDateComponents);

    public Collection<VideoOSTableColumnBase> UpToDateComponentsColumns { get; set; } = [];

    /// <summary>
    /// Creates no PreviewPanelViewModel and does not build the component-type drop-down.
    /// </summary>
    public UpToDateComponentsViewModel()
    {
    }

    public UpToDateComponentsViewModel(ComponentsViewModel componentsVM)
        : base(componentsVM)
    {
        PreviewPanelViewModel = new PreviewPanelViewModel(componentsVM, PreviewPanelSource.UpToDate);
        RebuildComponentTypeDropDownItems(UpToDateComponents);
    }

    public event Action? ScrollToTopRequested;

    public override void RefreshCollectionViews()
    {
        UpToDateComponentsView.Refresh();
    }

    /// <summary>
    /// The component name column starts sorted ascending at twice the star width. The last column
    /// has no header and shows the status with a spinner.
    /// </summary>
    public override void InitializeTableColumns()
    {
        ObservableCollection<VideoOSTableColumnBase> columns =
            [
                new VideoOSTableTemplateColumn {
                    Header = Resources.Component,
                    ItemDataPropertyName = nameof(ComponentItem.ComponentName),
                    CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("IconSearchTextBlockCellTemplate"),
                    IsSortable = true,
                    PrimarySortDirection = VideoOSTable.SortDirections.Ascending,
                    Width = new DataGridLength(2, DataGridLengthUnitType.Star)
                },
                new VideoOSTableTextColumn
                {
                    Header = Resources.InstalledVersion,
                    ItemTextPropertyName = nameof(ComponentItem.CurrentVersion),
                    IsSortable = true
                },
                new VideoOSTableTemplateColumn
                {
                   IsSortable = false,
                   CellTemplate = (DataTemplate)ControlManager.ResourceHolderUserControl.FindResource("ComponentStatusWithSpinnerCellTemplate")
                }
            ];

        // The property is replaced with a new collection rather than filled in place.
        UpToDateComponentsColumns = columns;
    }

    public override void ClearTableItems()
    {
        UpToDateComponents.Clear();
        // An empty list leaves the component-type drop-down with no collected types, matching the
        // cleared table.
        RebuildComponentTypeDropDownItems([]);
    }

    public override void SetFilters()
    {
        UpToDateComponentsView.Filter = Filter;
    }

    public override bool Filter(object item)
    {
        if (item is not ComponentItem component)
        {
            return false;
        }

        // Case-insensitive substring match on the name, where empty filter text passes everything.
        // The item must also pass the type and installed-version selections.
        return (string.IsNullOrEmpty(FilteredText) || CultureInfo.CurrentCulture.CompareInfo.IndexOf(component.ComponentName, FilteredText, CompareOptions.OrdinalIgnoreCase) >= 0) &&
               HasSelectedComponentType(component) &&
               HasSelectedInstalledVersion(component);
    }

    public override void SelectComponent(ComponentItem component)
    {
        SelectComponent(UpToDateComponents, component);
    }

    public override void CheckToAddVersions(ComponentItem item)
    {
        CheckToAddInstalledVersion(item);
    }

    internal void UpdateComponents(List<ComponentItem> items)
    {
        UpdateComponents(UpToDateComponents, items, ProductState.UpToDate);

        // Move InProgress components to the top of the list
        List<ComponentItem> inProgressComponents = [.. UpToDateComponents.Where(component => IsComponentStatusInProgress(component.Status))];
        // Each in-progress item is moved to index 0 in list order, which reverses their relative
        // order. For example, in-progress A at index 3 and B at index 5 end up as B then A at the
        // top.
        foreach (ComponentItem component in inProgressComponents)
        {
            UpToDateComponents.Move(UpToDateComponents.IndexOf(component), 0);
        }

        // Asks the view to scroll only when something was moved to the top.
        if (inProgressComponents.Count != 0)
        {
            ScrollToTopRequested?.Invoke();
        }

        // Rebuilt after the merge, so the drop-down reflects the updated items.
        RebuildComponentTypeDropDownItems(UpToDateComponents);
    }

    internal static void RemoveDeletedHosts(string[] hostIds)
    {
        RemoveDeletedHosts(UpToDateComponents, hostIds);
    }

    /// <summary>
    /// Prefers the first in-progress component, which after UpdateComponents is at the top;
    /// otherwise it keeps the earlier selection, which may be null.
    /// </summary>
    internal static ComponentItem? GetComponentToSelect(ComponentItem? previouslySelectedComponent)
    {
        return UpToDateComponents.FirstOrDefault(component => IsComponentStatusInProgress(component.Status)) ?? previouslySelectedComponent;
    }
}
