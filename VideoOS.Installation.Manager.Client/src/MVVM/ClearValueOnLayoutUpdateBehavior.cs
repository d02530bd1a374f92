/*
 * Clears a chosen dependency property's local value on the attached element after every layout
 * pass, so the element falls back to its style, inherited or default value. Property is read only
 * once, in OnAttached; if it is null at that moment, no handler is added and nothing is ever
 * cleared.
 */
using System;
using System.Windows;
using Microsoft.Xaml.Behaviors;

namespace VideoOS.Installation.Manager.Client.MVVM
{
    public class ClearValueOnLayoutUpdateBehavior : Behavior<UIElement>
    {
        public static readonly DependencyProperty PropertyProperty =
            DependencyProperty.Register(
                                        nameof(Property),
                                        typeof(DependencyProperty),
                                        typeof(ClearValueOnLayoutUpdateBehavior),
                                        new PropertyMetadata());

        public DependencyProperty Property
        {
            get => (DependencyProperty)GetValue(PropertyProperty);
            set => SetValue(PropertyProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            if (Property != null)
            {
                AssociatedObject.LayoutUpdated += AssociatedObject_LayoutUpdated;
            }
        }

        private void AssociatedObject_LayoutUpdated(object sender, EventArgs e)
        {
            AssociatedObject.ClearValue(Property);
        }
    }
}
