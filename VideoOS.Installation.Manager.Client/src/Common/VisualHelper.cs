using System.Windows;
using System.Windows.Media;

namespace VideoOS.Installation.Manager.Client.Common
{
    /// <summary>
    /// Searches the visual tree: up for the nearest ancestor of a type (starting with the element
    /// itself), down (depth first) for the first descendant of a type.
    /// </summary>
    public static class VisualHelper
    {
        public static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T found)
                {
                    return found;
                }
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        public static T? FindChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                {
                    return found;
                }
                var descendant = FindChild<T>(child);
                if (descendant != null)
                {
                    return descendant;
                }
            }
            return null;
        }
    }
}
