/*
 * Scrolls the up-to-date components table back to its first item whenever the current view model
 * raises ScrollToTopRequested, moving that subscription along when the DataContext changes.
 */
using System.Windows;
using System.Windows.Controls;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;

namespace VideoOS.Installation.Manager.Client.MVVM.Views;

public partial class UpToDateComponentsView : UserControl
{
    public UpToDateComponentsView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is UpToDateComponentsViewModel oldViewModel)
        {
            oldViewModel.ScrollToTopRequested -= OnScrollToTopRequested;
        }

        if (e.NewValue is UpToDateComponentsViewModel newViewModel)
        {
            newViewModel.ScrollToTopRequested += OnScrollToTopRequested;
        }
    }

    private void OnScrollToTopRequested()
    {
        // Queued at Background priority so the scroll runs after work queued at higher priority;
        // nothing happens when the table has no item source or the collection is empty.
        Dispatcher.BeginInvoke(() =>
        {
            if (UpToDateTable?.ItemsSource != null)
            {
                // The first item is read through the view model type, not through the table's own
                // items.
                var first = UpToDateComponentsViewModel.UpToDateComponents.FirstOrDefault();
                if (first != null)
                {
                    UpToDateTable.ScrollIntoView(first);
                }
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }
}
