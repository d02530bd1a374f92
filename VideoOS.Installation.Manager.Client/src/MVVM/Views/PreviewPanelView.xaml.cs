using System.Windows;
using System.Windows.Controls;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.Views
{
    /// <summary>
    /// Interaction logic for PreviewPanelView.xaml
    /// </summary>
    public partial class PreviewPanelView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PreviewPanelView"/> class.
        /// </summary>
        public PreviewPanelView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handle the selection changed event of the table.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="routedEventArgs">The event arguments.</param>
        private void HostsTable_SelectionChanged(object sender, RoutedEventArgs routedEventArgs)
        {
            // clear any selection to avoid auto-scroll and highlight
            if (sender is VideoOSTable table)
            {
                // Clearing both the single item and the whole selection stops the table from
                // highlighting and scrolling to a clicked row.
                table.SelectedItem = null;
                table.UnselectAll();
            }
        }
    }
}
