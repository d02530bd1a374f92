/*
 * Loads the wizard's shared button images once from the plugin assembly's pack resources and
 * exposes them as static properties for the step classes.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Steps;

/// <summary>
/// Built-in wizard action icons for the installer plugin.
/// </summary>
internal static class WizardActionIcons
{
    private static ImageSource Load(string fileName)
    {
        var image = new BitmapImage(new Uri($"pack://application:,,,/VideoOS.Installation.Manager.Plugins.VmsInstaller;component/Resources/Icons/{fileName}", UriKind.Absolute));
        // A frozen WPF image is read-only and can be used from any thread.
        if (image.CanFreeze && !image.IsFrozen)
        {
            image.Freeze();
        }

        return image;
    }

    public static ImageSource PreviousArrow { get; } = Load("Arrow_Left.png");

    public static ImageSource ChevronDown { get; } = Load("Chevron_Down.png");

    public static ImageSource OpenInNew { get; } = Load("open_in_new.png");
}
