// Stands in for the table of the maker's UI library (VideoOS.Platform.UI.Controls): a WPF DataGrid
// whose columns come from a bindable list, and whose rows can be marked with check boxes
// (MarkedItems), each change of the marks running SelectionChangedCommand with the table.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace VideoOS.Platform.UI.Controls;

public class VideoOSTable : DataGrid
{
    public enum SortDirections
    {
        Ascending
    }

    public static readonly DependencyProperty TableColumnsProperty = DependencyProperty.Register(
        nameof(TableColumns), typeof(IEnumerable<VideoOSTableColumnBase>), typeof(VideoOSTable),
        new PropertyMetadata(null, (d, _) => ((VideoOSTable)d).FillColumns()));

    public static readonly DependencyProperty SelectionChangedCommandProperty = DependencyProperty.Register(
        nameof(SelectionChangedCommand), typeof(ICommand), typeof(VideoOSTable));

    public VideoOSTable()
    {
        AutoGenerateColumns = false;
        IsReadOnly = true;
        CanUserAddRows = false;
        HeadersVisibility = DataGridHeadersVisibility.Column;
        MarkedItems.CollectionChanged += OnMarkedItemsChanged;
    }

    /// <summary>The columns shown, in order.</summary>
    public IEnumerable<VideoOSTableColumnBase>? TableColumns
    {
        get => (IEnumerable<VideoOSTableColumnBase>?)GetValue(TableColumnsProperty);
        set => SetValue(TableColumnsProperty, value);
    }

    /// <summary>Run with this table as parameter whenever the marked rows change.</summary>
    public ICommand? SelectionChangedCommand
    {
        get => (ICommand?)GetValue(SelectionChangedCommandProperty);
        set => SetValue(SelectionChangedCommandProperty, value);
    }

    /// <summary>The rows whose mark box is checked.</summary>
    public ObservableCollection<object> MarkedItems { get; } = new();

    private void FillColumns()
    {
        Columns.Clear();
        Items.SortDescriptions.Clear();
        foreach (var column in TableColumns ?? [])
        {
            // A column list may be shared by tables shown one at a time: the column moves to this one.
            column.Owner?.Columns.Remove(column);
            Columns.Add(column);
            if (column.PrimarySortDirection.HasValue && !string.IsNullOrEmpty(column.ItemDataPropertyName))
            {
                Items.SortDescriptions.Add(new SortDescription(column.ItemDataPropertyName, ListSortDirection.Ascending));
                column.SortDirection = ListSortDirection.Ascending;
            }
        }
    }

    private void OnMarkedItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (SelectionChangedCommand?.CanExecute(this) == true)
        {
            SelectionChangedCommand.Execute(this);
        }
    }
}

/// <summary>Base of the table's columns: the row property a column shows and sorts by.</summary>
public abstract class VideoOSTableColumnBase : DataGridColumn
{
    private string? _itemDataPropertyName;

    /// <summary>The table the column is in, if any.</summary>
    internal DataGrid? Owner => DataGridOwner;

    /// <summary>Name of the row item's property this column shows and sorts by.</summary>
    public string? ItemDataPropertyName
    {
        get => _itemDataPropertyName;
        set
        {
            _itemDataPropertyName = value;
            SortMemberPath = value;
        }
    }

    public bool IsSortable
    {
        get => CanUserSort;
        set => CanUserSort = value;
    }

    /// <summary>When set, the table starts sorted by this column.</summary>
    public VideoOSTable.SortDirections? PrimarySortDirection { get; set; }

    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;

    protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) => GenerateElement(cell, dataItem);
}

/// <summary>Column drawing each row through <see cref="CellTemplate"/> (the row item is the template's data).</summary>
public class VideoOSTableTemplateColumn : VideoOSTableColumnBase
{
    public DataTemplate? CellTemplate { get; set; }

    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem) =>
        new ContentPresenter { Content = dataItem, ContentTemplate = CellTemplate, HorizontalAlignment = HorizontalAlignment };
}

/// <summary>Column showing the row item's <see cref="ItemTextPropertyName"/> property as text, sorted by it.</summary>
public class VideoOSTableTextColumn : VideoOSTableColumnBase
{
    private string? _itemTextPropertyName;

    public string? ItemTextPropertyName
    {
        get => _itemTextPropertyName;
        set
        {
            _itemTextPropertyName = value;
            SortMemberPath = value;
        }
    }

    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var text = new TextBlock { HorizontalAlignment = HorizontalAlignment, VerticalAlignment = VerticalAlignment.Center };
        if (!string.IsNullOrEmpty(ItemTextPropertyName))
        {
            text.SetBinding(TextBlock.TextProperty, new Binding(ItemTextPropertyName));
        }
        return text;
    }
}

/// <summary>Column of check boxes that mark rows: checked rows are the table's MarkedItems.</summary>
public class VideoOSTableMarkColumn : VideoOSTableColumnBase
{
    public VideoOSTableMarkColumn()
    {
        CanUserSort = false;
        Width = DataGridLength.SizeToCells;
    }

    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var table = DataGridOwner as VideoOSTable;
        var box = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        if (table == null)
        {
            return box;
        }
        void Refresh(object? s, NotifyCollectionChangedEventArgs? e) => box.IsChecked = table.MarkedItems.Contains(box.DataContext);
        box.Loaded += (_, _) =>
        {
            Refresh(null, null);
            table.MarkedItems.CollectionChanged += Refresh;
        };
        box.Unloaded += (_, _) => table.MarkedItems.CollectionChanged -= Refresh;
        box.DataContextChanged += (_, _) => Refresh(null, null);
        box.Checked += (_, _) =>
        {
            if (!table.MarkedItems.Contains(box.DataContext)) table.MarkedItems.Add(box.DataContext);
        };
        box.Unchecked += (_, _) => table.MarkedItems.Remove(box.DataContext);
        return box;
    }
}
