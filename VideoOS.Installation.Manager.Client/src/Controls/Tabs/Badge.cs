/*
 * Attached properties that draw a badge dot on a FrameworkElement by placing a BadgeAdorner in its
 * adorner layer. Setting IsBadgeVisible adds or removes that adorner. If the element is not loaded
 * yet, the add waits for its Loaded event. UseAdorner is true by default and gates the whole
 * mechanism; setting it to false removes an existing adorner at once. Before each add, the code
 * looks for a BadgeAdorner already on the element and skips the add if one is found.
 */
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace VideoOS.Installation.Manager.Client.Controls.Tabs;

public static class Badge
{
    public static readonly DependencyProperty IsBadgeVisibleProperty =
        DependencyProperty.RegisterAttached("IsBadgeVisible", typeof(bool), typeof(Badge),
            new PropertyMetadata(false, OnIsBadgeVisibleChanged));

    public static readonly DependencyProperty UseAdornerProperty =
        DependencyProperty.RegisterAttached("UseAdorner", typeof(bool), typeof(Badge),
            new PropertyMetadata(true, OnUseAdornerChanged));

    public static void SetIsBadgeVisible(DependencyObject obj, bool value) =>
        obj.SetValue(IsBadgeVisibleProperty, value);

    public static bool GetIsBadgeVisible(DependencyObject obj) =>
        (bool)obj.GetValue(IsBadgeVisibleProperty);

    public static void SetUseAdorner(DependencyObject obj, bool value) =>
        obj.SetValue(UseAdornerProperty, value);

    public static bool GetUseAdorner(DependencyObject obj) =>
        (bool)obj.GetValue(UseAdornerProperty);

    private static void OnIsBadgeVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only FrameworkElement targets are handled, because IsLoaded and the Loaded event are
        // needed below. On any other object the property is stored but ignored.
        if (d is not FrameworkElement element)
            return;

        if (!GetUseAdorner(element))
        {
            RemoveBadgeAdorner(element);
            return;
        }

        var layer = AdornerLayer.GetAdornerLayer(element);
        // If no adorner layer is found, nothing can be added or removed, and no deferred add is
        // set up either.
        if (layer == null) return;

        var existingAdorner = layer.GetAdorners(element)?
            .OfType<BadgeAdorner>()
            .FirstOrDefault();

        if ((bool)e.NewValue)
        {
            if (existingAdorner == null)
            {
                if (!element.IsLoaded)
                {
                    // The handler is declared before it is assigned so the lambda can unsubscribe
                    // itself. As a result it runs on the first Loaded only.
                    RoutedEventHandler handler = null;
                    handler = (_, _) =>
                    {
                        element.Loaded -= handler;
                        // The layer is fetched afresh at load time instead of reusing the earlier
                        // one. The type check stops a badge that was added in the meantime from
                        // being doubled.
                        var innerLayer = AdornerLayer.GetAdornerLayer(element);
                        if (innerLayer != null &&
                            innerLayer.GetAdorners(element)?.OfType<BadgeAdorner>().FirstOrDefault() == null)
                        {
                            innerLayer.Add(new BadgeAdorner(element));
                        }
                    };
                    element.Loaded += handler;
                    return;
                }

                layer.Add(new BadgeAdorner(element));
            }
        }
        else
        {
            if (existingAdorner != null)
                layer.Remove(existingAdorner);
        }
    }

    private static void OnUseAdornerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to false acts here. Turning UseAdorner back on adds nothing until
        // IsBadgeVisible itself changes.
        if (d is FrameworkElement element && e.NewValue is bool useAdorner && !useAdorner)
        {
            RemoveBadgeAdorner(element);
        }
    }

    private static void RemoveBadgeAdorner(FrameworkElement element)
    {
        var layer = AdornerLayer.GetAdornerLayer(element);
        // The null-conditional calls make this a no-op when the element has no adorner layer. Only
        // the first BadgeAdorner found is removed.
        var adorner = layer?.GetAdorners(element)?
            .OfType<BadgeAdorner>()
            .FirstOrDefault();

        if (adorner != null)
            layer.Remove(adorner);
    }
}
