/*
 * Code-behind for a modal dialog over a ComponentManagementDialogViewModel, with components and
 * hosts tables and one primary action. The constructor takes the view model as DataContext and
 * mirrors its button text, enabled state and destructive flag onto the primary button, refreshing
 * them on PropertyChanged. Header checkbox sync lives from Loaded to Unloaded. The action closes
 * the dialog with true, except that a non-patch uninstall needs confirmation first.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.Views
{ 
    public partial class ComponentManagementDialog : VideoOSDialog, IComponentConnector
    { 
        /// <summary>
        /// Handle returned by HeaderCheckboxHelper. Disposing it ends the sync, and it is null
        /// outside the span from Loaded to Unloaded.
        /// </summary>
        private IDisposable? _headerCheckboxSyncDisposable;

        private void ComponentManagementDialog_Loaded(object sender, RoutedEventArgs e)
        {
            _headerCheckboxSyncDisposable = HeaderCheckboxHelper.AttachHeaderCheckboxSync(
                ViewModel,
                () => ViewModel.SelectedComponentItem,
                () => HostsTable,
                nameof(ViewModel.SelectedComponentItem));
        }

        private void ComponentManagementDialog_Unloaded(object sender, RoutedEventArgs e)
        {
            _headerCheckboxSyncDisposable?.Dispose();
            _headerCheckboxSyncDisposable = null;
        }

        public ComponentManagementDialog(ComponentManagementDialogViewModel viewModel)
        {
            this.InitializeComponent();

            // The dialog is owned by the application's main window, not by whichever window opens
            // it.
            this.Owner = Application.Current.MainWindow;
            this.DataContext = viewModel;

            // Synchronize the marked items with the IsSelected property of the tabodels
            ViewModel.SyncMarkedItemsWithIsSelected(HostsTable);

            // Update primary button then VM changed
            SetPrimaryButtonProperties();
            SubscribeToViewModelChanges();
            Loaded += ComponentManagementDialog_Loaded;
            Unloaded += ComponentManagementDialog_Unloaded;
        }

        // Helper property
        private ComponentManagementDialogViewModel ViewModel => (ComponentManagementDialogViewModel)DataContext;
        
        private void SetPrimaryButtonProperties()
        {
            if (ViewModel == null || PrimaryActionButton == null) return;
            PrimaryActionButton.Text = ViewModel.ActionButtonText;
            PrimaryActionButton.IsEnabled = ViewModel.UpdateButtonEnabled;
            PrimaryActionButton.IsDestructive = ViewModel.IsDestructiveAction;
        }

        private void SubscribeToViewModelChanges()
        {

            if (ViewModel == null) return;
            // Only changes to the three properties copied by SetPrimaryButtonProperties refresh
            // the button; other notifications are ignored.
            ViewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ComponentManagementDialogViewModel.ActionButtonText) ||
                    e.PropertyName == nameof(ComponentManagementDialogViewModel.UpdateButtonEnabled) ||
                    e.PropertyName == nameof(ComponentManagementDialogViewModel.IsDestructiveAction))
                {
                    SetPrimaryButtonProperties();
                }
            };
        }
        
        private void OnCancelButtonClick(object sender, EventArgs eventArgs)
        {
            DialogResult = false;
            Close();
        }

        private void ActionButtonClick(object sender, EventArgs eventArgs)
        {
            // The uninstall case is recognised by comparing the button's text with the localized
            // Uninstall string, so it follows ActionButtonText. Confirmation is asked whenever the
            // selected row is not a PatchComponentItem, including when nothing is selected;
            // patches go straight to the else branch.
            if (((sender as VideoOSDialogActionButtonPrimary)?.Text == Properties.Resources.Uninstall) && 
                (ComponentsTable.SelectedItem as PatchComponentItem == null) )
            {
                var selectedItem = ComponentsTable.SelectedItem as ComponentItem;
                // The third text names the selected component. With no ComponentItem selected,
                // null is formatted in, which gives an empty name.
                var confirmDialog = new CommonConfirmDialog(this, this.Title, Properties.Resources.UninstallComponent2, Properties.Resources.ConfigurationLost, string.Format(Properties.Resources.UninstallConfirmation, selectedItem?.ComponentName), Properties.Resources.Cancel, Properties.Resources.Uninstall, true, true);
                // Cancelling the confirmation leaves this dialog open with no result set.
                if (confirmDialog.ShowDialog() == true)
                {
                    DialogResult = true;
                    Close();
                }
            }
            else
            {
                DialogResult = true;
                Close();
            }
        }

        private void HostsTable_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ControlManager.HandleTableWithCheckboxColumnSelection(e, HostsTable);
        }        
    }
}   
