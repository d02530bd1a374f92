// Stands in for the windows and dialogs of the maker's UI library (VideoOS.Platform.UI.Controls):
// a plain WPF window, and a dialog window with a bar of action buttons below its content.
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VideoOS.Platform.UI.Controls;

/// <summary>Top-level window of an application.</summary>
public class VideoOSWindow : Window
{
}

/// <summary>Button placed in the action bar of a <see cref="VideoOSDialog"/>.</summary>
public abstract class VideoOSDialogActionBase : Button
{
    public enum Placements
    {
        Left,
        Right
    }

    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(VideoOSDialogActionBase),
        new PropertyMetadata(null, (d, _) => ((VideoOSDialogActionBase)d).UpdateContent()));

    public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
        nameof(IconSource), typeof(VideoOSIconSourceBase), typeof(VideoOSDialogActionBase),
        new PropertyMetadata(null, (d, _) => ((VideoOSDialogActionBase)d).UpdateContent()));

    protected VideoOSDialogActionBase()
    {
        Margin = new Thickness(4);
        Padding = new Thickness(12, 4, 12, 4);
    }

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public VideoOSIconSourceBase? IconSource
    {
        get => (VideoOSIconSourceBase?)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    public string? AutomationId
    {
        get => AutomationProperties.GetAutomationId(this);
        set => AutomationProperties.SetAutomationId(this, value);
    }

    /// <summary>Side of the action bar the button sits on.</summary>
    public Placements Placement { get; set; } = Placements.Right;

    private void UpdateContent() => Content = IconContent.Compose(IconSource, Text);
}

/// <summary>Main action of a dialog; always on the right.</summary>
public class VideoOSDialogActionButtonPrimary : VideoOSDialogActionBase
{
    public VideoOSDialogActionButtonPrimary()
    {
        SetResourceReference(BackgroundProperty, "VideoOSResourceKeysInternalVideoOSButtonPrimaryNondestructiveBackgroundIdleBrush");
    }

    /// <summary>When true, the button is drawn as a destructive action (one that removes or discards).</summary>
    public bool IsDestructive
    {
        get => _isDestructive;
        set
        {
            _isDestructive = value;
            SetResourceReference(BackgroundProperty, value
                ? "VideoOSResourceKeysInternalVideoOSButtonPrimaryDestructiveBackgroundIdleBrush"
                : "VideoOSResourceKeysInternalVideoOSButtonPrimaryNondestructiveBackgroundIdleBrush");
        }
    }

    private bool _isDestructive;

    /// <summary>When true, Enter in the dialog presses this button.</summary>
    public bool ActivateOnSubmit
    {
        get => IsDefault;
        set => IsDefault = value;
    }
}

/// <summary>Secondary action of a dialog.</summary>
public class VideoOSDialogActionButtonSecondary : VideoOSDialogActionBase
{
    public VideoOSDialogActionButtonSecondary()
    {
        SetResourceReference(BorderBrushProperty, "VideoOSResourceKeysInternalVideoOSButtonSecondaryNondestructiveOutlineIdleBrush");
    }
}

/// <summary>Low-emphasis, text-only action of a dialog.</summary>
public class VideoOSDialogActionButtonText : VideoOSDialogActionBase
{
    public VideoOSDialogActionButtonText()
    {
        BorderThickness = new Thickness(0);
        Background = System.Windows.Media.Brushes.Transparent;
    }
}

/// <summary>Dialog window: its content above a bar holding <see cref="DialogActions"/>.</summary>
public class VideoOSDialog : Window
{
    public static readonly DependencyProperty DialogActionsProperty = DependencyProperty.Register(
        nameof(DialogActions), typeof(List<VideoOSDialogActionBase>), typeof(VideoOSDialog),
        new PropertyMetadata(null, (d, _) => ((VideoOSDialog)d).FillActionBar()));

    private readonly DockPanel _actionBar = new() { LastChildFill = false, Margin = new Thickness(8) };

    public VideoOSDialog()
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SizeToContent = SizeToContent.WidthAndHeight;
        DialogActions = new List<VideoOSDialogActionBase>();

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        var bar = new FrameworkElementFactory(typeof(ContentControl));
        bar.SetValue(DockPanel.DockProperty, Dock.Bottom);
        bar.SetValue(ContentControl.ContentProperty, _actionBar);
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.AppendChild(bar);
        panel.AppendChild(presenter);
        var decorator = new FrameworkElementFactory(typeof(AdornerDecorator));
        decorator.AppendChild(panel);
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.AppendChild(decorator);
        Template = new ControlTemplate(typeof(VideoOSDialog)) { VisualTree = border };

        // Actions added to the list after it was set are laid out when the dialog loads.
        Loaded += (_, _) => FillActionBar();
    }

    public List<VideoOSDialogActionBase>? DialogActions
    {
        get => (List<VideoOSDialogActionBase>?)GetValue(DialogActionsProperty);
        set => SetValue(DialogActionsProperty, value);
    }

    private void FillActionBar()
    {
        _actionBar.Children.Clear();
        var actions = (DialogActions ?? []).ToList();
        // Left actions run left to right; right actions are docked from the right edge, so they are
        // added in reverse to keep their order, the primary action ending up rightmost.
        var left = actions.Where(a => a.Placement == VideoOSDialogActionBase.Placements.Left && a is not VideoOSDialogActionButtonPrimary).ToList();
        foreach (var action in left.Concat(actions.Except(left).Reverse()))
        {
            (action.Parent as Panel)?.Children.Remove(action);
            DockPanel.SetDock(action, left.Contains(action) ? Dock.Left : Dock.Right);
            _actionBar.Children.Add(action);
        }
    }
}
