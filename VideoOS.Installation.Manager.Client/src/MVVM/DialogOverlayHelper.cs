/*
 * Dims a dialog's content with a grid that ignores the mouse. A static map tracks one grid per
 * window, so repeated calls don't stack layers. ShowOverlay adds the grid to a panel near the root
 * of the window's visual tree and records it; HideOverlay detaches it and forgets the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoOS.Installation.Manager.Client.MVVM
{
    internal static class DialogOverlayHelper
    {
        private static readonly Dictionary<Window, Grid> _overlays = new Dictionary<Window, Grid>();

        public static void ShowOverlay(Window dialog)
        {
            if (_overlays.ContainsKey(dialog)) return;
            var panel = FindTemplateRootPanel(dialog);
            // When no panel is found, for example before the window's template has produced visual
            // children, nothing is recorded, so a later call can try again.
            if (panel == null) return;

            var overlay = new Grid
                          {
                              Background = dialog.TryFindResource("VideoOSBrushN0") as Brush ?? new SolidColorBrush(Color.FromArgb(0xB2, 0x00, 0x00, 0x00)),
                              Opacity = 0.7,
                              IsHitTestVisible = false
                          };
            // The high z-index draws the grid above the panel's other children, and turning hit
            // testing off lets clicks pass through it.
            Panel.SetZIndex(overlay, 10000);
            panel.Children.Add(overlay);
            _overlays[dialog] = overlay;
        }

        public static void HideOverlay(Window dialog)
        {
            if (_overlays.TryGetValue(dialog, out var overlay))
            {
                if (overlay.Parent is Panel panel)
                    panel.Children.Remove(overlay);
                _overlays.Remove(dialog);
            }
        }

        private static Panel? FindTemplateRootPanel(Window window)
        {
            if (VisualTreeHelper.GetChildrenCount(window) == 0) return null;
            var child = VisualTreeHelper.GetChild(window, 0);
            if (child is Panel panel) return panel;
            if (child is Decorator dec && dec.Child is Panel inner)
                return inner;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(child); i++)
                if (VisualTreeHelper.GetChild(child, i) is Panel p) return p;
            return null;
        }
    }
}
