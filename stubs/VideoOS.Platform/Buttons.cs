// Stands in for the buttons of the maker's UI library (VideoOS.Platform.UI.Controls): plain WPF
// buttons in the library's sizes and emphasis levels, drawing an optional icon before their content.
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.Platform.UI.Controls;

internal static class IconContent
{
    /// <summary>Lays out an icon (image, or the built-in icon's name) before the given content.</summary>
    internal static object? Compose(VideoOSIconSourceBase? icon, object? content)
    {
        if (icon == null)
        {
            return content;
        }
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var image = icon.GetImageSource();
        panel.Children.Add(image != null
            ? new Image { Source = image, Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0) }
            : new TextBlock { Text = icon.ToString(), Margin = new Thickness(0, 0, 4, 0) });
        if (content != null)
        {
            panel.Children.Add(content as UIElement ?? new TextBlock { Text = content.ToString() });
        }
        return panel;
    }
}

/// <summary>Filled button for the main action of a view.</summary>
public class VideoOSButtonPrimaryMedium : Button
{
    public VideoOSButtonPrimaryMedium()
    {
        SetResourceReference(BackgroundProperty, "VideoOSResourceKeysInternalVideoOSButtonPrimaryNondestructiveBackgroundIdleBrush");
    }
}

/// <summary>Outlined button for secondary actions.</summary>
public class VideoOSButtonSecondaryMedium : Button
{
    public VideoOSButtonSecondaryMedium()
    {
        SetResourceReference(BorderBrushProperty, "VideoOSResourceKeysInternalVideoOSButtonSecondaryNondestructiveOutlineIdleBrush");
    }
}

/// <summary>Borderless button for low-emphasis actions.</summary>
public class VideoOSButtonTertiaryMedium : Button
{
    public VideoOSButtonTertiaryMedium()
    {
        BorderThickness = new Thickness(0);
    }
}

/// <summary>Small hyperlink-looking button.</summary>
public class VideoOSButtonHyperlinkSmall : Button
{
    public VideoOSButtonHyperlinkSmall()
    {
        BorderThickness = new Thickness(0);
        Background = System.Windows.Media.Brushes.Transparent;
        Cursor = System.Windows.Input.Cursors.Hand;
    }
}

/// <summary>Small transparent button showing an icon.</summary>
public class VideoOSButtonTransparentSmall : Button
{
    public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
        nameof(IconSource), typeof(VideoOSIconSourceBase), typeof(VideoOSButtonTransparentSmall),
        new PropertyMetadata(null, (d, _) => ((VideoOSButtonTransparentSmall)d).UpdateContent()));

    private object? _ownContent;
    private bool _ownContentTaken;

    public VideoOSButtonTransparentSmall()
    {
        BorderThickness = new Thickness(0);
        Background = System.Windows.Media.Brushes.Transparent;
    }

    public VideoOSIconSourceBase? IconSource
    {
        get => (VideoOSIconSourceBase?)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    private void UpdateContent()
    {
        // The content set by the user is kept once and drawn after the icon on every change.
        if (!_ownContentTaken)
        {
            _ownContent = Content;
            _ownContentTaken = true;
        }
        Content = null;
        Content = IconContent.Compose(IconSource, _ownContent);
    }
}

/// <summary>Clickable element that raises <see cref="Activated"/> when the user activates it.</summary>
public class VideoOSActionActivate : Button
{
    public event EventHandler? Activated;

    protected override void OnClick()
    {
        base.OnClick();
        Activated?.Invoke(this, EventArgs.Empty);
    }
}
