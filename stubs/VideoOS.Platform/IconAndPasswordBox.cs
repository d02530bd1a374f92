// Stands in for the icon element and the password box of the maker's UI library
// (VideoOS.Platform.UI.Controls): an element drawing an icon source, and a password input whose
// SecurePassword can be bound.
using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.Platform.UI.Controls;

/// <summary>Draws <see cref="IconSource"/>: its image, or a built-in icon's name.</summary>
public class VideoOSIcon : ContentControl
{
    public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
        nameof(IconSource), typeof(VideoOSIconSourceBase), typeof(VideoOSIcon),
        new PropertyMetadata(null, (d, _) => ((VideoOSIcon)d).UpdateContent()));

    public VideoOSIconSourceBase? IconSource
    {
        get => (VideoOSIconSourceBase?)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    private void UpdateContent()
    {
        var image = IconSource?.GetImageSource();
        Content = image != null
            ? new Image { Source = image, Width = 16, Height = 16 }
            : IconSource is VideoOSIconBuiltInSource builtIn ? new TextBlock { Text = builtIn.ToString() } : null;
    }
}

/// <summary>Password input, medium size; <see cref="SecurePassword"/> follows what is typed.</summary>
public class VideoOSPasswordBoxMedium : ContentControl
{
    public static readonly DependencyProperty SecurePasswordProperty = DependencyProperty.Register(
        nameof(SecurePassword), typeof(SecureString), typeof(VideoOSPasswordBoxMedium),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public VideoOSPasswordBoxMedium()
    {
        var box = new PasswordBox();
        box.SetResourceReference(BorderBrushProperty, "VideoOSResourceKeysInternalVideoOSPasswordBoxOutlineNormalIdleFocusedBrush");
        box.PasswordChanged += (_, _) => SecurePassword = box.SecurePassword;
        Content = box;
    }

    public SecureString? SecurePassword
    {
        get => (SecureString?)GetValue(SecurePasswordProperty);
        set => SetValue(SecurePasswordProperty, value);
    }
}
