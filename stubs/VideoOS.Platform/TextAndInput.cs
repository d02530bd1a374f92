// Stands in for the text, input, drop-down, tab and context-menu controls of the maker's UI library
// (VideoOS.Platform.UI.Controls): each is the plain WPF control it is named after.
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.Platform.UI.Controls;

/// <summary>Body text, medium size.</summary>
public class VideoOSTextBlockBodyMedium : TextBlock
{
    public VideoOSTextBlockBodyMedium()
    {
        FontSize = 14;
    }
}

/// <summary>Body text, small size.</summary>
public class VideoOSTextBlockBodySmall : TextBlock
{
    public VideoOSTextBlockBodySmall()
    {
        FontSize = 12;
    }
}

/// <summary>Single-line text input, medium size.</summary>
public class VideoOSTextBoxMedium : TextBox
{
    public VideoOSTextBoxMedium()
    {
        SetResourceReference(BorderBrushProperty, "VideoOSResourceKeysInternalVideoOSTextBoxOutlineNormalIdleUnfocusedBrush");
    }
}

/// <summary>An entry of a drop-down: <see cref="Data"/> is shown, <see cref="Tag"/> carries the caller's value.</summary>
public class VideoOSDropDownItem
{
    public object? Data { get; set; }

    public object? Tag { get; set; }

    public override string ToString() => Data?.ToString() ?? string.Empty;
}

/// <summary>Drop-down list, medium size.</summary>
public class VideoOSDropDownMedium : ComboBox
{
    public VideoOSDropDownMedium()
    {
        SetResourceReference(BorderBrushProperty, "VideoOSResourceKeysInternalVideoOSDropDownBorderNormalIdleBrush");
    }
}

/// <summary>A tab of a primary tab control; <see cref="Text"/> is its header.</summary>
public class VideoOSTabControlPrimaryItem
{
    public string? Text { get; set; }

    public override string ToString() => Text ?? string.Empty;
}

/// <summary>Horizontal tab strip, large size, filled with <see cref="VideoOSTabControlPrimaryItem"/>s.</summary>
public class VideoOSTabControlPrimaryHorizontalLarge : TabControl
{
    public VideoOSTabControlPrimaryHorizontalLarge()
    {
        DisplayMemberPath = nameof(VideoOSTabControlPrimaryItem.Text);
    }
}

/// <summary>Context menu, small size.</summary>
public class VideoOSContextMenuSmall : ContextMenu
{
}

/// <summary>Entry of a context menu; <see cref="Data"/> is what it shows.</summary>
public class VideoOSContextMenuItem : MenuItem
{
    public object? Data
    {
        get => Header;
        set => Header = value;
    }
}
