/*
 * Code-behind for the system-requirements step. On first load it hands the view-model's tab items
 * to the result tab control and runs the requirement checks. Clicks can expand or collapse a host
 * row or jump to the details view. A hosts help popup stays open while the pointer is over its
 * icon or its content. Pointer presence is tracked in two flags set by the enter and leave
 * handlers, and the 200 ms timer closes the popup only when both flags are false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

public partial class SystemRequirementsView : UserControl
{
    private readonly DispatcherTimer _popupCloseTimer;
    private bool _isPointerOverHelpIcon;
    private bool _isPointerOverPopup;
    /// <summary>
    /// Guards OnLoaded, since Loaded can fire again when the control is re-added to the visual
    /// tree; it is set before the await so the checks start only once.
    /// </summary>
    private bool _checksStarted;

    public SystemRequirementsView()
    {
        InitializeComponent();
        _popupCloseTimer = new DispatcherTimer
        {
            Interval = System.TimeSpan.FromMilliseconds(200),
        };
        _popupCloseTimer.Tick += PopupCloseTimer_Tick;

        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_checksStarted || DataContext is not SystemRequirementsViewModel viewModel)
            return;

        var tab = FindName("_resultTabControl") as VideoOS.Platform.UI.Controls.VideoOSTabControlPrimaryHorizontalLarge;
        if (tab != null) tab.ItemsSource = viewModel.TabItems;

        _checksStarted = true;

        try
        {
            // Exceptions from the checks are caught here because an exception escaping this async
            // void handler would reach the dispatcher unhandled.
            await viewModel.RunChecksAsync();
        }
        catch (System.Exception)
        {
        }
    }

    private void OnHostHeaderClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement header)
            return;
        if (header.DataContext is HostRequirementsViewModel host)
            host.IsExpanded = !host.IsExpanded;
    }

    private void OnHostCountsAreaClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is SystemRequirementsViewModel viewModel)
            viewModel.GoToDetailsCommand.Execute(null);
    }

    private void HostsHelpIcon_MouseEnter(object sender, MouseEventArgs e)
    {
        _isPointerOverHelpIcon = true;
        _popupCloseTimer.Stop();
        HostsHelpPopup.IsOpen = true;
    }

    private void HostsHelpIcon_MouseLeave(object sender, MouseEventArgs e)
    {
        _isPointerOverHelpIcon = false;
        _popupCloseTimer.Start();
    }

    private void HostsHelpPopupContent_MouseEnter(object sender, MouseEventArgs e)
    {
        _isPointerOverPopup = true;
        _popupCloseTimer.Stop();
    }

    private void HostsHelpPopupContent_MouseLeave(object sender, MouseEventArgs e)
    {
        _isPointerOverPopup = false;
        _popupCloseTimer.Start();
    }

    private void PopupCloseTimer_Tick(object? sender, System.EventArgs e)
    {
        _popupCloseTimer.Stop();
        if (!_isPointerOverHelpIcon && !_isPointerOverPopup)
            HostsHelpPopup.IsOpen = false;
    }
}
