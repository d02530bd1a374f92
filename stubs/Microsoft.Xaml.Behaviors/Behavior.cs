// Stands in for Behavior, Behavior<T> and Interaction.Behaviors of the XAML behaviors library
// (Microsoft.Xaml.Behaviors): a behavior is attached to an element through the element's
// Interaction.Behaviors collection, and gets OnAttached / OnDetaching calls.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors;

/// <summary>Base of all behaviors.</summary>
public abstract class Behavior : Animatable
{
    private readonly Type _associatedType;

    internal Behavior(Type associatedType)
    {
        _associatedType = associatedType;
    }

    protected DependencyObject? AssociatedObject { get; private set; }

    /// <summary>
    /// Unlike the library, which throws InvalidOperationException when a behavior already attached
    /// elsewhere is attached again, this stub just moves it.
    /// </summary>
    internal void Attach(DependencyObject obj)
    {
        if (!_associatedType.IsInstanceOfType(obj))
        {
            throw new InvalidOperationException($"{GetType().Name} cannot be attached to {obj.GetType().Name}.");
        }
        AssociatedObject = obj;
        OnAttached();
    }

    internal void Detach()
    {
        OnDetaching();
        AssociatedObject = null;
    }

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }

    protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType())!;
}

/// <summary>Behavior for elements of type <typeparamref name="T"/>.</summary>
public abstract class Behavior<T> : Behavior where T : DependencyObject
{
    protected Behavior() : base(typeof(T))
    {
    }

    protected new T AssociatedObject => (T)base.AssociatedObject!;
}

/// <summary>The behaviors attached to one element.</summary>
public sealed class BehaviorCollection : FreezableCollection<Behavior>
{
    private readonly DependencyObject? _owner;

    internal BehaviorCollection(DependencyObject? owner)
    {
        _owner = owner;
        ((INotifyCollectionChanged)this).CollectionChanged += OnChanged;
    }

    private void OnChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_owner == null)
        {
            return;
        }
        foreach (Behavior behavior in e.OldItems ?? Array.Empty<Behavior>())
        {
            behavior.Detach();
        }
        foreach (Behavior behavior in e.NewItems ?? Array.Empty<Behavior>())
        {
            behavior.Attach(_owner);
        }
    }

    protected override Freezable CreateInstanceCore() => new BehaviorCollection(null);
}

/// <summary>Holds the Behaviors attached property.</summary>
public static class Interaction
{
    private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
        "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

    public static BehaviorCollection GetBehaviors(DependencyObject obj)
    {
        var behaviors = (BehaviorCollection?)obj.GetValue(BehaviorsProperty);
        if (behaviors == null)
        {
            behaviors = new BehaviorCollection(obj);
            obj.SetValue(BehaviorsProperty, behaviors);
        }
        return behaviors;
    }
}
