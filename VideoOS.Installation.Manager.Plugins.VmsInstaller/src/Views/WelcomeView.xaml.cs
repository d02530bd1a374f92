/*
 * Code-behind for the welcome step. It binds the view-model and shows a help popup while the
 * pointer is over the help icon or the popup itself, closing it 100 ms after the pointer leaves
 * both. Leaving either element starts the timer and entering either stops it; the tick re-checks
 * IsMouseOver on both before closing. Clicking the learn-more link closes the popup.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

public partial class WelcomeView : UserControl
{
    private readonly DispatcherTimer _helpPopupCloseTimer;

    public WelcomeView(WelcomeViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        _helpPopupCloseTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = System.TimeSpan.FromMilliseconds(100),
        };
        _helpPopupCloseTimer.Tick += OnHelpPopupCloseTimerTick;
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
        // Stopping first makes each tick a single check rather than a repeating one.
        _helpPopupCloseTimer.Stop();
        if (!HelpIcon.IsMouseOver && !HelpPopupContent.IsMouseOver)
            HelpPopup.IsOpen = false;
    }

    private void OnLearnMoreLinkClick(object sender, System.Windows.RoutedEventArgs e) =>
        HelpPopup.IsOpen = false;
}
