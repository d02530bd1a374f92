using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using VideoOS.Installation.Manager.Client.Controls.Tabs;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.Views
{
    /// <summary>
    /// Interaction logic for ComponentsView.xaml
    /// </summary>
    public partial class ComponentsView
    {
        /// <summary>
        /// Stays null until the badge is first attached; visibility updates before then only retry
        /// attachment.
        /// </summary>
        private BadgeAdorner? _badgeAdorner;
        private FrameworkElement? _badgeTarget;
        /// <summary>
        /// Set once the adorner is added and never cleared, so every attach path becomes a no-op
        /// afterwards.
        /// </summary>
        private bool _badgeAttached;

        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentsView"/> class.
        /// </summary>
        public ComponentsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialize the tab control ItemsSource when the view is loaded.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a ComponentsViewModel no tabs are bound and no attach triggers are hooked,
            // so no badge ever appears.
            if (DataContext is not ComponentsViewModel viewModel)
            {
                return;
            }

            _statusTabControl.ItemsSource = viewModel.ComponentStatusTabItems;

            // Set up more aggressive initialization
            _statusTabControl.IsVisibleChanged += StatusTabControl_IsVisibleChanged;
            // Size, visibility and layout events are all retry points, because the tab header text
            // may not be laid out when Loaded fires.
            _statusTabControl.SizeChanged += StatusTabControl_SizeChanged;
            _statusTabControl.LayoutUpdated += StatusTabControl_LayoutUpdated;

            // Subscribe to ViewModel property changes to update badge visibility
            viewModel.PropertyChanged += (_, args) =>
            {
                // Only HasUpdates matters here; other property changes leave the badge as it is.
                if (args.PropertyName == nameof(ComponentsViewModel.HasUpdates))
                {
                    UpdateBadgeVisibility(viewModel.HasUpdates);
                }
            };

            // Force initialization immediately
            TryAttachBadge();
        }

        /// <summary>
        /// Intensively try to initialize visual tree access
        /// </summary>
        private void StatusTabControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only becoming visible is a useful moment; hiding cannot produce a laid-out header.
            if ((bool)e.NewValue)
            {
                TryAttachBadge();
            }
        }

        private void StatusTabControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero-sized control has no measurable header yet, so attaching would fail.
            if (e.NewSize is {Width: > 0, Height: > 0})
            {
                TryAttachBadge();
            }
        }

        private void StatusTabControl_LayoutUpdated(object sender, EventArgs e)
        {
            // LayoutUpdated fires very often; the flag check keeps it cheap once the badge exists.
            if (!_badgeAttached && _statusTabControl.ActualWidth > 0)
            {
                TryAttachBadge();
            }
        }

        /// <summary>
        /// Try to attach the badge to the first tab
        /// </summary>
        private void TryAttachBadge()
        {
            if (_badgeAttached)
            {
                return;
            }

            // A control with no size has no realized tab headers to adorn.
            if (_statusTabControl.ActualWidth <= 0 || _statusTabControl.ActualHeight <= 0)
            {
                return;
            }

            // Deferred to Render priority so the header template has been applied before the
            // visual tree is searched.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, AttachBadgeToFirstTab);
        }

        /// <summary>
        /// Attach badge to the first tab
        /// </summary>
        private void AttachBadgeToFirstTab()
        {
            // Several queued BeginInvoke calls can land here; only the first that succeeds
            // attaches.
            if (_badgeAttached)
            {
                return;
            }

            // Forces a layout pass so header TextBlocks have a nonzero ActualWidth when filtered.
            _statusTabControl.UpdateLayout();

            // Search for the first TextBlock in the TabControl
            var firstTabTextBlock = FindFirstTabTextBlock(_statusTabControl);

            // If no runtime element can be leveraged as a target, disregard badge attachment
            _badgeTarget = firstTabTextBlock;

            // Leaves the flag false so a later event can retry.
            if (_badgeTarget is null || _badgeTarget.ActualWidth <= 0)
            {
                return;
            }

            AddBadgeAdorner();
        }

        /// <summary>
        /// Add a badge adorner
        /// </summary>
        private void AddBadgeAdorner()
        {
            // Some views are not hosted under an adorner layer; then no badge is added and the
            // flag stays false.
            if (_badgeTarget is null || _badgeAttached)
            {
                return;
            }

            var adornerLayer = AdornerLayer.GetAdornerLayer(_badgeTarget);
            if (adornerLayer is null)
            {
                return;
            }

            // delete any existing badge adorner
            var existingAdorners = adornerLayer.GetAdorners(_badgeTarget);
            // Removes a leftover badge on the same element so two are never drawn.
            var existingBadge = existingAdorners?.OfType<BadgeAdorner>().FirstOrDefault();
            if (existingBadge is not null)
            {
                adornerLayer.Remove(existingBadge);
            }

            _badgeAdorner = new BadgeAdorner(_badgeTarget);
            adornerLayer.Add(_badgeAdorner);

            // Set before the visibility lookup and handler removal, and only after the adorner is
            // in the layer.
            _badgeAttached = true;

            // Update to reflect the current ViewModel state
            var isVisible = (DataContext as ComponentsViewModel)?.HasUpdates ?? true;
            _badgeAdorner.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;

            // Unsubscribe from events once badge is attached
            _statusTabControl.IsVisibleChanged -= StatusTabControl_IsVisibleChanged;
            // These retry hooks are removed only after a successful attach; failed attempts keep
            // them in place.
            _statusTabControl.SizeChanged -= StatusTabControl_SizeChanged;
            _statusTabControl.LayoutUpdated -= StatusTabControl_LayoutUpdated;
        }

        /// <summary>
        /// Update the badge visibility in response to ViewModel changes
        /// </summary>
        private void UpdateBadgeVisibility(bool isVisible)
        {
            // Before the adorner exists the new value is not stored; AddBadgeAdorner reads
            // HasUpdates itself when it attaches.
            if (_badgeAdorner is not null)
            {
                // Update visibility directly
                _badgeAdorner.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;

                // Ensure the adorner is re-rendered
                _badgeAdorner.InvalidateVisual();
            }
            else
            {
                // If no badge adorner exists, try creating one
                if (!_badgeAttached)
                {
                    // Goes through the same size check, so this is a no-op while the control has
                    // no size.
                    TryAttachBadge();
                }
            }
        }

        /// <summary>
        /// Find the first TextBlock of the TabControl header
        /// </summary>
        private static FrameworkElement? FindFirstTabTextBlock(FrameworkElement root)
        {
            // Layout must be current or every TextBlock would still report a zero width.
            root.UpdateLayout();

            // Depth-first order makes the first match the header text of the first tab in the
            // visual tree.
            var allTextBlocks = FindVisualDescendants<TextBlock>(root);

            // Skips collapsed and empty TextBlocks; the result is null if none qualify.
            var visibleTextBlocks = allTextBlocks
                .Where(tb => tb.ActualWidth > 0 && !string.IsNullOrWhiteSpace(tb.Text))
                .ToList();

            return visibleTextBlocks.FirstOrDefault();
        }

        /// <summary>
        /// Find all descendant elements of the specified type
        /// </summary>
        private static IEnumerable<T> FindVisualDescendants<T>(DependencyObject root)
            where T : DependencyObject
        {
            // Lazy and recursive, so a deep tree costs one stack frame per level.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);

                if (child is T result)
                {
                    yield return result;
                }

                foreach (var descendant in FindVisualDescendants<T>(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
