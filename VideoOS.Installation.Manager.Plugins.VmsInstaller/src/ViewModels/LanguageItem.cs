using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

/// <summary>
/// Display model for the language selector.
/// </summary>
public sealed class LanguageItem
{
    /// <summary>The language code of this entry.</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>The language name shown to the operator.</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>The flag icon for this entry.</summary>
    public VideoOSIconSourceBase FlagIcon { get; init; } = new VideoOSIconUriSource();
}
