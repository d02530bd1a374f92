/*
 * Code-behind for a WPF dialog that shows installation progress per host. When the dialog loads,
 * it binds the result tabs to the view model and watches the view model's IsComplete. Once the
 * install is complete, the empty action list is replaced with an Export Report button and a Close
 * button. Export Report opens a menu that runs the view model's PDF or CSV export command. A hover
 * help popup stays open through a short close timer, and closing the dialog detaches everything
 * from the view model.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels.Calbevia;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Platform.UI.Controls;
namespace VideoOS.Installation.Manager.Client.MVVM.Views.Calbevia
{
    /// <summary>
    /// Interaction logic for InstallProcessDialog.xaml
    /// </summary>
    public partial class InstallProcessDialog : VideoOSDialog
    {
        /// <summary>
        /// Delays closing the hosts help popup so the pointer can cross from the icon to the popup
        /// content without the popup closing. Entering either element stops the timer, and leaving
        /// either one restarts it.
        /// </summary>
        private readonly DispatcherTimer _hostsHelpPopupCloseTimer;

        public InstallProcessDialog(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            // Starts with an empty action list, so no buttons appear until the install is
            // complete.
            SetupDialogActions();
            _hostsHelpPopupCloseTimer = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = System.TimeSpan.FromMilliseconds(100)
            };
            _hostsHelpPopupCloseTimer.Tick += OnHostsHelpPopupCloseTimerTick;
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        /// <summary>
        /// The cast throws if DataContext is not an InstallProcessViewModel, so DataContext must be
        /// set before Loaded and before any handler that uses this property.
        /// </summary>
        private InstallProcessViewModel ViewModel => (InstallProcessViewModel)DataContext;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _resultTabControl.ItemsSource = ViewModel.TabItems;

            // Subscribe to ViewModel property changes
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;

            // If already complete, show buttons immediately
            if (ViewModel.IsComplete)
            {
                ShowDialogActionButtons();
            }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Detaching first means later view model notifications no longer reach this closed
            // dialog.
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            ViewModel.Unsubscribe();
            ComponentsViewModel.ClearActiveInstallProcessVm(ViewModel);
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Both checks are needed, so a change that sets IsComplete to false adds no buttons.
            if (e.PropertyName == nameof(InstallProcessViewModel.IsComplete) && ViewModel.IsComplete)
            {
                ShowDialogActionButtons();
            }
        }

        private void SetupDialogActions()
        {
            DialogActions = new List<VideoOSDialogActionBase>();
        }

        private void ShowDialogActionButtons()
        {
            // Export Report with chevron (left)
            var exportReportButton = new VideoOSDialogActionButtonSecondary
            {
                Text = Properties.Resources.ExportReport,
                AutomationId = "_buttonExportReport",
                IconSource = new VideoOSIconBitmapSource
                {
                    BitmapSource = new BitmapImage(new System.Uri("pack://application:,,,/VideoOS.Installation.Manager.Client;component/Resources/Icons/Chevron_Down.png"))
                }
            };
            exportReportButton.Click += OnExportReportClick;

            // Close button (right) - primary button
            var closeButton = new VideoOSDialogActionButtonPrimary
            {
                Text = Properties.Resources.Close,
                AutomationId = "_buttonClose"
            };
            closeButton.Click += OnCloseButtonClick;

            // Assigning a fresh collection, rather than adding to the existing one, means a
            // repeated call replaces the buttons instead of duplicating them.
            DialogActions = [exportReportButton, closeButton];
        }

        private void OnHostHeaderClick(object sender, MouseButtonEventArgs e)
        {
            // Clicks whose element is not bound to a HostInstallStatusItem are ignored; otherwise
            // the click toggles that host's expansion state.
            if (sender is FrameworkElement element && element.DataContext is HostInstallStatusItem hostStatus)
            {
                hostStatus.IsExpanded = !hostStatus.IsExpanded;
            }
        }

        private void OnExportReportClick(object sender, System.EventArgs e)
        {
            // Show context menu with export options
            var contextMenu = new VideoOSContextMenuSmall();
            
            var exportPdfItem = new VideoOSContextMenuItem
            {
                Data = Properties.Resources.ExportAsPdf
            };
            exportPdfItem.Click += (_, _) => ViewModel.ExportPdfCommand.Execute(null);
            
            var exportCsvItem = new VideoOSContextMenuItem
            {
                Data = Properties.Resources.ExportAsCsv
            };
            exportCsvItem.Click += (_, _) => ViewModel.ExportCsvCommand.Execute(null);
            
            contextMenu.Items.Add(exportPdfItem);
            contextMenu.Items.Add(exportCsvItem);
            
            contextMenu.Placement = PlacementMode.MousePoint;
            contextMenu.IsOpen = true;
        }

        private void OnCloseButtonClick(object sender, System.EventArgs e)
        {
            Close();
        }

        private void OnHostCountsAreaClick(object sender, MouseButtonEventArgs e)
        {
            // Pattern matching here, instead of the casting ViewModel property, means a different
            // DataContext does nothing rather than throwing.
            if (DataContext is InstallProcessViewModel viewModel)
            {
                viewModel.GoToDetailsCommand.Execute(null);
            }
        }

        private void HostsHelpIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            _hostsHelpPopupCloseTimer.Stop();
            HostsHelpPopup.IsOpen = true;
        }

        private void HostsHelpIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            _hostsHelpPopupCloseTimer.Start();
        }

        private void HostsHelpPopupContent_MouseEnter(object sender, MouseEventArgs e)
        {
            _hostsHelpPopupCloseTimer.Stop();
        }

        private void HostsHelpPopupContent_MouseLeave(object sender, MouseEventArgs e)
        {
            _hostsHelpPopupCloseTimer.Start();
        }

        private void OnHostsHelpPopupCloseTimerTick(object sender, System.EventArgs e)
        {
            _hostsHelpPopupCloseTimer.Stop();
            // Stopping first makes each Start produce a single tick. For example, if the pointer
            // leaves the icon at 0 ms and enters the popup content at 60 ms, the timer is stopped
            // before its 100 ms tick and the popup stays open. If the pointer enters neither
            // element, the tick closes the popup.
            if (!HostsHelpIcon.IsMouseOver && !HostsHelpPopupContent.IsMouseOver)
            {
                HostsHelpPopup.IsOpen = false;
            }
        }
    }
}
