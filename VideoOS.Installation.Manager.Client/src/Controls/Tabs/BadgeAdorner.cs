/*
 * An adorner that paints a filled dot just past the top-right corner of a FrameworkElement. It
 * redraws when the element's size or visibility changes. It draws nothing while the element is
 * hidden or has zero width or height.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace VideoOS.Installation.Manager.Client.Controls.Tabs;

public sealed class BadgeAdorner : Adorner
{
    private const double DOT_DIAMETER = 8;
    private const double HORIZONTAL_OFFSET = 4;
    private const double VERTICAL_OFFSET = 0;
    
    // Cached brush (no standalone dot color in resources)
    private static readonly Brush _badgeBrush = 
        new SolidColorBrush(Color.FromRgb(
            93,
            116,
            125));

    public BadgeAdorner(UIElement adornedElement) : base(adornedElement)
    {
        // The adorner is not hit-testable, so clicks pass through the dot to whatever is beneath
        // it.
        IsHitTestVisible = false;
        _badgeBrush.Freeze();

        // Handle dynamic size changes
        if (AdornedElement is FrameworkElement fe)
        {
            fe.SizeChanged += (_, _) => InvalidateVisual();
            fe.IsVisibleChanged += (_, _) => InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        if (Visibility != Visibility.Visible)
            return;

        if (AdornedElement is not FrameworkElement fe || !fe.IsVisible)
            return;

        // Get current size
        double width = fe.ActualWidth;
        double height = fe.ActualHeight;
        if (width <= 0 || height <= 0)
            return;

        // Position: top-right + offsets
        double x = width + HORIZONTAL_OFFSET + DOT_DIAMETER / 2;
        double y = VERTICAL_OFFSET + DOT_DIAMETER / 2;
        Point dotCenter = new Point(x, y);

        // Draw filled circle
        drawingContext.DrawEllipse(_badgeBrush, null, dotCenter, DOT_DIAMETER / 2, DOT_DIAMETER / 2);
    }
}
