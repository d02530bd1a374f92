/*
 * Code-behind for the data-permission step. It binds the view to the supplied view-model and turns
 * clicks on the two choice cards into the view-model's share or do-not-share setting. It keeps a
 * help popup open while the pointer is over either the help icon or the popup, and opens the
 * privacy-policy link with the shell's default handler. Leaving either element starts a short
 * timer rather than closing the popup at once, so the pointer can cross the gap between icon and
 * popup; entering either element stops that timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

public partial class DataPermissionView : UserControl
{
    private readonly DispatcherTimer _helpPopupCloseTimer;

    public DataPermissionView(DataPermissionViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // The 100 ms interval is the grace period the pointer has to move between the help icon
        // and the popup before the popup may close.
        _helpPopupCloseTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = System.TimeSpan.FromMilliseconds(100),
        };
        _helpPopupCloseTimer.Tick += OnHelpPopupCloseTimerTick;
    }

    private void OnShareDataCardClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is DataPermissionViewModel viewModel)
            viewModel.ShareUsageData = true;
    }

    private void OnDoNotShareDataCardClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is DataPermissionViewModel viewModel)
            viewModel.DoNotShareUsageData = true;
    }

    private void HelpIcon_MouseEnter(object sender, MouseEventArgs e)
    {
        _helpPopupCloseTimer.Stop();
        HelpPopup.IsOpen = true;
    }

    private void HelpIcon_MouseLeave(object sender, MouseEventArgs e)
    {
        _helpPopupCloseTimer.Start();
    }

    private void HelpPopupContent_MouseEnter(object sender, MouseEventArgs e)
    {
        _helpPopupCloseTimer.Stop();
    }

    private void HelpPopupContent_MouseLeave(object sender, MouseEventArgs e)
    {
        _helpPopupCloseTimer.Start();
    }

    private void OnHelpPopupCloseTimerTick(object? sender, System.EventArgs e)
    {
        // The timer acts as a one-shot: it is stopped first, and the popup closes only if the
        // pointer is over neither element, so moving from the icon into the popup within 100 ms
        // keeps it open.
        _helpPopupCloseTimer.Stop();
        if (!HelpIcon.IsMouseOver && !HelpPopupContent.IsMouseOver)
            HelpPopup.IsOpen = false;
    }

    private void OnPrivacyPolicyLinkClick(object sender, RoutedEventArgs e)
    {
        HelpPopup.IsOpen = false;
        var url = (DataContext as DataPermissionViewModel)?.PrivacyPolicyUrl;
        if (string.IsNullOrWhiteSpace(url))
            return;

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch (System.Exception)
        {
            // Silently ignore if the browser cannot be launched.
        }
    }
}
