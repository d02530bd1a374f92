using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;

namespace VideoOS.Installation.Manager.Client.MVVM.Views
{
    /// <summary>
    /// Interaction logic for NewComponentsView.xaml
    /// </summary>
    public partial class NewComponentsView
    {
        /// <summary>
        /// Created on each Loaded and disposed on Unloaded, so reloading the view never leaves two
        /// syncs attached.
        /// </summary>
        private IDisposable? _headerCheckboxSyncDisposable;
        /// <summary>
        /// Null while the DataContext is not a NewComponentsViewModel; the lambdas read it anew on
        /// every call.
        /// </summary>
        private NewComponentsViewModel? ViewModel => DataContext as NewComponentsViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="NewComponentsView"/> class.
        /// </summary>
        public NewComponentsView()
        {
            InitializeComponent();

            Loaded += NewComponentsView_Loaded;
            Unloaded += NewComponentsView_Unloaded;
        }

        /// <summary>
        /// Attach the header checkbox sync helper when the view is loaded.
        /// </summary>
        private void NewComponentsView_Loaded(object sender, RoutedEventArgs e)
        {
            // The getters are lambdas so the helper sees the current selection and table, not the
            // values at load time.
            _headerCheckboxSyncDisposable = HeaderCheckboxHelper.AttachHeaderCheckboxSync(
                viewModel: ViewModel,
                getSelectedComponentItem: () => ViewModel?.SelectedComponentItem,
                getHostsTable: () => HostsTable,
                selectedComponentPropertyName: nameof(NewComponentsViewModel.SelectedComponentItem)
            );
        }

        /// <summary>
        /// Dispose the header checkbox sync helper when the view is unloaded.
        /// </summary>
        private void NewComponentsView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Setting it to null makes a second Unloaded without a new Loaded harmless.
            _headerCheckboxSyncDisposable?.Dispose();
            _headerCheckboxSyncDisposable = null;
        }

        /// <summary>
        /// Handle hosts table selection by click.
        /// </summary>
        private void HostsTable_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handled in the preview phase so a click anywhere on a row goes to the checkbox
            // selection logic.
            ControlManager.HandleTableWithCheckboxColumnSelection(e, HostsTable);
        }
    }
}
