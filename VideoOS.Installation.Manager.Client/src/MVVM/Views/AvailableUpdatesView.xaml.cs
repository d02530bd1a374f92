/*
 * Code-behind for a view with two tables, one of available versions and one of patches. Each
 * table's preview left-click is handed to ControlManager.HandleTableWithCheckboxColumnSelection
 * along with that table.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.Views
{
    public partial class AvailableUpdatesView : UserControl, IComponentConnector
    {
        public AvailableUpdatesView()
        {
            this.InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Preview events tunnel, so this runs before the table itself reacts to the click.
        /// </summary>
        private void AvailableVersionsTable_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ControlManager.HandleTableWithCheckboxColumnSelection(e, AvailableVersionsTable);
        }
        
        private void AvailablePatchesTable_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ControlManager.HandleTableWithCheckboxColumnSelection(e, AvailablePatchesTable);
        }
    }
}
