/*
 * Runs a bound ICommand when a named event fires on the attached element, resolving the event name
 * by reflection. AttachHandler drops the previous subscription, builds a delegate of the event's
 * own handler type over the private ExecuteCommand and subscribes it, so at most one event is
 * wired at a time. It runs from OnAttached and again whenever Event changes after attachment.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace VideoOS.Installation.Manager.Client.MVVM
{
    public class EventToCommandBehavior : Behavior<FrameworkElement>
    {
        public static readonly DependencyProperty EventProperty =
            DependencyProperty.Register(
                                        "Event",
                                        typeof(string),
                                        typeof(EventToCommandBehavior),
                                        new PropertyMetadata(null, OnEventChanged));

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(
                                        "Command",
                                        typeof(ICommand),
                                        typeof(EventToCommandBehavior));

        public static readonly DependencyProperty PassEventArgsToCommandProperty =
            DependencyProperty.Register(
                                        "PassEventArgsToCommand",
                                        typeof(bool),
                                        typeof(EventToCommandBehavior),
                                        new PropertyMetadata(false));

        /// <summary>
        /// Kept so the next AttachHandler call can unsubscribe exactly the delegate it added.
        /// </summary>
        private Delegate _handler;
        private EventInfo _oldEvent;

        public string Event
        {
            get => (string)GetValue(EventProperty);
            set => SetValue(EventProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public bool PassEventArgsToCommand
        {
            get => (bool)GetValue(PassEventArgsToCommandProperty);
            set => SetValue(PassEventArgsToCommandProperty, value);
        }

        private static void OnEventChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var behavior = (EventToCommandBehavior)d;
            // Before attachment there is nothing to subscribe to; OnAttached reads Event then.
            if (behavior.AssociatedObject != null)
                behavior.AttachHandler((string)e.NewValue);
        }

        protected override void OnAttached()
        {
            AttachHandler(Event);
        }

        private void AttachHandler(string eventName)
        {
            if (_oldEvent != null) _oldEvent.RemoveEventHandler(AssociatedObject, _handler);

            if (!string.IsNullOrEmpty(eventName))
            {
                // The lookup uses the element's runtime type, so events declared on the concrete
                // control are found.
                var eventInfo = AssociatedObject.GetType().GetEvent(eventName);
                if (eventInfo != null)
                {
                    // Found by name: renaming ExecuteCommand makes this null, and the event is
                    // then left unwired. CreateDelegate accepts handler types with more derived
                    // arguments, such as RoutedEventHandler, and throws for other signatures.
                    var methodInfo = GetType().GetMethod("ExecuteCommand", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (methodInfo != null && eventInfo.EventHandlerType != null)
                    {
                        _handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, methodInfo);
                        eventInfo.AddEventHandler(AssociatedObject, _handler);
                        _oldEvent = eventInfo;
                    }
                }
                else
                {
                    // An unknown event name throws, while an empty or null name only unsubscribes.
                    throw new ArgumentException($"Event '{eventName}' was not found on type '{AssociatedObject.GetType().Name}'");
                }
            }
        }

        private void ExecuteCommand(object sender, EventArgs e)
        {
            // When PassEventArgsToCommand is false, both CanExecute and Execute receive null.
            var parameter = PassEventArgsToCommand ? e : null;
            if (Command != null && Command.CanExecute(parameter)) Command.Execute(parameter);
        }
    }
}
