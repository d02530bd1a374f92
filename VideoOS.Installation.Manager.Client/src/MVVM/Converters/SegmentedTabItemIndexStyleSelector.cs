/*
 * Picks a style for a tab header from its position, giving the first and last tabs their own
 * styles when those are set and every other tab the default.
 */
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.Converters
{
    public class SegmentedTabItemIndexStyleSelector : StyleSelector
    {
        public Style LeftSegmentStyle { get; set; }
        public Style RightSegmentStyle { get; set; }
        public Style DefaultSegmentStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            var tabControl = ItemsControl.ItemsControlFromItemContainer(container) as TabControl;
            if (tabControl == null) return DefaultSegmentStyle;

            int tabIndex = tabControl.ItemContainerGenerator.IndexFromContainer(container);
            if (tabIndex == 0 && LeftSegmentStyle != null)
                return LeftSegmentStyle;
            // With a single tab, index 0 is also the last, and the left style takes precedence
            // when it is set.
            if (tabIndex == tabControl.Items.Count - 1 && RightSegmentStyle != null)
                return RightSegmentStyle;
            return DefaultSegmentStyle;
        }
    }
}
