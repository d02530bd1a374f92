using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;

namespace VideoOS.Installation.Manager.Client.MVVM.Views
{
    /// <summary>
    /// Interaction logic for OverviewView.xaml
    /// </summary>
    public partial class OverviewView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OverviewView"/> class.
        /// </summary>
        public OverviewView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Restart hosts option clicked.
        /// </summary>
        private void Restart_Click(object sender, EventArgs e)
        {
            // Clicks with any other DataContext do nothing.
            if (DataContext is OverviewViewModel viewModel)
            {
                // The null parameter means the command takes its target hosts from view model
                // state.
                viewModel.RestartHostsCommand.Execute(null);
            }
        }

        /// <summary>
        /// Remove hosts option clicked.
        /// </summary>
        private void Remove_Click(object sender, EventArgs e)
        {
            if (DataContext is OverviewViewModel viewModel)
            {
                viewModel.RemoveHostsCommand.Execute(null);
            }
        }

        /// <summary>
        /// Handle hosts table selection by click.
        /// </summary>
        private void HostsTable_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ControlManager.HandleTableWithCheckboxColumnSelection(e, HostsTable);
        }
    }
}
