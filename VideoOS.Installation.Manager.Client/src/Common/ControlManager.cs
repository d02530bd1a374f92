using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VideoOS.Installation.Manager.Client.MVVM.Views;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.Common
{
    public class ControlManager
    {
        internal static ResourceHolderUserControl ResourceHolderUserControl = new ResourceHolderUserControl();

        /// <summary>
        /// Applies scroll-related settings to a VideoOSTable after its DataGrid is fully loaded.
        /// Defers via Dispatcher so template parts are guaranteed to exist.
        /// </summary>
        internal static void SetTableScrollUnit(VideoOSTable table, ScrollUnit scrollUnit, int rowHeight = 0)
        {
            if (table == null) { return; }
            // The work runs at Loaded priority so the inner DataGrid from the template exists when
            // it is searched for. A rowHeight of 0 keeps the grid's current height.
            table.Dispatcher.BeginInvoke(new Action(() =>
            {
                var dataGrid = VisualHelper.FindChild<DataGrid>(table);
                if (dataGrid == null) { return; }
                if (rowHeight != 0) { dataGrid.RowHeight = rowHeight; }
                // Row virtualization is turned off for these tables, so all rows are realized,
                // which costs more on large lists.
                dataGrid.EnableRowVirtualization = false;
                VirtualizingPanel.SetScrollUnit(dataGrid, scrollUnit);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        public static void HandleTableWithCheckboxColumnSelection(MouseButtonEventArgs e, VideoOSTable table)
        {
            var originalSource = e.OriginalSource as DependencyObject;
            if (originalSource == null)
            {
                return;
            }
            // Find clicked CheckBox or parent.
            var checkBox = VisualHelper.FindAncestor<CheckBox>(originalSource);
            if (checkBox != null)
            {
                // A click inside a checkbox toggles it directly, and a null IsChecked counts as
                // unchecked.
                checkBox.IsChecked = !checkBox.IsChecked.GetValueOrDefault();
            }
            // Find clicked row.
            else if (VisualHelper.FindAncestor<DataGridRow>(originalSource) is DataGridRow row)
            {
                checkBox = VisualHelper.FindChild<CheckBox>(row);
                if (checkBox == null)
                {
                    return;
                }
                // Check if checkBox is the hidden one in Collapsed DataGridTemplateColumn
                Rect bounds = checkBox.TransformToAncestor(table)
                                      .TransformBounds(new Rect(new Point(0, 0), checkBox.RenderSize));
                Rect rect = new Rect(new Point(0, 0), table.RenderSize);
                if (rect.Contains(bounds))
                {
                    // Select row.
                    table.SelectedItem = row.DataContext;

                    e.Handled = true;
                }
                else
                {
                    return;
                }
            }
            else
            {
                return;
            }
            // Clicks on a checkbox, or on a row whose checkbox lies inside the table bounds, end up
            // marked handled; other clicks go through unhandled.
            e.Handled = true;
        }
    }
}
