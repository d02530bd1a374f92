// Stands in for the icon sources of the maker's UI library (VideoOS.Platform.UI.Controls):
// an icon given as a built-in glyph name, a bitmap or a URI, shown by the stand-in controls.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoOS.Platform.UI.Controls;

/// <summary>Base of every icon source the controls accept.</summary>
public abstract class VideoOSIconSourceBase
{
    /// <summary>The image the controls draw for this source, or null when there is none.</summary>
    internal abstract ImageSource? GetImageSource();
}

/// <summary>An icon given as a bitmap.</summary>
public class VideoOSIconBitmapSource : VideoOSIconSourceBase
{
    public BitmapSource? BitmapSource { get; set; }

    internal override ImageSource? GetImageSource() => BitmapSource;
}

/// <summary>An icon loaded from a URI (pack or file).</summary>
public class VideoOSIconUriSource : VideoOSIconSourceBase
{
    public Uri? Uri { get; set; }

    internal override ImageSource? GetImageSource() => Uri == null ? null : new BitmapImage(Uri);
}

/// <summary>An icon named from the library's built-in set.</summary>
public class VideoOSIconBuiltInSource : VideoOSIconSourceBase
{
    public enum Icons
    {
        CAUTION, ChevronDown, Clear_Single_field, Close, Copy, Delete, DialogError, DialogWarning, Eraser2,
        Error, Error_Combined, Exclamationmark, Filter_Small, Folder, Group, Help, Information,
        Information_Combined, MessageboxError, MessageboxQuestion, OpenInNew, Paste, PersonDefaultUser1,
        PipeMenu, PreviousArrow, StatusError, StatusHelp, StatusOk, StatusWarning, UpdateExclude, User, Warn,
        Warning, WarningSolid, Warning_Combined, ledGreen, ledRed
    }

    public enum Appearances
    {
        Default, Normal, Enabled
    }

    public Icons Icon { get; set; }

    public Appearances Appearance { get; set; }

    // The built-in glyph set is not shipped with this stand-in: the controls show the icon's name as text.
    internal override ImageSource? GetImageSource() => null;

    public override string ToString() => Icon.ToString();
}
