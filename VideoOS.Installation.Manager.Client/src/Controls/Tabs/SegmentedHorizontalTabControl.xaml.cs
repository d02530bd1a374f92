/*
 * A user control that wraps an inner TabControl named PART_TabControl. It mirrors that control's
 * selection into SelectedTab, which binds two-way by default. Selection flows both ways: setting
 * SelectedTab pushes the item into the TabControl, and a user selection raises SelectionChanged,
 * whose handler writes SelectedTab back. TabItems only carries the collection for binding.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.Installation.Manager.Client.Controls.Tabs
{
    public partial class SegmentedHorizontalTabControl : UserControl
    {
        /// <summary>
        /// There is no default collection, so TabItems is null until a collection is assigned or
        /// bound.
        /// </summary>
        public static readonly DependencyProperty TabItemsProperty =
            DependencyProperty.Register(
                nameof(TabItems),
                typeof(ObservableCollection<SegmentedTabItem>),
                typeof(SegmentedHorizontalTabControl),
                new PropertyMetadata(null));

        // Dependency property for SelectedTab two-way binding
        public static readonly DependencyProperty SelectedTabProperty =
            DependencyProperty.Register(
                nameof(SelectedTab),
                typeof(SegmentedTabItem),
                typeof(SegmentedHorizontalTabControl),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedTabChanged));

        public SegmentedHorizontalTabControl()
        {
            InitializeComponent();
            // The handler is subscribed after InitializeComponent because PART_TabControl is
            // assigned only there.
            PART_TabControl.SelectionChanged += TabControl_SelectionChanged;
        }

        public ObservableCollection<SegmentedTabItem> TabItems
        {
            get => (ObservableCollection<SegmentedTabItem>)GetValue(TabItemsProperty);
            set => SetValue(TabItemsProperty, value);
        }

        public SegmentedTabItem SelectedTab
        {
            get => (SegmentedTabItem)GetValue(SelectedTabProperty);
            set => SetValue(SelectedTabProperty, value);
        }

        private static void OnSelectedTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SegmentedHorizontalTabControl control = (SegmentedHorizontalTabControl)d;
            // Sync the TabControl.SelectedItem when the dependency property changes
            if (control.PART_TabControl.SelectedItem != e.NewValue)
            {
                control.PART_TabControl.SelectedItem = e.NewValue;
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not a SegmentedTabItem, including null when nothing is selected,
            // leaves SelectedTab unchanged.
            if (PART_TabControl.SelectedItem is SegmentedTabItem selectedTab)
            {
                SelectedTab = selectedTab;
            }
        }
    }
}
